using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Linq;
using IXNETRO.Library.Entities;
using IXNETRO.Library.Enums;

namespace IXNETRO.Library.Web
{
    public class IIS
    {
        /// <summary>
        /// A single static error text shared by every caller. Create, ListFolders, DeleteWebSite
        /// and CreateAppPool set it to the exception message on failure, and only a successful
        /// Create resets it to empty.
        /// </summary>
        private static string _lastError = "";

        public static string LastError
        {
            get { return _lastError; }
        }

        #region Parameters

        private static string IISWEBSERVER = "iiswebserver";
        private static string IISWEBVIRTUALDIRECTORY = "IIsWebVirtualDir";
        private static string IISCall = @"IIS://";
        private static string WEBSERVICE = @"/W3SVC";
        private static string DEFAULTVIRTUALPATH = @"/1/Root";
        #endregion

        #region Helpers
        /// <summary>
        /// Returns the Name of the first child under strIISPath whose ServerComment equals
        /// directoryName, ignoring case. For example, it returns "3" for a site named "Shop". It
        /// returns an empty string when the path does not exist or when nothing matches.
        /// </summary>
        private static string GetWebSiteID(string strIISPath, string directoryName)
        {
            string websiteID = string.Empty;
            if (IsExist(strIISPath))
            {
                DirectoryEntry rootDirectory = new DirectoryEntry(strIISPath);
                foreach (DirectoryEntry subDirectory in rootDirectory.Children)
                {
                    // Convert.ToString turns a missing ServerComment into an empty string, so
                    // ToLower never runs on null.
                    if (Convert.ToString(subDirectory.Properties["ServerComment"].Value).ToLower() == directoryName.ToLower())
                    {
                        websiteID = subDirectory.Name;
                        break;
                    }
                }
            }
            return websiteID;
        }
        /// <summary>
        /// Passes SiteName as the name for sites and DirectoryName for the other types, along with
        /// the entry's server name and parent names.
        /// </summary>
        private static string GenerateIISPath(WebSite siteOrDirectory, IISType type, IISVersion IISVersionNumber)
        {

            return GenerateIISPath(siteOrDirectory.ServerName, type == IISType.Site ? siteOrDirectory.SiteName : siteOrDirectory.DirectoryName,
                siteOrDirectory.ParentWebSiteName, siteOrDirectory.ParentDirectoryName, type, IISVersionNumber);
        }
        private static string GenerateIISPath(string hostname, string directoryName, string parentWebSiteName, string parentDirectory, IISType type, IISVersion IISVersionNumber)
        {

            string strIISPath = "";
            if (IISVersionNumber == IISVersion.IIS5)
            {
                strIISPath = IISCall + hostname + WEBSERVICE + DEFAULTVIRTUALPATH + (string.IsNullOrEmpty(parentDirectory) ? "" : ("/" + parentDirectory));
            }
            else
            {
                if (type == IISType.Site)
                {
                    // Sites are created, looked up and deleted through the W3SVC service node, so
                    // the path stops there.
                    strIISPath = IISCall + hostname + WEBSERVICE;
                }
                else//virtual directory
                {
                    if (string.IsNullOrEmpty(parentWebSiteName))
                    {
                        strIISPath = IISCall + hostname + WEBSERVICE + DEFAULTVIRTUALPATH + (string.IsNullOrEmpty(parentDirectory) ? string.Empty : "/" + parentDirectory);
                    }
                    else
                    {
                        string websiteID = string.Empty;

                        strIISPath = IISCall + hostname + WEBSERVICE;
                        // The site ID is looked up by the parent site's name. If no site
                        // matches, the ID is empty and the path becomes ".../W3SVC/" followed by
                        // any parent directory.
                        websiteID = GetWebSiteID(strIISPath, parentWebSiteName);
                        strIISPath = strIISPath + "/" + websiteID + (string.IsNullOrEmpty(parentDirectory) ? string.Empty : "/" + parentDirectory);
                    }
                }
            }
            return strIISPath;

        }
        #endregion

        #region Create

        /// <summary>
        /// The three Create wrappers differ only in the IISType they pass to Create.
        /// </summary>
        public static bool CreateWebSiteIIS(WebSite siteOrDirectory, IISVersion IISVersionNumber)
        {
            return Create(siteOrDirectory, IISType.Site, IISVersionNumber);
        }
        public static bool CreateWebApplicationIIS(WebSite siteOrDirectory, IISVersion IISVersionNumber)
        {
            return Create(siteOrDirectory, IISType.Application, IISVersionNumber);
        }
        public static bool CreateVirtualDirectoryIIS(WebSite siteOrDirectory, IISVersion IISVersionNumber)
        {
            return Create(siteOrDirectory, IISType.VirtualDirectory, IISVersionNumber);
        }

        /// <summary>
        /// Builds this entry's ScriptMaps from its parent's. In each string entry, only the version
        /// folder after "Microsoft.NET\Framework\" is swapped. For example,
        /// "...\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll" with V4_0 becomes
        /// "...\Framework\v4.0.30319\aspnet_isapi.dll".
        /// </summary>
        private static void ChangeFrameworkVersion(ref DirectoryEntry directoryEntry, IISFrameworkVersion iisFrameworkVersion)
        {
            // The new array is built from the parent's values, so the entry must already be
            // attached under its parent when this runs.
            PropertyValueCollection scriptMaps = directoryEntry.Properties["ScriptMaps"];
            PropertyValueCollection parentScriptMaps = directoryEntry.Parent.Properties["ScriptMaps"];

            object[] parentScriptMapsColletion = (object[])parentScriptMaps.Value;

            // It has the same length as the parent's array, and the loop below fills every slot.
            object[] scriptMapsCollection = new object[parentScriptMapsColletion.Length];

            string oldFrameworkRootPath = "Microsoft.NET\\Framework\\";
            string newFrameworkName = "";

            #region Get Framework Version for New Framework Version Root Path
            switch (iisFrameworkVersion)
            {
                case IISFrameworkVersion.V1_0:
                    newFrameworkName = "v1.0.3705";
                    break;
                case IISFrameworkVersion.V1_1:
                    newFrameworkName = "v1.1.4322";
                    break;
                case IISFrameworkVersion.V2_0:
                    newFrameworkName = "v2.0.50727";
                    break;
                case IISFrameworkVersion.V4_0:
                    newFrameworkName = "v4.0.30319";
                    break;
                // NO_MANAGED_CODE returns before any assignment, so ScriptMaps stays as inherited.
                case IISFrameworkVersion.NO_MANAGED_CODE:
                    return;
            }
            #endregion

            for (int scriptMapsIndex = 0; scriptMapsIndex < parentScriptMapsColletion.Length; scriptMapsIndex++)
            {
                // Non-string values, and strings without the framework folder, are copied
                // unchanged.
                if (parentScriptMapsColletion[scriptMapsIndex] is string)
                {
                    string originalFrameworkPath = parentScriptMapsColletion[scriptMapsIndex] as string;

                    if (originalFrameworkPath.Contains(oldFrameworkRootPath))
                    {
                        // Takes the text after the last occurrence of the framework folder, then
                        // cuts it at the next backslash, for example "v2.0.50727".
                        string oldFrameworkName = originalFrameworkPath.Substring(originalFrameworkPath.LastIndexOf(oldFrameworkRootPath) + oldFrameworkRootPath.Length);
                        oldFrameworkName = oldFrameworkName.Substring(0, oldFrameworkName.IndexOf("\\"));
                        // Replace swaps every occurrence of the old version text within this one
                        // entry.
                        scriptMapsCollection[scriptMapsIndex] = originalFrameworkPath.Replace(oldFrameworkName, newFrameworkName);
                    }
                    else
                    {
                        scriptMapsCollection[scriptMapsIndex] = parentScriptMapsColletion[scriptMapsIndex];
                    }
                }
                else
                {
                    scriptMapsCollection[scriptMapsIndex] = parentScriptMapsColletion[scriptMapsIndex];
                }
            }

            // Assigning Value only stages the array. It is written when the caller commits the
            // entry.
            scriptMaps.Value = scriptMapsCollection;
        }
        /// <summary>
        /// Creates a site, an application or a virtual directory from a WebSite and returns true on
        /// success. On an exception it stores the message in LastError and returns false.
        /// </summary>
        public static bool Create(WebSite siteOrDirectory, IISType type, IISVersion IISVersionNumber)
        {


            string strIISPath = GenerateIISPath(siteOrDirectory, type, IISVersionNumber);

            if (type == IISType.Site)
            {

                try
                {
                    // When the container path does not exist, the method returns false and leaves
                    // LastError unchanged.
                    if (IsExist(strIISPath))
                    {

                        DirectoryEntry site = new DirectoryEntry(strIISPath);
                        // CreateNewSite receives the site name, an array holding the single
                        // HostHeader as its bindings, and the physical path.
                        object[] param = new object[] 
                {
                     siteOrDirectory.SiteName,
                     new object[] { siteOrDirectory.HostHeader },      
                     siteOrDirectory.PhysicalPath
                };

                        site.Invoke("CreateNewSite", param);
                        site.CommitChanges();
                        site.Close();

                        // The value returned by CreateNewSite is not used. The new site's ID is
                        // found again by name through GetWebSiteID, and the site node is reopened
                        // so its properties can be set.
                        site = new DirectoryEntry(strIISPath + "/" + GetWebSiteID(strIISPath, siteOrDirectory.SiteName));

                        site.Properties["EnableDirBrowsing"][0] = siteOrDirectory.HasBrowseAccess;
                        site.Properties["AccessExecute"][0] = siteOrDirectory.HasExecuteAccess;
                        site.Properties["AccessRead"][0] = siteOrDirectory.HasReadAccess;
                        site.Properties["AccessWrite"][0] = siteOrDirectory.HasWriteAccess;

                        site.Properties["AuthAnonymous"][0] = siteOrDirectory.IsAnonymousAccessAllow;
                        site.Properties["AuthBasic"][0] = siteOrDirectory.IsBasicAuthentication;
                        site.Properties["AuthNTLM"][0] = siteOrDirectory.IsNTLMAuthentication;

                        site.Properties["AspEnableParentPaths"][0] = siteOrDirectory.AspEnableParentPaths;

                        site.Properties["EnableDefaultDoc"][0] = siteOrDirectory.EnableDefaultDoc;
                        site.Properties["DefaultDoc"][0] = siteOrDirectory.DefaultDoc;

                        site.CommitChanges();
                        site.Close();
                    }
                    else
                    {
                        return false;

                    }

                }
                catch (Exception x)
                {
                    _lastError = x.Message;
                    return false;
                }
            }
            else
            {
                try
                {

                    // Opens the parent container and loads its properties with RefreshCache before
                    // the child is added.
                    DirectoryEntry siteCollection = new DirectoryEntry(strIISPath);
                    siteCollection.RefreshCache();
                    // Applications and plain virtual directories are both added as
                    // IIsWebVirtualDir children named DirectoryName. Only the AppCreate call below
                    // tells them apart.
                    DirectoryEntry directoryDE = siteCollection.Children.Add(siteOrDirectory.DirectoryName, IISWEBVIRTUALDIRECTORY);

                    directoryDE.Properties["Path"][0] = siteOrDirectory.PhysicalPath;
                    directoryDE.Properties["AppFriendlyName"][0] = siteOrDirectory.AppFriendlyName;

                    directoryDE.Properties["EnableDirBrowsing"][0] = siteOrDirectory.HasBrowseAccess;
                    directoryDE.Properties["AccessExecute"][0] = siteOrDirectory.HasExecuteAccess;
                    directoryDE.Properties["AccessRead"][0] = siteOrDirectory.HasReadAccess;
                    directoryDE.Properties["AccessWrite"][0] = siteOrDirectory.HasWriteAccess;

                    directoryDE.Properties["AuthAnonymous"][0] = siteOrDirectory.IsAnonymousAccessAllow;
                    directoryDE.Properties["AuthBasic"][0] = siteOrDirectory.IsBasicAuthentication;
                    directoryDE.Properties["AuthNTLM"][0] = siteOrDirectory.IsNTLMAuthentication;

                    directoryDE.Properties["AspEnableParentPaths"][0] = siteOrDirectory.AspEnableParentPaths;

                    directoryDE.Properties["EnableDefaultDoc"][0] = siteOrDirectory.EnableDefaultDoc;
                    directoryDE.Properties["DefaultDoc"][0] = siteOrDirectory.DefaultDoc;

                    if (type == IISType.Application)
                    {
                        // AppCreate runs before the ScriptMaps rewrite, while the entry's
                        // properties are still only staged.
                        directoryDE.Invoke("AppCreate", true);

                        // On IIS7 the ScriptMaps are left as inherited. For IIS7, the runtime
                        // version is written on the pool in CreateAppPool instead.
                        if (IISVersionNumber != IISVersion.IIS7)
                        {
                            if (siteOrDirectory.IISFrameworkVersion.HasValue)
                            {
                                ChangeFrameworkVersion(ref directoryDE, siteOrDirectory.IISFrameworkVersion.Value);
                            }
                        }
                    }

                    // Commits the new entry with all its staged properties first, then the
                    // container.
                    directoryDE.CommitChanges();
                    directoryDE.Close();

                    siteCollection.CommitChanges();
                    siteCollection.Close();
                }
                catch (Exception x)
                {
                    _lastError = x.Message;
                    return false;
                }
            }
            // A success clears any earlier error text.
            _lastError = "";
            return true;
        }

        #endregion

        #region IsExsit
        /// <summary>
        /// Wraps DirectoryEntry.Exists for a full ADSI path.
        /// </summary>
        public static bool IsExist(string IISPath)
        {
            return DirectoryEntry.Exists(IISPath);
        }
        /// <summary>
        /// For the directory and application types, checks the container path with DirectoryName
        /// appended. For sites, it checks the generated path as is.
        /// </summary>
        public static bool IsExist(WebSite siteOrDirectory, IISType type, IISVersion IISVersionNumber)
        {
            string directoryPath = "";
            if (type == IXNETRO.Library.Enums.IISType.VirtualDirectory || type == IXNETRO.Library.Enums.IISType.Application)
            {
                // GenerateIISPath already ends with the parent directory.
                directoryPath = siteOrDirectory.DirectoryName;
            }
            string strIISPath = GenerateIISPath(siteOrDirectory, type, IISVersionNumber);
            if (!directoryPath.IsNullOrEmpty_IXNETRO(true))
            {
                strIISPath = strIISPath + ((strIISPath.Substring(strIISPath.Length - 1).Equals(@"/")) ? string.Empty : @"/") + directoryPath;
            }
            return IsExist(strIISPath);

        }
        #endregion

        #region ListFolders
        public static List<WebSite> ListFolders(string serverName, string directoryName, IISType type, IISVersion IISVersionNumber)
        {
            List<WebSite> list = new List<WebSite>();
            try
            {
                var parentSiteName = "";
                var parentDirectoryName = "";

                string strIISPath = GenerateIISPath(serverName, directoryName, parentSiteName, parentDirectoryName, type, IISVersionNumber)
                                    + (string.IsNullOrEmpty(directoryName) ? string.Empty : @"/" + directoryName);

                if (IsExist(strIISPath))
                {
                    DirectoryEntry de = new DirectoryEntry(strIISPath);
                    foreach (DirectoryEntry root in de.Children)
                    {
                        var folder = new WebSite();
                        folder.DirectoryName = root.Name;
                        // A child with no Path or AppFriendlyName, such as a site, gets an
                        // empty string.
                        folder.PhysicalPath = Convert.ToString(root.Properties["Path"].Value);
                        folder.AppFriendlyName = Convert.ToString(root.Properties["AppFriendlyName"].Value);

                        // IISPath keeps each child's full ADSI path, so a caller can open that
                        // child directly.
                        folder.IISPath = root.Path;
                        folder.SiteName = Convert.ToString(root.Properties["ServerComment"].Value);

                        // Convert.ToBoolean turns a property that is not set into false.
                        folder.HasBrowseAccess = Convert.ToBoolean(root.Properties["EnableDirBrowsing"].Value);
                        folder.HasExecuteAccess = Convert.ToBoolean(root.Properties["AccessExecute"].Value);
                        folder.HasReadAccess = Convert.ToBoolean(root.Properties["AccessRead"].Value);
                        folder.HasWriteAccess = Convert.ToBoolean(root.Properties["AccessWrite"].Value);

                        folder.IsAnonymousAccessAllow = Convert.ToBoolean(root.Properties["AuthAnonymous"].Value);
                        folder.IsBasicAuthentication = Convert.ToBoolean(root.Properties["AuthBasic"].Value);
                        folder.IsNTLMAuthentication = Convert.ToBoolean(root.Properties["AuthNTLM"].Value);

                        folder.AspEnableParentPaths = Convert.ToBoolean(root.Properties["AspEnableParentPaths"].Value);

                        folder.EnableDefaultDoc = Convert.ToBoolean(root.Properties["EnableDefaultDoc"].Value);
                        folder.DefaultDoc = Convert.ToString(root.Properties["DefaultDoc"].Value);

                        list.Add(folder);
                    }
                }
            }
            catch (Exception x)
            {
                _lastError = x.Message;
            }
            return list;
        }
        #endregion

        #region Delete
        /// <summary>
        /// Removes the virtual directory named DirectoryName from its container by invoking Delete
        /// with the IIsWebVirtualDir class. It returns false when the container is missing or on
        /// any exception, and does not set LastError.
        /// </summary>
        public static bool DeleteVirtualDirectory(WebSite virtualDirectory, IISVersion IISVersionNumber)
        {
            var directoryName = virtualDirectory.DirectoryName;

            string strIISPath = GenerateIISPath(virtualDirectory, IISType.VirtualDirectory, IISVersionNumber);

            try
            {
                if (IsExist(strIISPath))
                {
                    DirectoryEntry webSite = new DirectoryEntry(strIISPath);

                    webSite.Invoke("Delete", new string[] { IISWEBVIRTUALDIRECTORY, directoryName });
                    webSite.CommitChanges();
                    webSite.Close();
                    return true;

                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Deletes a site by resolving its numeric ID from SiteName and then invoking Delete with
        /// the iiswebserver class on the W3SVC node.
        /// </summary>
        public static bool DeleteWebSite(WebSite webSite, IISVersion IISVersionNumber)
        {
            var siteName = webSite.SiteName;

            string strIISPath = GenerateIISPath(webSite, IISType.Site, IISVersionNumber);

            try
            {
                if (IsExist(strIISPath))
                {
                    string websiteID = GetWebSiteID(strIISPath, siteName);
                    if (string.IsNullOrEmpty(websiteID))
                    {
                        // Throwing here sends this message into LastError through the catch below.
                        throw new Exception("Website not exist.");
                    }
                    DirectoryEntry siteEntry = new DirectoryEntry(strIISPath);

                    siteEntry.Invoke("Delete", new string[] { IISWEBSERVER, websiteID });
                    siteEntry.CommitChanges();
                    siteEntry.Close();
                    return true;

                }
            }
            catch (Exception x)
            {
                _lastError = x.Message;
            }

            return false;
        }
        #endregion

        #region Pool
        public static bool CreateAppPool(string server, string appPoolName, IISVersion IISVersionNumber, IISAppMode iisAppMode, IISFrameworkVersion iisFrameworkVersion)
        {
            string appPoolsPath = IISCall + server + WEBSERVICE + @"/AppPools";
            try
            {
                DirectoryEntry appPools = new DirectoryEntry(appPoolsPath);
                DirectoryEntry appPool = appPools.Children.Add(appPoolName, "IIsApplicationPool");
                appPool.CommitChanges();
                appPool.Close();

                appPool = new DirectoryEntry(appPoolsPath + "/" + appPoolName);
                // AppPoolAutoStart is written as the string "true".
                appPool.Properties["AppPoolAutoStart"].Value = "true";
                if (IISVersionNumber == IISVersion.IIS7)
                {
                    // Pipeline mode and runtime version are written only for IIS7. Any mode other
                    // than Integrated gives "Classic".
                    appPool.Properties["managedPipelineMode"].Value = iisAppMode == IISAppMode.Integrated ? "Integrated" : "Classic";
                    string runTime = "";
                    switch (iisFrameworkVersion)
                    {
                        case IISFrameworkVersion.V1_0:
                            runTime = "v1.0";
                            break;
                        case IISFrameworkVersion.V1_1:
                            runTime = "v1.1";
                            break;
                        case IISFrameworkVersion.V2_0:
                            runTime = "v2.0";
                            break;
                        case IISFrameworkVersion.V4_0:
                            runTime = "v4.0";
                            break;
                        case IISFrameworkVersion.NO_MANAGED_CODE:
                            // NO_MANAGED_CODE writes an empty runtime version.
                            runTime = "";
                            break;
                    }
                    appPool.Properties["managedRuntimeVersion"].Value = runTime;
                }
                appPool.CommitChanges();
                appPool.Close();
                appPools.Close();

                return true;
            }
            catch (Exception x)
            {
                _lastError = x.Message;
            }
            return false;
        }

        /// <summary>
        /// Removes the named pool by invoking Delete with the IIsApplicationPool class on the
        /// AppPools container. It returns false when the container is missing or on any exception,
        /// and does not set LastError.
        /// </summary>
        public static bool DeleteAppPool(string server, string appPoolName, IISVersion IISVersionNumber)
        {
            string appPoolsPath = IISCall + server + WEBSERVICE + @"/AppPools";
            try
            {
                if (IsExist(appPoolsPath))
                {
                    DirectoryEntry appPool = new DirectoryEntry(appPoolsPath);
                    appPool.Invoke("Delete", new string[] { "IIsApplicationPool", appPoolName });
                    appPool.CommitChanges();
                    appPool.Close();
                    return true;
                }
            }
            catch { }
            return false;
        }
        #endregion
    }
}

/*
 * Carries the settings of one IIS entry between callers and the IIS helpers. The tests fill it in
 * to create entries and read it back from listings. Which fields matter depends on the call: a
 * site uses SiteName and HostHeader, while a directory uses DirectoryName and, under a named site,
 * ParentWebSiteName and ParentDirectoryName.
 */
using IXNETRO.Library.Enums;

namespace IXNETRO.Library.Entities
{
    /// <summary>
    /// An IIS site, application or virtual directory.
    /// </summary>
    public class WebSite
    {
        public string ServerName { get; set; }
        public string SiteName { get; set; }
        /// <summary>
        /// In the IIS binding form ip:port:host, for example ":8080:shop".
        /// </summary>
        public string HostHeader { get; set; }
        public string DirectoryName { get; set; }
        public string ParentWebSiteName { get; set; }
        public string ParentDirectoryName { get; set; }
        public string PhysicalPath { get; set; }
        public string AppFriendlyName { get; set; }
        public string IISPath { get; set; }
        public bool HasBrowseAccess { get; set; }
        public bool HasExecuteAccess { get; set; }
        public bool HasReadAccess { get; set; }
        public bool HasWriteAccess { get; set; }
        public bool IsAnonymousAccessAllow { get; set; }
        public bool IsBasicAuthentication { get; set; }
        public bool IsNTLMAuthentication { get; set; }
        public bool AspEnableParentPaths { get; set; }
        public bool EnableDefaultDoc { get; set; }
        public string DefaultDoc { get; set; }
        /// <summary>
        /// Nullable, so an entry can leave the framework unset.
        /// </summary>
        public IISFrameworkVersion? IISFrameworkVersion { get; set; }
    }
}

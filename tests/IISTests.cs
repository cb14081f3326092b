/*
 * Drives the IIS helpers against the in-memory metabase in System.DirectoryServices and checks
 * their effects by reading DirectoryEntry paths back. The tests cover sites, virtual directories,
 * applications under IIS6 and IIS7, application pools, and the LastError message. Entries are
 * created and then deleted within the same test, and the deletes are checked with
 * DirectoryEntry.Exists or a listing.
 */
using System.DirectoryServices;
using System.Linq;
using IXNETRO.Library.Entities;
using IXNETRO.Library.Enums;
using IXNETRO.Library.Web;
using Xunit;

namespace IXNETRO.Library.Tests
{
    // Each test uses a server name of its own, and so a fresh metabase in the stand-in.
    public class IISTests
    {
        /// <summary>
        /// Builds a directory with no parent names, read access only, and index.html as its default
        /// document.
        /// </summary>
        private static WebSite Directory(string server, string name)
        {
            return new WebSite { ServerName = server, DirectoryName = name, PhysicalPath = "/srv/" + name, AppFriendlyName = name, HasReadAccess = true, DefaultDoc = "index.html" };
        }

        [Fact]
        public void CreatesAndDeletesAWebSite()
        {
            var site = new WebSite { ServerName = "sites", SiteName = "Shop", HostHeader = ":8080:shop", PhysicalPath = "/srv/shop", HasReadAccess = true, EnableDefaultDoc = true, DefaultDoc = "home.html" };
            // The test expects the new site to take id 2, one past the default site 1, which puts
            // it at W3SVC/2.
            Assert.True(IIS.CreateWebSiteIIS(site, IISVersion.IIS6));

            var entry = new DirectoryEntry("IIS://sites/W3SVC/2");
            Assert.Equal("Shop", entry.Properties["ServerComment"].Value);
            Assert.Equal(true, entry.Properties["AccessRead"].Value);
            // HasWriteAccess was left false, and the test expects false to be written rather than
            // the property being skipped.
            Assert.Equal(false, entry.Properties["AccessWrite"].Value);
            Assert.Equal("home.html", entry.Properties["DefaultDoc"].Value);
            Assert.Equal("/srv/shop", new DirectoryEntry("IIS://sites/W3SVC/2/Root").Properties["Path"].Value);
            Assert.Contains(IIS.ListFolders("sites", "", IISType.Site, IISVersion.IIS6), listed => listed.SiteName == "Shop");

            Assert.True(IIS.DeleteWebSite(site, IISVersion.IIS6));
            Assert.False(DirectoryEntry.Exists("IIS://sites/W3SVC/2"));
            // Deleting a site that does not exist gives false rather than throwing.
            Assert.False(IIS.DeleteWebSite(new WebSite { ServerName = "sites", SiteName = "Unknown" }, IISVersion.IIS6));
        }

        [Fact]
        public void CreatesListsFindsAndDeletesVirtualDirectories()
        {
            IIS.CreateWebSiteIIS(new WebSite { ServerName = "dirs", SiteName = "Blog", HostHeader = ":81:", PhysicalPath = "/srv/blog" }, IISVersion.IIS6);
            var underDefault = Directory("dirs", "img");
            var underNamed = Directory("dirs", "css");
            underNamed.ParentWebSiteName = "Blog";
            underNamed.ParentDirectoryName = "Root";

            // underDefault has no parent names and lands under the default site's Root; underNamed
            // goes under Blog's Root, which is site 2.
            Assert.True(IIS.CreateVirtualDirectoryIIS(underDefault, IISVersion.IIS6));
            Assert.True(IIS.CreateVirtualDirectoryIIS(underNamed, IISVersion.IIS6));
            Assert.True(DirectoryEntry.Exists("IIS://dirs/W3SVC/2/Root/css"));
            Assert.True(IIS.IsExist(underDefault, IISType.VirtualDirectory, IISVersion.IIS6));
            Assert.True(IIS.IsExist(underNamed, IISType.VirtualDirectory, IISVersion.IIS6));
            Assert.False(IIS.IsExist(Directory("dirs", "never"), IISType.VirtualDirectory, IISVersion.IIS6));

            // With an empty second argument, the listing holds only img under the default site,
            // not css under Blog.
            var listed = IIS.ListFolders("dirs", "", IISType.VirtualDirectory, IISVersion.IIS6).Single();
            Assert.Equal("img", listed.DirectoryName);
            Assert.Equal("/srv/img", listed.PhysicalPath);
            Assert.True(listed.HasReadAccess);
            Assert.False(listed.HasWriteAccess);
            Assert.Equal("index.html", listed.DefaultDoc);

            Assert.True(IIS.DeleteVirtualDirectory(underDefault, IISVersion.IIS6));
            Assert.True(IIS.DeleteVirtualDirectory(underNamed, IISVersion.IIS6));
            Assert.False(IIS.IsExist(underNamed, IISType.VirtualDirectory, IISVersion.IIS6));
            Assert.Empty(IIS.ListFolders("dirs", "", IISType.VirtualDirectory, IISVersion.IIS6));
        }

        [Fact]
        public void ApplicationGetsTheFrameworkVersionOnIIS6Only()
        {
            var app6 = Directory("apps", "app6");
            app6.IISFrameworkVersion = IISFrameworkVersion.V4_0;
            var app7 = Directory("apps", "app7");
            app7.IISFrameworkVersion = IISFrameworkVersion.V4_0;
            Assert.True(IIS.CreateWebApplicationIIS(app6, IISVersion.IIS6));
            Assert.True(IIS.CreateWebApplicationIIS(app7, IISVersion.IIS7));

            // Under IIS6, the application's .aspx map is rewritten to the v4.0.30319 framework
            // path, and the asp.dll map stays as it was.
            var maps = (object[])new DirectoryEntry("IIS://apps/W3SVC/1/Root/app6").Properties["ScriptMaps"].Value;
            Assert.Equal(3, maps.Length);
            Assert.Equal(@".aspx,C:\Windows\Microsoft.NET\Framework\v4.0.30319\aspnet_isapi.dll,1,GET,HEAD,POST,DEBUG", maps[0]);
            Assert.Equal(@".asp,C:\Windows\system32\inetsrv\asp.dll,5,GET,HEAD,POST", maps[2]);
            // Under IIS7 no ScriptMaps are written, so Value is null.
            Assert.Null(new DirectoryEntry("IIS://apps/W3SVC/1/Root/app7").Properties["ScriptMaps"].Value);
        }

        [Fact]
        public void CreatesAndDeletesAppPools()
        {
            Assert.True(IIS.CreateAppPool("pools", "Pool4", IISVersion.IIS7, IISAppMode.Classic, IISFrameworkVersion.V4_0));
            var pool = new DirectoryEntry("IIS://pools/W3SVC/AppPools/Pool4");
            // The mode enum is written by name, and V4_0 is written as "v4.0".
            Assert.Equal("Classic", pool.Properties["managedPipelineMode"].Value);
            Assert.Equal("v4.0", pool.Properties["managedRuntimeVersion"].Value);
            // A second pool with the same name fails, even with different settings.
            Assert.False(IIS.CreateAppPool("pools", "Pool4", IISVersion.IIS7, IISAppMode.Integrated, IISFrameworkVersion.V2_0));
            Assert.True(IIS.CreateAppPool("pools", "Static", IISVersion.IIS7, IISAppMode.Integrated, IISFrameworkVersion.NO_MANAGED_CODE));
            // NO_MANAGED_CODE is written as an empty runtime version.
            Assert.Equal("", new DirectoryEntry("IIS://pools/W3SVC/AppPools/Static").Properties["managedRuntimeVersion"].Value);

            Assert.True(IIS.DeleteAppPool("pools", "Pool4", IISVersion.IIS7));
            Assert.False(DirectoryEntry.Exists("IIS://pools/W3SVC/AppPools/Pool4"));
        }

        [Fact]
        public void FailedCreateLeavesItsMessageInLastError()
        {
            Assert.True(IIS.CreateVirtualDirectoryIIS(Directory("errors", "img"), IISVersion.IIS6));
            // A second directory with the same name fails, and the test expects LastError to name
            // it.
            Assert.False(IIS.CreateVirtualDirectoryIIS(Directory("errors", "img"), IISVersion.IIS6));
            Assert.Contains("img", IIS.LastError);
            Assert.True(IIS.CreateVirtualDirectoryIIS(Directory("errors", "js"), IISVersion.IIS6));
            // A later success resets LastError to an empty string, not null.
            Assert.Equal("", IIS.LastError);
        }
    }
}

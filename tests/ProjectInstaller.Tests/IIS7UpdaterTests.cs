/*
 * Runs IIS7Updater against a throwaway applicationHost.config in a new temporary folder per test.
 * APPHOST_CONFIG points at that path, so any ServerManager opened during the test loads and saves
 * that one file. Tests seed the file in one of two ways: by hand through WriteSite, or through the
 * updater's own AddSite and AddAppPool. Results are then checked through the updater's getters,
 * through the lists in RecordingCallbacks, or through a fresh ServerManager that rereads what was
 * committed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;
using Telririx.ProjectInstaller;
using Xunit;

// Every test points APPHOST_CONFIG at its own file, so they must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telririx.ProjectInstaller.Tests
{
    /*
     * RecordingCallbacks
     **************************************************************************
    */
    // A caller's IISCallbacks that records what it is handed and answers false once it has
    // recorded Limit sites or pools.
    public class RecordingCallbacks : IISCallbacks
    {
        public List<String> Messages = new List<String>();
        public List<String> Sites = new List<String>();
        public List<String> Pools = new List<String>();
        /// <summary>
        /// The default Int32.MaxValue keeps both Process methods answering true. With Limit 1, the
        /// first call records one entry, finds 1 &lt; 1 false and tells the updater to stop.
        /// </summary>
        public int Limit = Int32.MaxValue;

        public void LogMessage(String message)
        {
            Messages.Add(message);
        }

        public bool ProcessSite(String siteName, long siteId, int port, String physicalDirectory)
        {
            // Recorded as "name id port folder", such as "Shop 1 8080 <www>", which is the format
            // the site assertions build with String.Format.
            Sites.Add(String.Format("{0} {1} {2} {3}", siteName, siteId, port, physicalDirectory));
            return Sites.Count < Limit;
        }

        public bool ProcessAppPool(String appPoolName)
        {
            Pools.Add(appPoolName);
            return Pools.Count < Limit;
        }
    }

    /*
     * IIS7UpdaterTests
     **************************************************************************
    */
    public class IIS7UpdaterTests : IDisposable
    {
        private readonly String folder;
        private readonly String configPath;
        private readonly String www;
        private readonly IISUpdater updater = new IIS7Updater();
        private readonly RecordingCallbacks callbacks = new RecordingCallbacks();

        public IIS7UpdaterTests()
        {
            // CreateTempSubdirectory makes a new, uniquely named folder under the temp path.
            // configPath inside it does not exist yet, which the stub treats as an empty
            // configuration until something commits.
            folder = Directory.CreateTempSubdirectory("iis7updater").FullName;
            configPath = Path.Combine(folder, "applicationHost.config");
            www = Directory.CreateDirectory(Path.Combine(folder, "www")).FullName;
            // Set before any ServerManager is created, because the stub reads APPHOST_CONFIG only
            // in its constructor.
            Environment.SetEnvironmentVariable("APPHOST_CONFIG", configPath);
        }

        public void Dispose()
        {
            // Once the variable is cleared, later code falls back to applicationHost.config in the
            // current folder. The recursive delete removes the config and any folders a test
            // created or moved.
            Environment.SetEnvironmentVariable("APPHOST_CONFIG", null);
            Directory.Delete(folder, true);
        }

        #region Helpers
        // Site 1, "Shop", rooted at www with the given "protocol bindingInformation" bindings,
        // under a sites-level default pool ShopPool.
        private void WriteSite(params String[] bindings)
        {
            // Each binding string is split on its space, so "https *:443:" gives protocol https
            // and bindingInformation *:443:. A string without a space throws
            // IndexOutOfRangeException.
            String bindingElements = String.Concat(bindings.Select(b => String.Format(
                "<binding protocol=\"{0}\" bindingInformation=\"{1}\" />", b.Split(' ')[0], b.Split(' ')[1])));
            // The seeded site has no serverAutoStart attribute and no pools section. Its only
            // default pool comes from the applicationDefaults element directly under sites.
            File.WriteAllText(configPath, String.Format(
                "<configuration><system.applicationHost><sites>" +
                "<site name=\"Shop\" id=\"1\"><bindings>{0}</bindings>" +
                "<application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"{1}\" /></application></site>" +
                "<applicationDefaults applicationPool=\"ShopPool\" />" +
                "</sites></system.applicationHost></configuration>", bindingElements, www));
        }

        private String AppPoolAccount(String appPool)
        {
            String username;
            String password;
            updater.GetAppPoolUsernamePassword(callbacks, appPool, out username, out password);
            // Joined with "|", so an empty password shows as a trailing bar, as in "NT
            // AUTHORITY\NETWORK SERVICE|".
            return username + "|" + password;
        }
        #endregion

        #region GetAppPoolUsernamePassword and AddAppPool
        [Fact]
        public void GetAppPoolUsernamePassword_SpecificUserGivesUserNameAndPassword()
        {
            updater.AddAppPool(callbacks, "Shop", "v4.0", false, true,
                ProcessModelIdentityType.SpecificUser, "shopuser", "secret");

            Assert.Equal("shopuser|secret", AppPoolAccount("Shop"));
        }

        [Theory]
        [InlineData(ProcessModelIdentityType.NetworkService, "NT AUTHORITY\\NETWORK SERVICE")]
        [InlineData(ProcessModelIdentityType.LocalSystem, "NT AUTHORITY\\LOCAL SYSTEM")]
        [InlineData(ProcessModelIdentityType.LocalService, "NT AUTHORITY\\LOCAL SERVICE")]
        [InlineData(ProcessModelIdentityType.ApplicationPoolIdentity, "IIS APPPOOL\\Shop")]
        public void GetAppPoolUsernamePassword_BuiltInIdentityGivesAccountAndNoPassword(
            ProcessModelIdentityType identityType, String account)
        {
            // The user name and password passed here must be ignored for built-in identities; only
            // SpecificUser reports them back.
            updater.AddAppPool(callbacks, "Shop", "v4.0", false, true, identityType, "shopuser", "secret");

            Assert.Equal(account + "|", AppPoolAccount("Shop"));
        }

        [Fact]
        public void GetAppPoolUsernamePassword_UnknownPoolGivesEmptyStrings()
        {
            // An unknown pool gives two empty strings, not an exception, and the miss is reported
            // through LogMessage.
            Assert.Equal("|", AppPoolAccount("Nowhere"));
            Assert.Contains(callbacks.Messages, m => m.Contains("not found"));
        }

        [Fact]
        public void AddAppPool_CreatesPoolWithItsSettings()
        {
            updater.AddAppPool(callbacks, "Shop", "v2.0", true, false,
                ProcessModelIdentityType.NetworkService, null, null);

            // Each filter matches the pool's settings (v2.0, 32-bit, not integrated). The call
            // returns true because the callbacks never answered false.
            Assert.True(updater.ForEachAppPool(callbacks, "v2.0", true, false));
            Assert.Equal(new[] { "Shop" }, callbacks.Pools);
        }
        #endregion

        #region Virtual directories
        [Theory]
        [InlineData("W3SVC/1")]
        [InlineData("1")]
        public void GetVDirPhysicalPath_FindsSiteByItsId(String targetSite)
        {
            updater.AddSite(callbacks, "Shop", www, 8080, true);

            Assert.Equal(www, updater.GetVDirPhysicalPath(callbacks, targetSite, "", ""));
        }

        [Theory]
        [InlineData("Blog", "")]
        [InlineData("", "images")]
        public void GetVDirPhysicalPath_MissingApplicationOrVDirGivesEmpty(String application, String vdir)
        {
            updater.AddSite(callbacks, "Shop", www, 8080, true);

            // A missing application or virtual directory gives an empty string, not null and not
            // an exception.
            Assert.Equal("", updater.GetVDirPhysicalPath(callbacks, "W3SVC/1", application, vdir));
        }

        [Fact]
        public void GetVDirPhysicalPath_SiteNotANumberThrows()
        {
            // The text after W3SVC/ is parsed as a number, so a site name throws FormatException
            // even on an empty configuration.
            Assert.Throws<FormatException>(() => updater.GetVDirPhysicalPath(callbacks, "W3SVC/Shop", "", ""));
        }

        [Theory]
        [InlineData("")]
        [InlineData("images")]
        public void SetVDirPhysicalPath_MovesOrCreatesVDir(String vdir)
        {
            updater.AddSite(callbacks, "Shop", www, 8080, true);
            String target = Path.Combine(folder, "target");

            // With vdir "", the existing root directory is repointed; with "images", the directory
            // must be created. Either way, the getter must read target back.
            updater.SetVDirPhysicalPath(callbacks, "W3SVC/1", "", vdir, target);

            Assert.Equal(target, updater.GetVDirPhysicalPath(callbacks, "W3SVC/1", "", vdir));
        }
        #endregion

        #region Ports
        [Fact]
        public void GetTargetPort_GivesSitesHttpPort()
        {
            updater.AddSite(callbacks, "Shop", www, 8080, true);

            Assert.Equal(8080, updater.GetTargetPort(callbacks, "W3SVC/1"));
        }

        [Theory]
        [InlineData(8080, "https *:443:", "http *:8080:")]
        [InlineData(8080, "http *:8080:", "https *:443:")]
        [InlineData(443, "https *:443:")]
        public void GetTargetPortAndForEachSite_PreferHttpThenHttps(int port, params String[] bindings)
        {
            WriteSite(bindings);

            // The first two cases hold the same bindings in opposite orders and both give 8080, so
            // http wins wherever it sits. https is used only when there is no http binding.
            // ForEachSite must report the same port.
            Assert.Equal(port, updater.GetTargetPort(callbacks, "1"));
            updater.ForEachSite(callbacks);
            Assert.Equal(new[] { String.Format("Shop 1 {0} {1}", port, www) }, callbacks.Sites);
        }

        [Fact]
        public void GetTargetPort_UnknownSiteGivesMinusOne()
        {
            WriteSite("http *:8080:");

            // Only site 1 exists, so W3SVC/2 gives -1 rather than throwing.
            Assert.Equal(-1, updater.GetTargetPort(callbacks, "W3SVC/2"));
        }
        #endregion

        #region Applications
        [Fact]
        public void AddApplication_UsesSitesDefaultPoolAndRenamesFolder()
        {
            WriteSite("http *:8080:");
            String source = Directory.CreateDirectory(Path.Combine(folder, "src")).FullName;
            String renamed = Path.Combine(folder, "Shop");

            // With force true, src is renamed to a sibling named after the application,
            // folder/Shop. The new application takes ShopPool from the sites-level
            // applicationDefaults.
            updater.AddApplication(callbacks, "W3SVC/1", "Shop", "/Shop", source, true);

            Assert.Equal(renamed, updater.GetVDirPhysicalPath(callbacks, "W3SVC/1", "Shop", ""));
            Assert.True(Directory.Exists(renamed));
            Assert.False(Directory.Exists(source));
            using (ServerManager serverManager = new ServerManager())
            {
                Assert.Equal("ShopPool", serverManager.Sites[0].Applications["/Shop"].ApplicationPoolName);
            }
        }

        [Fact]
        public void RemoveApplication_RemovesApplicationAndMovesFolderBack()
        {
            WriteSite("http *:8080:");
            String source = Directory.CreateDirectory(Path.Combine(folder, "src")).FullName;
            updater.AddApplication(callbacks, "W3SVC/1", "Shop", "/Shop", source, true);

            // Removing with the same flag deletes the application and moves folder/Shop back to
            // source, so the later lookup gives an empty string.
            updater.RemoveApplication(callbacks, "W3SVC/1", "Shop", "/Shop", source, true);

            Assert.Equal("", updater.GetVDirPhysicalPath(callbacks, "W3SVC/1", "Shop", ""));
            Assert.True(Directory.Exists(source));
            Assert.False(Directory.Exists(Path.Combine(folder, "Shop")));
        }

        [Fact]
        public void AddAndRemoveApplication_WithoutForceLeaveFolderInPlace()
        {
            WriteSite("http *:8080:");
            String source = Directory.CreateDirectory(Path.Combine(folder, "src")).FullName;

            // Without force, the virtual directory points straight at source, and neither call
            // moves the folder.
            updater.AddApplication(callbacks, "W3SVC/1", "Shop", "/Shop", source, false);
            Assert.Equal(source, updater.GetVDirPhysicalPath(callbacks, "W3SVC/1", "Shop", ""));

            updater.RemoveApplication(callbacks, "W3SVC/1", "Shop", "/Shop", source, false);
            Assert.Equal("", updater.GetVDirPhysicalPath(callbacks, "W3SVC/1", "Shop", ""));
            Assert.True(Directory.Exists(source));
        }

        [Fact]
        public void AddAppMimeType_OnlyLogsTheRequest()
        {
            updater.AddSite(callbacks, "Shop", www, 8080, true);
            String before = File.ReadAllText(configPath);

            updater.AddAppMimeType(callbacks, "W3SVC/1", "", ".json", "application/json");

            // An identical raw file text shows nothing was committed; the request appears only as
            // a log message.
            Assert.Equal(before, File.ReadAllText(configPath));
            Assert.Contains(callbacks.Messages, m => m.Contains("AddAppMimeType skipped"));
        }

        [Fact]
        public void SetAppDefaultDocument_LeavesOnlyTheLastDocument()
        {
            updater.AddSite(callbacks, "Shop", www, 8080, true);

            updater.SetAppDefaultDocument(callbacks, "W3SVC/1", "", "index.html");
            // The second call replaces the first instead of adding to it, so the files collection
            // ends up holding only default.aspx.
            updater.SetAppDefaultDocument(callbacks, "W3SVC/1", "", "default.aspx");

            using (ServerManager serverManager = new ServerManager())
            {
                ConfigurationElementCollection files = serverManager.Sites[0].Applications["/"]
                    .GetWebConfiguration().GetSection("system.webServer/defaultDocument").GetCollection("files");
                Assert.Equal(new[] { "default.aspx" }, files.Select(f => (String)f["value"]));
            }
        }
        #endregion

        #region Sites and pools
        [Fact]
        public void AddSite_CreatesSiteWithFolderPortAndAutoStart()
        {
            // Read back through a new ServerManager, because ForEachSite does not report
            // serverAutoStart.
            updater.AddSite(callbacks, "Shop", www, 8080, false);

            updater.ForEachSite(callbacks);
            Assert.Equal(new[] { String.Format("Shop 1 8080 {0}", www) }, callbacks.Sites);
            using (ServerManager serverManager = new ServerManager())
            {
                Assert.False(serverManager.Sites[0].ServerAutoStart);
            }
        }

        [Fact]
        public void ForEachSite_HandsOnEverySite()
        {
            updater.AddSite(callbacks, "Shop", www, 8080, true);
            // Blog is expected to receive id 2, and sites are reported in the order they were
            // added.
            updater.AddSite(callbacks, "Blog", folder, 8081, true);

            Assert.True(updater.ForEachSite(callbacks));
            Assert.Equal(new[] { String.Format("Shop 1 8080 {0}", www), String.Format("Blog 2 8081 {0}", folder) },
                callbacks.Sites);
        }

        [Theory]
        [InlineData("", null, null, "Shop Blog")]
        [InlineData("v2.0", null, null, "Blog")]
        [InlineData("", true, null, "Shop")]
        [InlineData("", null, false, "Blog")]
        public void ForEachAppPool_HandsOnPoolsMatchingFilters(
            String managedRuntimeVersion, bool? enable32BitAppOnWin64, bool? integratedMode, String pools)
        {
            // Shop is v4.0, 32-bit and integrated; Blog is v2.0, not 32-bit and classic. Each case
            // therefore isolates one filter, with an empty version or a null flag applying no
            // filter.
            updater.AddAppPool(callbacks, "Shop", "v4.0", true, true,
                ProcessModelIdentityType.ApplicationPoolIdentity, null, null);
            updater.AddAppPool(callbacks, "Blog", "v2.0", false, false,
                ProcessModelIdentityType.ApplicationPoolIdentity, null, null);

            Assert.True(updater.ForEachAppPool(callbacks, managedRuntimeVersion, enable32BitAppOnWin64, integratedMode));
            Assert.Equal(pools, String.Join(" ", callbacks.Pools));
        }

        [Fact]
        public void ForEachSiteAndAppPool_StopWhenCallbackAnswersFalse()
        {
            updater.AddSite(callbacks, "Shop", www, 8080, true);
            updater.AddSite(callbacks, "Blog", www, 8081, true);
            updater.AddAppPool(callbacks, "Shop", "v4.0", false, true,
                ProcessModelIdentityType.ApplicationPoolIdentity, null, null);
            updater.AddAppPool(callbacks, "Blog", "v4.0", false, true,
                ProcessModelIdentityType.ApplicationPoolIdentity, null, null);
            // With Limit 1, the first site and pool callbacks answer false, so each loop must stop
            // after one item and return false.
            callbacks.Limit = 1;

            Assert.False(updater.ForEachSite(callbacks));
            Assert.False(updater.ForEachAppPool(callbacks, "", null, null));
            Assert.Single(callbacks.Sites);
            Assert.Single(callbacks.Pools);
        }
        #endregion
    }
}

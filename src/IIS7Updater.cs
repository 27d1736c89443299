/*
 * Reads and changes IIS 7+ configuration through Microsoft.Web.Administration for the installer's
 * IISUpdater operations: it looks up app pool identities, virtual directory paths and site ports,
 * adds sites, pools and applications, removes applications and sets a default document. Every
 * method opens its own ServerManager, works on it inside try and disposes it in finally, so no
 * state is kept or shared between calls. Methods that change configuration call CommitChanges
 * inside the try, before that disposal; edits that are not committed are dropped. Site-targeted
 * methods read the numeric site Id from the last '/'-separated segment of targetSite, scan Sites
 * for it and stop at the first match. Progress goes to the optional IISCallbacks logger, and the
 * two ForEach methods hand each site or pool to IISCallbacks and stop when it returns false.
 */
using System;
using System.IO;
using Microsoft.Web.Administration;

namespace Telririx.ProjectInstaller
{
    /*
     * IIS7Updater
     **************************************************************************
    */ 
    public class IIS7Updater : IISUpdater
    {
        #region Constructor
        /*
         * constructor
         *******************************************************************
        */
        public IIS7Updater()
        {
        }
        #endregion

        #region IISUpdater overrides
        /*
         * GetAppPoolUsernamePassword
         *******************************************************************
        */
        public override void GetAppPoolUsernamePassword(
            IISCallbacks iisCallbacks, 
            string targetAppPool, out string username, out string password)
        {
            // A fresh ServerManager reads the current configuration for this call only, and the
            // finally block disposes it on every exit path.
            ServerManager serverManager = new ServerManager();
            try
            {
                // The pool is looked up by name, and the null check below handles the case where
                // no pool has that name.
                ApplicationPool appPool = serverManager.ApplicationPools[targetAppPool];

                // Both outputs start empty, so the missing-pool and unknown-identity branches
                // return two empty strings, and the built-in identities return an empty password.
                username = "";
                password = "";
                if (appPool != null)
                {
                    // Only a SpecificUser pool yields a password. The built-in identity branches
                    // below set just the account name.
                    if (appPool.ProcessModel.IdentityType == ProcessModelIdentityType.SpecificUser)
                    {
                        username = appPool.ProcessModel.UserName;
                        password = appPool.ProcessModel.Password;
                        // This log line carries the username only. The password is never written
                        // to the log.
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nGetAppPoolUsernamePassword: targetAppPool({0}) username={1}",
                            targetAppPool, username));
                    }
                    else if (appPool.ProcessModel.IdentityType == ProcessModelIdentityType.NetworkService)
                    {
                        // Each built-in identity maps to its fixed Windows account name, with no
                        // password.
                        username = "NT AUTHORITY\\NETWORK SERVICE";
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nGetAppPoolUsernamePassword: targetAppPool({0}) special username={1}",
                            targetAppPool, username));
                    }
                    else if (appPool.ProcessModel.IdentityType == ProcessModelIdentityType.LocalSystem)
                    {
                        username = "NT AUTHORITY\\LOCAL SYSTEM";
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nGetAppPoolUsernamePassword: targetAppPool({0}) special username={1}",
                            targetAppPool, username));
                    }
                    else if (appPool.ProcessModel.IdentityType == ProcessModelIdentityType.LocalService)
                    {
                        username = "NT AUTHORITY\\LOCAL SERVICE";
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nGetAppPoolUsernamePassword: targetAppPool({0}) special username={1}",
                            targetAppPool, username));
                    }
                    else if (appPool.ProcessModel.IdentityType == ProcessModelIdentityType.ApplicationPoolIdentity)
                    {
                        // The pool runs as its own virtual account, IIS APPPOOL\<pool name>.
                        username = "IIS APPPOOL\\" + appPool.Name;
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nGetAppPoolUsernamePassword: targetAppPool({0}) special username={1}",
                            targetAppPool, username));
                    }
                    else
                    {
                        // Any other identity type leaves both outputs empty and only logs the type
                        // value it saw.
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nGetAppPoolUsernamePassword: targetAppPool({0}) unknown identity={1}",
                            targetAppPool, appPool.ProcessModel.IdentityType));
                    }
                } else
                {
                    // A missing pool is logged but not raised as an error. The caller gets two
                    // empty strings and cannot tell this case apart from an unknown identity.
                    if (iisCallbacks != null)
                        iisCallbacks.LogMessage(String.Format(
                        "\nGetAppPoolUsernamePassword: targetAppPool({0}) not found",
                        targetAppPool));
                }
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }
        }

        /*
         * GetVDirPhysicalPath
         *******************************************************************
        */
        public override String GetVDirPhysicalPath(
            IISCallbacks iisCallbacks, 
            String targetSite, String application, String vdir)
        {
            // The result stays empty unless all three lookups succeed: site, then application,
            // then virtual directory.
            string sourceDir;

            if (iisCallbacks != null)
                iisCallbacks.LogMessage(String.Format(
                    "\nGetVDirPhysicalPath called for targetSite({0}) application({1}) vdir({2})",
                    targetSite, application, vdir));

            // Get default source directory.
            //
            sourceDir = "";
            // The site Id is taken from the last '/'-separated segment. For example, "/LM/W3SVC/3"
            // splits into "", "LM", "W3SVC", "3", which gives 3.
            string[] PathParts = targetSite.Split("/".ToCharArray());
            // A trailing slash leaves an empty last segment, and any non-numeric segment makes
            // Int32.Parse throw. Either way this happens before any IIS access.
            int siteIndex = Int32.Parse(PathParts[PathParts.Length - 1]);
            ServerManager serverManager = new ServerManager();
            try
            {
                // for << each web site >>
                foreach (Site site in serverManager.Sites)
                {
                    // Site Ids are matched numerically. If no site has this Id, the loop ends and
                    // the empty default is returned.
                    if (site.Id == siteIndex)
                    {
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nGetVDirPhysicalPath found site for targetSite({0}) siteIndex({1}) site({2})",
                            targetSite, siteIndex, site.Name));

                        // Applications are keyed by path, so the name gets a '/' prefix: "MyApp"
                        // becomes "/MyApp", and an empty name selects the site's root application.
                        Microsoft.Web.Administration.Application targetApplication =
                            site.Applications["/" + application];
                        if (targetApplication != null)
                        {
                            if (iisCallbacks != null)
                                iisCallbacks.LogMessage(String.Format(
                                "\nGetVDirPhysicalPath found application({3}) for targetSite({0}) siteIndex({1}) site({2})",
                                targetSite, siteIndex, site.Name, application));
                            // Virtual directory paths are relative to the application, so an empty
                            // vdir gives "/", which is the application's own root directory.
                            VirtualDirectory vir_dir =
                                targetApplication.VirtualDirectories["/" + vdir];
                            if (vir_dir != null)
                            {
                                // The path is returned as stored in configuration, so it may
                                // contain unexpanded environment variables such as %SystemDrive%.
                                sourceDir = vir_dir.PhysicalPath;

                                if (iisCallbacks != null)
                                    iisCallbacks.LogMessage(String.Format(
                                    "\nGetVDirPhysicalPath found application({3}) and virtual dir({4}) for targetSite({0}) siteIndex({1}) site({2}): sourceDir={5}",
                                    targetSite, siteIndex, site.Name, application, vdir, sourceDir));
                            }
                        }

                        // The loop ends after the matching site whether or not the application or
                        // directory was found, because site Ids are unique.
                        break;
                    }
                }
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }

            return sourceDir;
        }

        /*
         * SetVDirPhysicalPath
         *******************************************************************
        */
        public override void SetVDirPhysicalPath(
            IISCallbacks iisCallbacks,
            String targetSite, String application, String vdir, String physicalPath)
        {
            if (iisCallbacks != null)
                iisCallbacks.LogMessage(String.Format(
                    "\nSetVDirPhysicalPath called for targetSite({0}) application({1}) vdir({2}) physicalPath({3})",
                    targetSite, application, vdir, physicalPath));

            // This uses the same site-Id parsing as GetVDirPhysicalPath, so the last '/'-segment
            // of targetSite must be an integer.
            string[] PathParts = targetSite.Split("/".ToCharArray());
            int siteIndex = Int32.Parse(PathParts[PathParts.Length - 1]);
            ServerManager serverManager = new ServerManager();
            try
            {
                // for << each web site >>
                foreach (Site site in serverManager.Sites)
                {
                    // If the site or application is missing, the method does nothing beyond
                    // logging and commits nothing.
                    if (site.Id == siteIndex)
                    {
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nSetVDirPhysicalPath found site for targetSite({0}) siteIndex({1}) site({2})",
                            targetSite, siteIndex, site.Name));

                        Microsoft.Web.Administration.Application targetApplication =
                            site.Applications["/" + application];
                        if (targetApplication != null)
                        {
                            if (iisCallbacks != null)
                                iisCallbacks.LogMessage(String.Format(
                                "\nSetVDirPhysicalPath found application({3}) for targetSite({0}) siteIndex({1}) site({2})",
                                targetSite, siteIndex, site.Name, application));
                            VirtualDirectory vir_dir =
                                targetApplication.VirtualDirectories["/" + vdir];

                            // A missing virtual directory is created at physicalPath, and an
                            // existing one has its path replaced, so repeated calls converge on
                            // the same result.
                            if (vir_dir == null)
                            {
                                vir_dir = targetApplication.VirtualDirectories.Add(
                                    "/" + vdir, physicalPath);

                                if (iisCallbacks != null)
                                    iisCallbacks.LogMessage(String.Format(
                                    "\nSetVDirPhysicalPath found application({3}) and created virtual dir({4}) for targetSite({0}) siteIndex({1}) site({2}): sourceDir={5}",
                                    targetSite, siteIndex, site.Name, application, vdir, physicalPath));
                            } else
                            {
                                vir_dir.PhysicalPath = physicalPath;

                                if (iisCallbacks != null)
                                    iisCallbacks.LogMessage(String.Format(
                                    "\nSetVDirPhysicalPath found application({3}) and virtual dir({4}) for targetSite({0}) siteIndex({1}) site({2}): sourceDir={5}",
                                    targetSite, siteIndex, site.Name, application, vdir, physicalPath));
                            }

                            // A single commit follows either branch. It runs only when the
                            // application was found, since that is the only case with pending
                            // edits.
                            serverManager.CommitChanges();
                        }

                        break;
                    }
                }
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }
        }

        /*
         * GetTargetPort
         *******************************************************************
        */
        public override int GetTargetPort(IISCallbacks iisCallbacks, String targetSite)
        {
            // The method returns -1 when the site is not found or has no http or https binding.
            int port = -1;

            // The site Id is the integer in the last '/'-separated segment of targetSite.
            string[] PathParts = targetSite.Split("/".ToCharArray());
            int siteIndex = Int32.Parse(PathParts[PathParts.Length - 1]);
            ServerManager serverManager = new ServerManager();
            try
            {
                // for << each web site >>
                foreach (Site site in serverManager.Sites)
                {
                    if (site.Id == siteIndex)
                    {
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nGetTargetPort for targetSite({0}) siteIndex({1}) site found ({2})",
                            targetSite, siteIndex, site.Name));

                        // for << each binding >>
                        foreach (Binding binding in site.Bindings)
                        {
                            // An http binding wins: the first one sets the port and ends the scan.
                            // ToLower makes the protocol match case-insensitive.
                            if (binding.Protocol.ToLower() == "http")
                            {
                                port = binding.EndPoint.Port;

                                if (iisCallbacks != null)
                                    iisCallbacks.LogMessage(String.Format(
                                    "\nGetTargetPort for targetSite({0}) siteIndex({1}) found http port({2})",
                                    targetSite, siteIndex, port));
                                break;
                            }
                            else if (binding.Protocol.ToLower() == "https")
                            {
                                // An https binding sets the port, but the scan goes on, so a later
                                // http binding replaces it and a later https binding overwrites
                                // it. For example, https:443 then http:8080 gives 8080, while
                                // https:443 alone gives 443.
                                port = binding.EndPoint.Port;

                                if (iisCallbacks != null)
                                    iisCallbacks.LogMessage(String.Format(
                                    "\nGetTargetPort for targetSite({0}) siteIndex({1}) found https port({2})",
                                    targetSite, siteIndex, port));
                            }
                        }
                        // The loop ends after the matching site, and the port found, or -1, is
                        // logged and returned after disposal.
                        break;
                    }
                }
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }

            if (iisCallbacks != null)
                iisCallbacks.LogMessage(String.Format(
                "\nGetTargetPort for targetSite({0}) siteIndex({1}) port({2})",
                targetSite, siteIndex, port));

            return port;
        }


        /*
         * AddApplication
         *******************************************************************
        */
        public override void AddApplication(
            IISCallbacks iisCallbacks,
            string targetSite, string application, string vdir, 
            string physicalPath, bool forcePhysicalPathToAppName)
        {
            if (iisCallbacks != null)
                iisCallbacks.LogMessage(String.Format(
                    "\nAddApplication called for targetSite({0}) application({1}) vdir({2}) physicalPath({3}) forcePhysicalPathToAppName({4})",
                    targetSite, application, vdir, physicalPath, forcePhysicalPathToAppName));

            // The site Id is the integer in the last '/'-separated segment of targetSite.
            string[] PathParts = targetSite.Split("/".ToCharArray());
            int siteIndex = Int32.Parse(PathParts[PathParts.Length - 1]);
            ServerManager serverManager = new ServerManager();
            try
            {
                // for << each web site >>
                foreach (Site site in serverManager.Sites)
                {
                    if (site.Id == siteIndex)
                    {
                        // Unlike the lookups in the other methods, vdir is used as the application
                        // path exactly as given, with no '/' prefix. physicalPath becomes the new
                        // application's root virtual directory.
                        Microsoft.Web.Administration.Application NewApp = site.Applications.Add(vdir, physicalPath);
                        // The new application is placed in the site's default application pool.
                        NewApp.ApplicationPoolName = site.ApplicationDefaults.ApplicationPoolName;
                        // When forced, the content folder is renamed on disk to the application
                        // name, unless physicalPath already ends in a backslash plus that name.
                        // For example, physicalPath C:\inetpub\Tools with application Admin moves
                        // the folder to C:\inetpub\Admin.
                        if (forcePhysicalPathToAppName && !physicalPath.EndsWith("\\" + application))
                        {
                            // for << each vdir >>
                            foreach (VirtualDirectory dir in NewApp.VirtualDirectories)
                            {
                                // Only the root virtual directory "/" holds the application's
                                // content path, so only that one is moved.
                                if (dir.Path == "/")
                                {
                                    // move vdir
                                    String NewPhysicalPath = Path.Combine(
                                        Path.GetDirectoryName(dir.PhysicalPath), application);
                                    // The disk move happens before CommitChanges. If it throws,
                                    // for example because the target folder already exists, the
                                    // exception leaves the method and the new application is never
                                    // committed.
                                    Directory.Move(dir.PhysicalPath, NewPhysicalPath);

                                    // change vdir
                                    dir.PhysicalPath = NewPhysicalPath;
                                    break;
                                }
                            }
                        }
                        // One commit saves the application, its pool assignment and any path
                        // change together.
                        serverManager.CommitChanges();
                        break;
                    }
                }
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }
        }

        /*
         * RemoveApplication
         *******************************************************************
        */
        public override void RemoveApplication(
            IISCallbacks iisCallbacks,
            string targetSite, string application, string vdir, 
            string physicalPath, bool forcePhysicalPathToAppName)
        {
            if (iisCallbacks != null)
                iisCallbacks.LogMessage(String.Format(
                    "\nRemoveApplication called for targetSite({0}) application({1}) vdir({2}) physicalPath({3}) forcePhysicalPathToAppName({4})",
                    targetSite, application, vdir, physicalPath, forcePhysicalPathToAppName));

            // The site Id is the integer in the last '/'-separated segment of targetSite.
            string[] PathParts = targetSite.Split("/".ToCharArray());
            int siteIndex = Int32.Parse(PathParts[PathParts.Length - 1]);
            ServerManager serverManager = new ServerManager();
            try
            {
                // for << each web site >>
                foreach (Site site in serverManager.Sites)
                {
                    if (site.Id == siteIndex)
                    {
                        // The application is looked up by vdir as given, which matches the path
                        // AddApplication created it under.
                        Microsoft.Web.Administration.Application OldApp = site.Applications[vdir];
                        if (OldApp != null)
                        {
                            // This holds the source folder only while a rename is pending. A
                            // non-null value after the loop means the first move failed.
                            String DirectoryName = null;
                            // The condition is the same as in AddApplication, so this reverses
                            // that rename by moving the folder named after the application back to
                            // physicalPath.
                            if (forcePhysicalPathToAppName && !physicalPath.EndsWith("\\" + application))
                            {
                                // for << each vdir >>
                                foreach (VirtualDirectory dir in OldApp.VirtualDirectories)
                                {
                                    if (dir.Path == "/")
                                    {
                                        // move vdir
                                        try
                                        {
                                            // The source is recorded before the move so it is
                                            // still known if Directory.Move throws.
                                            DirectoryName = dir.PhysicalPath;
                                            Directory.Move(dir.PhysicalPath, physicalPath);
                                            // DirectoryName is cleared only after a successful
                                            // move, which skips the retry below.
                                            DirectoryName = null;
                                            dir.PhysicalPath = physicalPath;
                                        }
                                        catch
                                        {
                                        }
                                        // Any failure of the move or the path update is swallowed,
                                        // and removal of the application goes ahead regardless.
                                        break;

                                    }
                                }
                            }
                            // The application entry is removed and committed even when the rename
                            // failed.
                            site.Applications.Remove(OldApp);
                            serverManager.CommitChanges();

                            // A move that failed while the application was still configured is
                            // tried once more after the removal is committed. A second failure is
                            // also ignored, leaving the folder where it was.
                            if (DirectoryName != null)
                            {
                                try
                                {
                                    Directory.Move(DirectoryName, physicalPath);
                                }
                                catch
                                {
                                }
                            }
                        }
                        // The loop ends after the matching site. A missing application leaves
                        // configuration and disk untouched.
                        break;
                    }
                }
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }
        }

        /*
         * AddSite
         *******************************************************************
        */
        public override void AddSite(
            IISCallbacks iisCallbacks,
            String siteName, String physicalDirectory, int port, bool fServerAutoStart)
        {
            if (iisCallbacks != null)
                iisCallbacks.LogMessage(String.Format(
                "\nAddSite name({0}), physicalDirectory({1}), port({2})",
                    siteName, physicalDirectory, port));

            ServerManager serverManager = new ServerManager();
            try
            {
                // Sites.Add builds the site with a root application and virtual directory at
                // physicalDirectory and an HTTP binding on port.
                Site newSite = serverManager.Sites.Add(siteName, physicalDirectory, port);
                // ServerAutoStart decides whether IIS starts the site on its own. It is set before
                // the single commit.
                newSite.ServerAutoStart = fServerAutoStart;

                serverManager.CommitChanges();
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }
        }

        /*
         * AddAppPool
         *******************************************************************
        */
        public override void AddAppPool(
            IISCallbacks iisCallbacks,
            String appPoolName, String managedRuntimeVersion,
            bool enable32BitAppOnWin64, bool integratedMode, 
            ProcessModelIdentityType identityType, String userName, String password)
        {
            // The username is logged, but the password is left out of the log.
            if (iisCallbacks != null)
                iisCallbacks.LogMessage(String.Format(
                "\nAddAppPool name({0}), managedRuntimeVersion({1}), enable32BitAppOnWin64({2}), integratedMode({3}), identityType({4}), userName({5})",
                    appPoolName, managedRuntimeVersion, 
                    enable32BitAppOnWin64, integratedMode, 
                    identityType, userName));

            ServerManager serverManager = new ServerManager();
            try
            {
                // The pool is created and configured in memory, and nothing reaches IIS until
                // CommitChanges below.
                ApplicationPool pool = serverManager.ApplicationPools.Add(appPoolName);
                // integratedMode true selects the Integrated pipeline, and false selects Classic.
                pool.ManagedPipelineMode = integratedMode 
                    ? ManagedPipelineMode.Integrated
                    : ManagedPipelineMode.Classic;
                // AutoStart is always switched on, whatever the caller passes.
                pool.AutoStart = true;
                pool.ManagedRuntimeVersion = managedRuntimeVersion;
                pool.Enable32BitAppOnWin64 = enable32BitAppOnWin64;
                pool.ProcessModel.IdentityType = identityType;
                // Credentials are written only for SpecificUser. For built-in identities, userName
                // and password are ignored.
                if (identityType == ProcessModelIdentityType.SpecificUser)
                {
                    pool.ProcessModel.UserName = userName;
                    pool.ProcessModel.Password = password;
                }

                serverManager.CommitChanges();
            }
            finally
            {
                if (serverManager != null)
                {
                    serverManager.Dispose();
                }
            }
        }

        /*
         * AddAppMimeType
         *******************************************************************
        */
        public override void AddAppMimeType(IISCallbacks iisCallbacks, 
            String targetSite, String application, 
            String Extension, String MIMEtype)
        {
            // This method only logs. No MIME mapping is written, and targetSite is not parsed, so
            // any value is accepted.
            if (iisCallbacks != null)
                iisCallbacks.LogMessage(String.Format(
                    "\nAddAppMimeType skipped for targetSite({0}) application({1}), extension({2}), MIMEtype({3})",
                    targetSite, application, Extension, MIMEtype));
        }

        /*
         * SetAppDefaultDocument
         *******************************************************************
        */
        public override void SetAppDefaultDocument(IISCallbacks iisCallbacks, 
            String targetSite, String application,
            String defaultDocument)
        {
            if (iisCallbacks != null)
                iisCallbacks.LogMessage(String.Format(
                    "\nSetAppDefaultDocument called for targetSite({0}) application({1}) defaultDocument({2})",
                    targetSite, application, defaultDocument));

            // The site Id is the integer in the last '/'-separated segment of targetSite.
            string[] PathParts = targetSite.Split("/".ToCharArray());
            int siteIndex = Int32.Parse(PathParts[PathParts.Length - 1]);
            ServerManager serverManager = new ServerManager();
            try
            {
                // for << each web site >>
                foreach (Site site in serverManager.Sites)
                {
                    if (site.Id == siteIndex)
                    {
                        if (iisCallbacks != null)
                            iisCallbacks.LogMessage(String.Format(
                            "\nSetAppDefaultDocument for targetSite({0}) siteIndex({1}) found site ({2})",
                            targetSite, siteIndex, site.Name));

                        Microsoft.Web.Administration.Application targetApplication =
                            site.Applications["/" + application];
                        if (targetApplication != null)
                        {
                            if (iisCallbacks != null)
                                iisCallbacks.LogMessage(String.Format(
                                "\nSetAppDefaultDocument for targetSite({0}) siteIndex({1}) site ({2}) found application({3})",
                                targetSite, siteIndex, site.Name, application));

                            // GetWebConfiguration returns configuration at this application's own
                            // level, so the change applies to this application rather than the
                            // whole site or server.
                            Configuration aConfiguration = targetApplication.GetWebConfiguration();
                            ConfigurationElement aDefaultDocumentElement =
                                aConfiguration.GetSection("system.webServer/defaultDocument");

                            ConfigurationElementCollection aFilesCollection =
                                aDefaultDocumentElement.GetCollection("files");

                            // Clear removes the entries at this level, inherited ones included.
                            // After the Add below, the list holds exactly defaultDocument.
                            aFilesCollection.Clear();

                            // Set first default document to defaultDocument
                            ConfigurationElement aFileElement = aFilesCollection.CreateElement();
                            aFileElement["value"] = defaultDocument;
                            aFilesCollection.Add(aFileElement);

                            if (iisCallbacks != null)
                                iisCallbacks.LogMessage(String.Format(
                                "\nSetAppDefaultDocument for targetSite({0}) siteIndex({1}) application({2}) set defaultDocument ({3})",
                                targetSite, siteIndex, application, defaultDocument));

                            // The commit runs only when the application was found, so a missing
                            // site or application writes nothing.
                            serverManager.CommitChanges();
                        }

                        break;
                    }
                }
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }
        }

        /*
         * ForEachSite
         *******************************************************************
        */
        public override bool ForEachSite(IISCallbacks iisCallbacks)
        {
            ServerManager serverManager = new ServerManager();
            try
            {
                // for << each web site >>
                foreach (Site site in serverManager.Sites)
                {
                    // The default of 80 is kept when the site has neither an http nor an https
                    // binding.
                    int port = 80;
                    // binding starts as the first binding and is replaced by the chosen http or
                    // https one, but only its port is used afterwards.
                    Binding binding = site.Bindings[0];
                    foreach (Binding bind in site.Bindings)
                    {
                        // The preference matches GetTargetPort, compared case-insensitively: the
                        // first http binding ends the scan, while https is taken only
                        // provisionally.
                        if (bind.Protocol.Equals("http", StringComparison.InvariantCultureIgnoreCase))
                        {
                            binding = bind;
                            port = binding.EndPoint.Port;
                            break;
                        }
                        else if (bind.Protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Set the first binding to https, but prefer a later http binding if there is one
                            binding = bind;
                            port = binding.EndPoint.Port;
                        }
                    }

                    // The root application "/" and its root virtual directory "/" give the site's
                    // content path. It stays empty if either is absent.
                    string physicalDirectory = "";
                    Microsoft.Web.Administration.Application rootApplication = site.Applications["/"];
                    if (rootApplication != null)
                    {
                        VirtualDirectory rootVirtualDirectory = rootApplication.VirtualDirectories["/"];
                        if (rootVirtualDirectory != null)
                            physicalDirectory = rootVirtualDirectory.PhysicalPath;
                    }

                    // iisCallbacks is dereferenced without a null check here, so it must be
                    // supplied. A false return stops enumeration and returns false, and finally
                    // still disposes the ServerManager.
                    if (iisCallbacks.ProcessSite(site.Name, site.Id, port, physicalDirectory) == false)
                        return false;
                }
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }

            // true means every site was offered to the callback.
            return true;
        }

        /*
         * ForEachAppPool
         *******************************************************************
        */
        public override bool ForEachAppPool(
            IISCallbacks iisCallbacks, 
            String managedRuntimeVersion, bool? enable32BitAppOnWin64, bool? integratedMode)
        {
            ServerManager serverManager = new ServerManager();
            try
            {
                // for << each application pool >>
                foreach (ApplicationPool pool in serverManager.ApplicationPools)
                {
                    // A null filter matches any pool. Otherwise, the lifted comparison skips pools
                    // whose 32-bit setting differs.
                    if (enable32BitAppOnWin64 != null &&
                            enable32BitAppOnWin64 != pool.Enable32BitAppOnWin64)
                        continue;

                    // An empty managedRuntimeVersion turns the version filter off, while a
                    // non-empty one must match exactly, so "v4.0" skips a "v2.0" pool. The value
                    // must not be null, since .Length is read.
                    if (managedRuntimeVersion.Length > 0 &&
                            pool.ManagedRuntimeVersion != managedRuntimeVersion)
                        continue;

                    // integratedMode true keeps only Integrated-pipeline pools, and false keeps
                    // only Classic ones.
                    if (integratedMode != null &&
                            integratedMode != (pool.ManagedPipelineMode == ManagedPipelineMode.Integrated))
                        continue;

                    // Only pools that pass all three filters reach the callback, and a false
                    // return ends both the scan and the method.
                    if (iisCallbacks.ProcessAppPool(pool.Name) == false)
                        return false;
                }
            }
            finally
            {
                if (serverManager != null)
                    serverManager.Dispose();
            }

            // true means every matching pool was offered to the callback.
            return true;
        }
        #endregion
    }
}

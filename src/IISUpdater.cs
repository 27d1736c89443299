using System;
using Microsoft.Web.Administration;

namespace Telririx.ProjectInstaller
{
    /*
     * IISUpdater
     **************************************************************************
    */
    public abstract class IISUpdater
    {
        #region IISUpdater members
        /*
         * GetAppPoolUsernamePassword
         *******************************************************************
        */
        public abstract void GetAppPoolUsernamePassword(
            IISCallbacks iisCallbacks, 
            string targetAppPool, out string username, out string password);

        /*
         * GetVDirPhysicalPath
         *******************************************************************
        */
        public abstract String GetVDirPhysicalPath(
            IISCallbacks iisCallbacks, 
            String targetSite, String application, String vdir);

        /*
         * SetVDirPhysicalPath
         *******************************************************************
        */
        public abstract void SetVDirPhysicalPath(
            IISCallbacks iisCallbacks,
            String targetSite, String application, String vdir, String physicalPath);

        /*
         * GetTargetPort
         *******************************************************************
        */
        public abstract int GetTargetPort(IISCallbacks iisCallbacks, String targetSite);

        /*
         * AddApplication
         *******************************************************************
        */
        public abstract void AddApplication(
            IISCallbacks iisCallbacks,
            string targetSite, string application, string vdir, 
            string physicalPath, bool forcePhysicalPathToAppName);

        /*
         * RemoveApplication
         *******************************************************************
        */
        public abstract void RemoveApplication(
            IISCallbacks iisCallbacks,
            string targetSite, string application, string vdir, 
            string physicalPath, bool forcePhysicalPathToAppName);

        /*
         * AddSite
         *******************************************************************
        */
        public abstract void AddSite(
            IISCallbacks iisCallbacks,
            String siteName, String physicalDirectory, int port, bool fServerAutoStart);

        /*
         * AddAppPool
         *******************************************************************
        */
        public abstract void AddAppPool(
            IISCallbacks iisCallbacks,
            String appPoolName, String managedRuntimeVersion,
            bool enable32BitAppOnWin64, bool integratedMode, 
            ProcessModelIdentityType identityType, String userName, String password);

        /*
         * AddAppMimeType
         *******************************************************************
        */
        public abstract void AddAppMimeType(IISCallbacks iisCallbacks, 
            String targetSite, String application, 
            String Extension, String MIMEtype);

        /*
         * SetAppDefaultDocument
         *******************************************************************
        */
        public abstract void SetAppDefaultDocument(IISCallbacks iisCallbacks, 
            String targetSite, String application,
            String defaultDocument);

        /*
         * ForEachSite
         *******************************************************************
        */
        public abstract bool ForEachSite(IISCallbacks iisCallbacks);

        /*
         * ForEachAppPool
         *******************************************************************
        */
        public abstract bool ForEachAppPool(
            IISCallbacks iisCallbacks, 
            String managedRuntimeVersion, bool? enable32BitAppOnWin64, bool? integratedMode);
        #endregion
    }
}

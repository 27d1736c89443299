using System;

namespace Telririx.ProjectInstaller
{
    /*
     * IISCallbacks
     **************************************************************************
    */
    // Implemented by the installer that calls IISUpdater, not by this library.
    public interface IISCallbacks
    {
        #region IISCallbacks members
        void LogMessage(String message);

        // Returning false stops IISUpdater.ForEachSite.
        bool ProcessSite(String siteName, long siteId, int port, String physicalDirectory);

        // Returning false stops IISUpdater.ForEachAppPool.
        bool ProcessAppPool(String appPoolName);
        #endregion
    }
}

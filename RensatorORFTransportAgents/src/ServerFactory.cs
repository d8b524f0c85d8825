using System;
using System.Security.AccessControl;
using System.Threading;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Creates the server interface to the ORF Service.
    /// </summary>
    class ServerFactory
    {
        #region Constants

        /// <summary>
        /// Holds the OLE name of the ORF Service COM object.
        /// </summary>
        private const string SERVER_OLE_NAME = "orfeesvc.EnterpriseService";
       
        #endregion

        /// <summary>
        /// Returns value to indicate whether the ORF Server is running. The server is considered running if the
        /// named mutex 'Global\ORFEnterpriseServer' exists.
        /// </summary>
        /// <returns>true if server is running</returns>
        private static bool IsServerAlive()
        {
            bool serverAlive = true;

            try {
                // The mutex is opened with Synchronize rights only and disposed at once, because
                // its existence is the whole test. Only a missing mutex counts as not running; any
                // other exception from OpenExisting reaches the caller.
                using (Mutex.OpenExisting(@"Global\ORFEnterpriseServer", MutexRights.Synchronize)) {
                }
            } catch (WaitHandleCannotBeOpenedException) {
                serverAlive = false;
            }

            return serverAlive;
        }
        /// <summary>
        /// Returns an object that holds an interface to the ORF Service COM object,
        /// or null if the server is not running.
        /// </summary>
        /// <returns>
        /// The server object or null.
        /// </returns>
        public static IServer CreateServer()
        {
            IServer server = null;

            // Returning null when the service is down lets callers skip filtering instead of
            // failing COM activation. Each caller owns the returned proxy and must call
            // ReleaseServer on it.
            if (IsServerAlive()) {
                // Create an instance of the COM server back end.
                Type serverType = Type.GetTypeFromProgID(SERVER_OLE_NAME);
                object unmanagedObject = Activator.CreateInstance(serverType);
                server = new ServerProxy(serverType, unmanagedObject);
            }

            return server;
        }
    }
}

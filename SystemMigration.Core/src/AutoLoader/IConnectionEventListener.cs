/*
 * Callbacks for one Connection, covering authentication, benchmarking, the connection's state,
 * status updates, completion and fatal errors.
 */
using System;

namespace SystemMigration.Core.AutoLoader
{
    public interface IConnectionEventListener
    {
        void OnAuthenticating(Connection connection);
        void OnBenchmarkingStarted(Connection connection);
        void OnBenchmarkingFinished(Connection connection);
        void OnBenchmarkingProgress(Connection connection, double percentComplete);

        void OnFailed(Connection connection);
        void OnConnected(Connection connection);
        void OnInterrupted(Connection connection);

        void OnStatusUpdated(Connection connection, MigrationStatusUpdate statusUpdate);
        void OnMigrationCompleted(Connection connection);
        /// <summary>
        /// A fatal error carries a message for the user and a separate one for the log; the
        /// exception is optional.
        /// </summary>
        void OnFatalError(Connection connection, string userMessage, string logMessage, Exception exception = null);
    }
}

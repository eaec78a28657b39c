/*
 * Defines the migration server's lifecycle: starting and stopping it, advertising it over Bonjour,
 * trusting a certificate, and events for authentication, benchmarking progress, status updates and
 * changes in the connection.
 */
using SystemMigration.Core.AutoLoader.Security;
using System.Security.Cryptography.X509Certificates;

namespace SystemMigration.Core.AutoLoader
{
    public interface IAutoLoaderServer
    {
        /// <summary>
        /// The delegates are nested in the interface, so handlers are typed as
        /// IAutoLoaderServer.ConnectionEventHandler and so on.
        /// </summary>
        delegate void ConnectionEventHandler(object sender);
        delegate void BenchmarkingProgressHandler(object sender, double percentComplete);
        delegate void StatusUpdateHandler(object sender, MigrationStatusUpdate args);

        event ConnectionEventHandler ClientAuthenticatingEvent;
        event ConnectionEventHandler BenchmarkingStarted;
        event ConnectionEventHandler BenchmarkingFinished;
        event BenchmarkingProgressHandler BenchmarkingProgressChanged;
        event StatusUpdateHandler StatusUpdateEvent;
        event ConnectionEventHandler ConnectionEstablishedEvent;
        event ConnectionEventHandler ConnectionFailedEvent;
        event ConnectionEventHandler ConnectionInterruptedEvent;
        event ConnectionEventHandler ConnectionRestoredEvent;

        bool DidStart { get; }
        bool DidConnect { get; }
        bool IsMigrating { get; }
        bool IsReconnecting { get; }
        int ReconnectionCount { get; }

        void StartBonjour();
        void StopBonjour();
        /// <summary>
        /// Sets the certificate the server should trust.
        /// </summary>
        void SetTrustedCertificate(X509Certificate2 certificate);
        void Start();
        void Stop();
    }
}

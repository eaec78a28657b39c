/*
 * Runs the local side of a migration session: it starts a Listener (passing itself in as the
 * connection callback target) and advertises that listener's port over Bonjour through a
 * BonjourServicePublisher. The Listener's connection callbacks are turned into the server's public
 * events and into the DidConnect, IsMigrating, IsReconnecting and ReconnectionCount flags, and
 * some of them also change the published TXT record. SetTrustedCertificate must be called before
 * Start. Start and Stop bracket the session: Start blocks system sleep and begins listening, and
 * Stop undoes both. Completing a migration or hitting a fatal error calls Stop.
 */
using System;
using System.Threading;
using SMBonjour;
using SMNativeUtils;
using DrasaZa;
using System.Security.Cryptography.X509Certificates;
using SystemMigration.Services;
using SystemMigration.SharedResources;
using SystemMigration.Services.Messaging;
using SystemMigration.Services.Messaging.Messages;

namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// Version of the Server that publishes Bonjour service
    /// </summary>
    [Service( Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton )]
    public class AutoLoaderServer : IAutoLoaderServer, IConnectionEventListener
    {
        private readonly IMessageHub _messageHub;
        private readonly Listener _listener;
        /// <summary>
        /// A ManualResetEvent stays signaled until it is reset, so Start resets it and Stop sets
        /// it.
        /// </summary>
        private readonly EventWaitHandle _shutdownEvent;
        private readonly Bonjour _bonjour;
        private readonly BonjourServicePublisher _servicePublisher;

        /// <summary>
        /// The Connection that reports each callback is not forwarded, so every handler receives
        /// only this server as the sender.
        /// </summary>
        public event IAutoLoaderServer.ConnectionEventHandler ClientAuthenticatingEvent;
        public event IAutoLoaderServer.ConnectionEventHandler BenchmarkingStarted;
        public event IAutoLoaderServer.ConnectionEventHandler BenchmarkingFinished;
        public event IAutoLoaderServer.BenchmarkingProgressHandler BenchmarkingProgressChanged;
        public event IAutoLoaderServer.StatusUpdateHandler StatusUpdateEvent;
        public event IAutoLoaderServer.ConnectionEventHandler ConnectionEstablishedEvent;
        public event IAutoLoaderServer.ConnectionEventHandler ConnectionFailedEvent;
        public event IAutoLoaderServer.ConnectionEventHandler ConnectionInterruptedEvent;
        public event IAutoLoaderServer.ConnectionEventHandler ConnectionRestoredEvent;
        /// <summary>
        /// DidConnect and ReconnectionCount are never cleared by Stop, so they keep their values
        /// across a Stop and a later Start on this singleton.
        /// </summary>
        public bool DidStart { get; private set; }
        public bool DidConnect { get; private set; }
        public bool IsMigrating { get; private set; }
        public bool IsReconnecting { get; private set; }
        public int ReconnectionCount { get; private set; }

        public AutoLoaderServer( IMessageHub messageHub )
        {
            _messageHub = messageHub;
            _shutdownEvent = new ManualResetEvent( false );
            _listener = new Listener( this );
            _bonjour = new Bonjour();
            _servicePublisher = new BonjourServicePublisher { MessageHub = messageHub };
        }

        public void StartBonjour()
        {
            try
            {
                _bonjour.Start();
            }
            catch( Exception ex )
            {
                // A Bonjour start failure is not thrown to the caller but is published on the
                // message hub as a fatal error with the Bonjour warning text.
                _messageHub.Publish( this, new FatalErrorMessage( ex, Strings.WARN_BONJOUR ) );
            }
        }

        public void StopBonjour()
        {
            try
            {
                // The caller is blocked for one second before Bonjour is stopped. Stop failures
                // are only logged.
                Thread.Sleep( 1000 );
                _bonjour.Stop();
            }
            catch( Exception ex )
            {
                Logging.Log( $"Failed to stop Bonjour. {ex}" );
            }
        }

        /// <summary>
        /// Set the trusted certificate used to create the SSL stream. It must be set before the listen operation
        /// </summary>
        /// <param name="certificate">The certificate to use to authenticate the server</param>
        public void SetTrustedCertificate( X509Certificate2 certificate )
        {
            _listener.TrustedCertificate = certificate;
        }

        /// <summary>
        /// Open up the AutoLoader for requests
        /// </summary>
        public void Start()
        {
            // Sleep is blocked before listening begins, and Stop re-enables it.
            SMNativeUtilities.DisableSleep( Strings.APPLICATION_NAME );
            _shutdownEvent.Reset();
            _listener.StartListening();

            // The port is read from the listener's endpoint only after StartListening, so the
            // advertised port is the one the running listener exposes.
            _servicePublisher.Publish( _listener.Endpoint.Port );

            DidStart = true;
        }

        /// <summary>
        /// Close the AutoLoader down
        /// </summary>
        public void Stop()
        {
            // The shutdown event is signaled first, then the advert is withdrawn, then the
            // listener stops, so clients stop finding the service before the socket closes.
            _shutdownEvent.Set();
            _servicePublisher.StopPublishing();
            _listener.StopListening();
            SMNativeUtilities.EnableSleep();
            IsMigrating = false;
            IsReconnecting = false;
        }

        public void OnAuthenticating( Connection connection )
        {
            ClientAuthenticatingEvent?.Invoke( this );
        }

        public void OnBenchmarkingStarted( Connection connection )
        {
            BenchmarkingStarted?.Invoke( this );
        }

        public void OnBenchmarkingFinished( Connection connection )
        {
            BenchmarkingFinished?.Invoke( this );
        }

        public void OnBenchmarkingProgress( Connection connection, double percentComplete )
        {
            BenchmarkingProgressChanged?.Invoke( this, percentComplete );
        }

        public void OnFailed( Connection connection )
        {
            ConnectionFailedEvent?.Invoke( this );
        }

        public void OnConnected( Connection connection )
        {
            DidConnect = true;
            IsMigrating = true;

            // IsReconnecting is set only by OnInterrupted, which decides between the two branches.
            // For example, after one interruption and a reconnect, ReconnectionCount goes from 0
            // to 1, the flag is cleared and ConnectionRestoredEvent fires instead of
            // ConnectionEstablishedEvent.
            if( !IsReconnecting )
            {
                ConnectionEstablishedEvent?.Invoke( this );
            }
            else
            {
                IsReconnecting = false;
                ReconnectionCount++;
                ConnectionRestoredEvent?.Invoke( this );
            }

            // After every connection the publisher adds "reconnect" = "1" to the TXT record and
            // pushes the record again.
            _servicePublisher.OnClientConnected();
        }

        public void OnStatusUpdated( Connection connection, MigrationStatusUpdate statusUpdate )
        {
            StatusUpdateEvent?.Invoke( this, statusUpdate );
        }

        public void OnInterrupted( Connection connection )
        {
            IsReconnecting = true;
            ConnectionInterruptedEvent?.Invoke( this );

            // The TXT record is republished with a new "last-updated" timestamp, so the advertised
            // record changes while the client reconnects.
            _servicePublisher.ForceClientResolution();
        }

        public void OnMigrationCompleted(Connection connection)
        {
            // Stop also clears IsMigrating, so the flag is false either way once this returns.
            IsMigrating = false;
            Stop();
        }

        public void OnFatalError( Connection connection, string userMessage, string logMessage, Exception exception = null )
        {
            // The server is stopped before the error is published, so the listener is closed and
            // sleep is re-enabled by the time subscribers see the error.
            Stop();
            _messageHub.Publish(this, new FatalErrorMessage(exception, userMessage, logMessage));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DrasaZa;

namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// Accepts the peer's control connections on a port the system chooses, one Connection per
    /// client, and keeps accepting (a reconnection comes in on the same port) until stopped. It can
    /// be started again after a stop, on a new port.
    /// </summary>
    public class Listener
    {
        private readonly IConnectionEventListener _eventListener;
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly object _lock = new object();
        private TcpListener _tcpListener;

        /// <summary>
        /// The certificate a client must present; each new Connection is given the one set here.
        /// </summary>
        public X509Certificate2 TrustedCertificate { get; set; }

        /// <summary>
        /// Where the listener accepts; valid after StartListening.
        /// </summary>
        public IPEndPoint Endpoint { get; private set; }

        public Listener(IConnectionEventListener eventListener)
        {
            _eventListener = eventListener;
        }

        public void StartListening()
        {
            lock (_lock)
            {
                if (_tcpListener != null)
                    return;

                _tcpListener = new TcpListener(IPAddress.Any, 0);
                _tcpListener.Start();
                Endpoint = (IPEndPoint) _tcpListener.LocalEndpoint;

                TcpListener tcpListener = _tcpListener;
                new Thread(() => AcceptClients(tcpListener)) { Name = "Listener", IsBackground = true }.Start();
                Logging.Log("Listening on port {0}", Endpoint.Port);
            }
        }

        public void StopListening()
        {
            List<Connection> connections;
            lock (_lock)
            {
                if (_tcpListener == null)
                    return;

                _tcpListener.Stop();
                _tcpListener = null;
                connections = new List<Connection>(_connections);
                _connections.Clear();
            }

            foreach (Connection connection in connections)
                connection.Shutdown();
            Logging.Log("Stopped listening");
        }

        private void AcceptClients(TcpListener tcpListener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = tcpListener.AcceptTcpClient();
                }
                catch (Exception e)
                {
                    // Stopping the listener ends a pending accept.
                    Logging.Log("Listener: accepting ended: {0}", e.Message);
                    return;
                }

                var connection = new Connection(client, TrustedCertificate, _eventListener);
                lock (_lock)
                {
                    if (_tcpListener != tcpListener)
                    {
                        client.Close();
                        return;
                    }

                    _connections.Add(connection);
                }

                // Start blocks until the client has secured the connection.
                ThreadPool.QueueUserWorkItem(_ => connection.Start());
            }
        }
    }
}

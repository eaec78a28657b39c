/*
 * Publishes a TCP listener on an OS-chosen port through Bonjour, with a TXT record that carries
 * the session certificate's public key. It accepts one client, wraps it in a Connection secured by
 * a fresh SslProvider, and re-raises that connection's events as the Session's own events.
 * StartServer must run first; ClientAccepted then completes the pending accept, and an
 * interruption restarts publishing on the same listener. The _networkServerShouldBeUp flag is
 * shared by every path: StopServer clears it so late callbacks do nothing. Each forwarded event
 * throws if nobody subscribed, so observers should be attached before StartServer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using SystemMigration.Analytics;
using SystemMigration.Services;
using SMBonjour;
using static SystemMigration.Analytics.Metrics;
using static DrasaZa.Logging;

namespace SystemMigration.Core.AutoLoader
{
	public class Session
	{
		public delegate bool ShouldAcceptPeerCertificatesHandler(
			Session session,
			X509Certificate[] localCertificates,
			X509Certificate[] peerCertificates);

		public delegate void IsActiveHandler(Session session);

		public delegate void InterruptedHandler(Session session);

		public delegate void AuthenticationVersionMismatchHandler(Session session);

		public delegate void NewIncomingStreamHandler(Session session, MuxerStream stream);

		public delegate void StreamClosingHandler(Session session, MuxerStream stream);

		private BonjourServer _bonjourServer;
		private Dictionary<string, object> _txtRecord;
		private Connection _activeConnection;
		private SslProvider _securityProvider;
		private TcpListener _tcpListener;
		private int _port;
		private bool _networkServerShouldBeUp;
		private const int NetworkProtocolCurrentVersion = 2;

		public Session(string type)
		{
			Type = type;
			// Next's upper bound is exclusive, so the suffix runs from 10000000 to 99999998 and is
			// always eight digits, as in "AL-12345678".
			Name = $"AL-{new Random().Next(10000000, 99999999)}";
		}

		public string Type { get; }

		public string Name { get; set; }

		public Dictionary<string, object> TxtRecord
		{
			get => _txtRecord;
			// Before StartServer the record is only stored, and StartServer then publishes it
			// instead of generating one. While publishing, the live Bonjour server is updated at
			// once.
			set
			{
				_txtRecord = value;
				_bonjourServer?.UpdateTXTRecord(_txtRecord);
			}
		}

		/// <summary>
		/// Set after the first connection that starts. From then on the network-type metric is
		/// skipped, and the value is passed to Connection.StartWithTimeout.
		/// </summary>
		public bool HasEverBeenConnected { get; private set; }


		public void _JoinOnBigSSLV3BufferReversion()
		{
			_securityProvider?._JoinOnBigSSLV3BufferReversion();
		}

		public event ShouldAcceptPeerCertificatesHandler ShouldAcceptPeerCertificatesEvent;
		public event IsActiveHandler IsActiveEvent;
		public event NewIncomingStreamHandler NewIncomingStreamEvent;
		public event StreamClosingHandler StreamClosingEvent;
		public event InterruptedHandler InterruptedEvent;
		public event AuthenticationVersionMismatchHandler AuthenticationVersionMismatchEvent;

		public bool StartServer()
		{
			LogV("{0}: Starting server...", this);

			// The record is generated only when none exists, so a restart after an interruption
			// republishes the same record.
			if (_txtRecord == null)
			{
				_txtRecord = _GenerateTxtRecord();
			}

			// A restart after an interruption reaches here with the old publisher still running,
			// so it is stopped before a new one is created.
			if (_bonjourServer != null)
			{
				_bonjourServer.StopPublishing();
				_bonjourServer = null;
			}

			_networkServerShouldBeUp = true;

			// The listener survives interruptions (only StopServer clears it), so a restart keeps
			// the same port. Port 0 lets the OS pick a free one.
			if (_tcpListener == null)
			{
				_tcpListener = new TcpListener(IPAddress.Any, 0);
				_tcpListener.Start();
			}

			// Only one accept is pending per StartServer call. ClientAccepted re-arms it only after a
			// connection that failed to start, so further clients otherwise wait until the server is
			// restarted after an interruption.
			_tcpListener.BeginAcceptTcpClient(ClientAccepted, _tcpListener);

			// The chosen port is known only after Start, so the endpoint is read here rather than
			// before.
			IPEndPoint ipEndPoint = (IPEndPoint)_tcpListener.LocalEndpoint;

			ReportNetworkTypeMetric(ipEndPoint);

			_bonjourServer = new BonjourServer(Type, _txtRecord);

			_port = ipEndPoint.Port;

			_bonjourServer.Publish(Name, _port);

			Log("Publishing {0} on port {1}...", Name, _port);
			Log("TXT Record: {0}", _txtRecord);

			return true;
		}

		/// <summary>
		/// Runs on each StartServer until a connection has succeeded. Failures are sent as
		/// exception events instead of being thrown, so publishing still goes ahead.
		/// </summary>
		private void ReportNetworkTypeMetric(IPEndPoint ipEndpoint)
		{
			if (HasEverBeenConnected)
			{
				return;
			}

			try
			{
				SystemInfo systemInfo =
					new SystemInfo(new ManagementClient(), new NetworkInterfaceProvider());
				var networkInterfaceType =
					systemInfo.GetNetworkInterfaceType(ipEndpoint.Address.ToString());

				NetworkConnectionType networkConnectionType = NetworkConnectionType.Unknown;
				// Any interface type not listed, or a lookup that finds none, is reported as
				// Unknown.
				switch (networkInterfaceType)
				{
					case System.Net.NetworkInformation.NetworkInterfaceType.Ethernet:
					case System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit:
					case System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT:
					case System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx:
					case System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet:
						networkConnectionType = NetworkConnectionType.Ethernet;
						break;
					case System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211:
						networkConnectionType = NetworkConnectionType.WiFi;
						break;
				}


				Metrics metrics = new Metrics();
				metrics.SetNetworkType(networkConnectionType);
				Client.SendEvents(Event.ForMetrics(metrics));
			}
			catch (Exception exception)
			{
				Client.SendEvents(Event.ForException(exception));
			}
		}

		public void StopServer()
		{
			// The flag makes repeated calls harmless. It is cleared before the listener stops, so
			// the accept callback that Stop completes returns early in ClientAccepted.
			if (_networkServerShouldBeUp)
			{
				_networkServerShouldBeUp = false;

				if (_bonjourServer != null)
				{
					_bonjourServer.StopPublishing();
					_bonjourServer = null;
				}

				if (_tcpListener != null)
				{
					_tcpListener.Stop();
					_tcpListener = null;
				}

				if (_activeConnection != null)
				{
					_activeConnection.Destroy();
					_activeConnection = null;
				}
			}
		}

		private Dictionary<string, object> _GenerateTxtRecord()
		{
			Dictionary<string, object> record = new Dictionary<string, object>
			{
				{ "version", $"{NetworkProtocolCurrentVersion}" },
				{ "pc", "1" },
				{ "os-version", $"{Environment.OSVersion.Version.Major}" },
				{ "client-version", $"{Assembly.GetExecutingAssembly().GetName().Version}" },
				{ "model", "public.generic-pc" },
				{ "name", Environment.MachineName },
				{ "capabilities", BitConverter.GetBytes(0ul) }
			};

			byte[] certificatePublicKey = SslProvider.SessionCertificate().GetPublicKey();

			// The key bytes are spread over numbered entries that are merged into the record and
			// overwrite any key with the same name.
			var publicKeyDictionary = _TxtRecordPublicKeyValuesWithData(certificatePublicKey);
			foreach (var key in publicKeyDictionary.Keys)
				record[key] = publicKeyDictionary[key];

			return record;
		}

		/// <summary>
		/// Splits data into 128-byte values named public-key-0, public-key-1, and so on. For
		/// example, 270 bytes give chunks of 128, 128 and 14 bytes. An empty array gives an empty
		/// dictionary.
		/// </summary>
		private Dictionary<string, object> _TxtRecordPublicKeyValuesWithData(byte[] data)
		{
			const int valueSize = 128;
			int dataIndex = 0;
			int dataLeft = data.Length;
			int key = 0;
			var dictionary = new Dictionary<string, object>();

			while (dataIndex < data.Length)
			{
				var segmentSize = Math.Min(dataLeft, valueSize);
				var dataSegment = new byte[segmentSize];

				Buffer.BlockCopy(data, dataIndex, dataSegment, 0, segmentSize);

				var keyName = $"public-key-{key}";
				dictionary[keyName] = dataSegment;
				key++;

				dataIndex += segmentSize;
				dataLeft -= segmentSize;
			}

			return dictionary;
		}

		private void ClientAccepted(IAsyncResult result)
		{
			// After StopServer, the callback that the stopped listener completes must not call
			// EndAcceptTcpClient, so it leaves here.
			if (!_networkServerShouldBeUp)
			{
				return;
			}

			try
			{
				TcpListener tcpListener = (TcpListener)result.AsyncState;
				TcpClient tcpClient = tcpListener.EndAcceptTcpClient(result);
				IPEndPoint endPoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
				string description = $"{endPoint.Address}:{endPoint.Port}";

				Log("{0}: TCP client accepted: {1}", this, description);

				// A new provider is made for each accepted client and kept in the field, so
				// _JoinOnBigSSLV3BufferReversion acts on the latest one.
				_securityProvider = (SslProvider)InstantiateSecurityProvider();

				Connection connection = new Connection(tcpClient.GetStream(), this, _securityProvider, true, description);
				connection.AuthenticationVersionMismatchEvent += SessionAuthenticationVersionMismatchEvent;

				// On failure the client is dropped and a new accept is armed. This is the only
				// place a further client is accepted without a restart.
				if (!connection.StartWithTimeout(HasEverBeenConnected))
				{
					Log("{0}: Failed to start Connection!", this);
					connection.Destroy();
					tcpClient.Close();
					tcpListener.BeginAcceptTcpClient(ClientAccepted, tcpListener);
					return;
				}

				// Stream and interruption events are wired only once the connection has started,
				// so a failed attempt never reaches observers.
				_activeConnection = connection;
				_activeConnection.InterruptedEvent += SessionInterruptedEvent;
				_activeConnection.NewIncomingStreamEvent += SessionNewIncomingStreamEvent;
				_activeConnection.StreamClosingEvent += SessionStreamClosingEvent;

				HasEverBeenConnected = true;

				// A missing IsActive observer throws into the catch below, which stops the server
				// and reports an interruption.
				if (IsActiveEvent != null)
					IsActiveEvent(this);
				else
					throw new Exception("Session has no is active observer");
			}
			catch (Exception exception)
			{
				// If StopServer already ran, the exception is swallowed silently and no
				// interruption is raised.
				if (_networkServerShouldBeUp)
				{
					Log("*** Exception in ClientAccepted:\n\n{0}", exception);
					StopServer();

					if (InterruptedEvent != null)
						InterruptedEvent(this);
					else
						throw new Exception("Session has no interruption observers");
				}
			}
		}

		public ISecurityProvider InstantiateSecurityProvider()
		{
			SslProvider sslProvider = new SslProvider();
			sslProvider.ShouldAcceptPeerCertificatesEvent += SessionShouldAcceptPeerCertificatesEvent;
			return sslProvider;
		}

		/// <summary>
		/// Needs an active connection, which exists only after IsActiveEvent. Before that, or after
		/// an interruption, _activeConnection is null.
		/// </summary>
		public MuxerStream NewStreamWithName(string name)
		{
			return _activeConnection.NewStreamWithName(name);
		}

		public void CloseStream(MuxerStream stream)
		{
			_activeConnection.CloseStream(stream);
		}

		private bool SessionShouldAcceptPeerCertificatesEvent(
			SslProvider sslProvider,
			X509Certificate[] localCerts,
			X509Certificate[] peerCerts)
		{
			// As with the other forwarders, this throws when there is no subscriber. The result
			// decides whether the peer's certificates are accepted.
			if (ShouldAcceptPeerCertificatesEvent != null)
				return ShouldAcceptPeerCertificatesEvent(this, localCerts, peerCerts);
			else
				throw new Exception("Session has no cert acceptance observers");
		}

		private void SessionNewIncomingStreamEvent(Connection connection, MuxerStream stream)
		{
			if (NewIncomingStreamEvent != null)
				NewIncomingStreamEvent(this, stream);
			else
				throw new Exception("Session has no new stream observers");
		}

		private void SessionStreamClosingEvent(Connection connection, MuxerStream stream)
		{
			if (StreamClosingEvent != null)
				StreamClosingEvent(this, stream);
			else
				throw new Exception("Session has no stream closing observers");
		}

		private void SessionInterruptedEvent(Connection connection)
		{
			Log("Session: interrupted");

			if (InterruptedEvent != null)
				InterruptedEvent(this);
			else
				throw new Exception("Session has no interruption observers");

			// Observers run first. If one of them calls StopServer, the flag is false and no
			// restart happens; otherwise publishing resumes on the same port.
			if (_networkServerShouldBeUp)
			{
				_activeConnection = null;
				StartServer();
			}
		}

		private void SessionAuthenticationVersionMismatchEvent(Connection connection)
		{
			if (AuthenticationVersionMismatchEvent != null)
				AuthenticationVersionMismatchEvent(this);
			else
				throw new Exception("Session has no authentication version mismatch observers");
		}
	}
}

/*
 * Publishes one DNS-SD service at a time through a BonjourServer and passes the outcome to the
 * listener. Every public method takes the same lock, so starting, updating the TXT record and
 * stopping never overlap.
 */
using System;
using System.Collections.Generic;

namespace SMBonjour
{
	/// <summary>
	/// Publishes one service over DNS-SD and keeps its TXT record current; outcomes go to the listener.
	/// </summary>
	public class BonjourService
	{
		private readonly IBonjourServiceListener _listener;
		private readonly object _lock = new object();
		private BonjourServer _server;

		public BonjourService(IBonjourServiceListener listener)
		{
			_listener = listener;
		}

		public void Start(string serviceType, string serviceName, int port, Dictionary<string, object> txtRecord)
		{
			lock (_lock)
			{
				// Stop takes the lock again, which a C# lock allows on the same thread, so calling
				// Start again first unpublishes and disposes the previous server.
				Stop();
				try
				{
					_server = new BonjourServer(serviceType, txtRecord);
					_server.ServicePublished += service => _listener.ServiceStarted(service.Name);
					_server.ServicePublishFailed += type => _listener.ServiceNotStarted($"{serviceName}.{type} was not registered");
					_server.Publish(serviceName, port);
				}
				catch (Exception e)
				{
					_listener.ServiceNotStarted(e.Message);
				}
			}
		}

		public void UpdateTxtRecord(Dictionary<string, object> txtRecord)
		{
			lock (_lock)
			{
				// Before Start or after Stop there is no server, so the call does nothing and the
				// listener hears nothing.
				if (_server != null && !_server.UpdateTXTRecord(txtRecord))
					_listener.ServiceError("The TXT record was not updated");
			}
		}

		public void Stop()
		{
			lock (_lock)
			{
				_server?.StopPublishing();
				_server?.Dispose();
				_server = null;
			}
		}
	}
}

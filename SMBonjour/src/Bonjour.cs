using System;
using System.Runtime.InteropServices;
using DrasaZa;

namespace SMBonjour
{
	/// <summary>
	/// The Bonjour host service on this machine (Start and Stop), and the base of a DNS-SD publisher
	/// for one service type.
	/// </summary>
	public unsafe class Bonjour : IDisposable
	{
		protected sbyte* _serviceType;

		public Bonjour()
		{
		}

		public Bonjour(string serviceType)
		{
			_serviceType = (sbyte*)Marshal.StringToHGlobalAnsi(serviceType);
		}

		/// <summary>
		/// Starts the mDNS responder that DNS-SD registrations go to; throws if it cannot run.
		/// </summary>
		public void Start()
		{
			MDNSResponder.Start();
			Logging.Log("SMBonjour: mDNS responder started");
		}

		public void Stop()
		{
			MDNSResponder.Stop();
			Logging.Log("SMBonjour: mDNS responder stopped");
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (_serviceType != null)
			{
				Marshal.FreeHGlobal((IntPtr)_serviceType);
				_serviceType = null;
			}
		}
	}
}

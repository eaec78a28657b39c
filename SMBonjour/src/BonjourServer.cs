/*
 * Publishes a service over Bonjour with a TXT record held in a native buffer, and tracks the
 * registrations made for it. The constructor turns a key/value dictionary into DNS TXT wire bytes
 * and copies them into calloc memory, which txtRecord and txtRecordLength expose to native
 * registration code. That code hands each resulting service and record reference back through
 * AddPublishedService. UpdateTXTRecord rebuilds the buffer and pushes it to every tracked
 * registration, StopPublishing removes and deallocates them, and Dispose frees the buffer before
 * the base class cleans up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using DrasaZa;

namespace SMBonjour
{
	public partial class BonjourServer : Bonjour
	{
		public delegate void ServicePublishedHandler(Service service);

		public delegate void ServicePublishFailedHandler(String serviceType);

		public event ServicePublishedHandler ServicePublished
		{
			// Synchronized locks on the instance, so concurrent subscribers cannot lose each
			// other's handlers while the delegate is combined or removed.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_servicePublished = (ServicePublishedHandler)Delegate.Combine(_servicePublished, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_servicePublished = (ServicePublishedHandler)Delegate.Remove(_servicePublished, value);
			}
		}

		public event ServicePublishFailedHandler ServicePublishFailed
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_servicePublishFailed = (ServicePublishFailedHandler)Delegate.Combine(_servicePublishFailed, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_servicePublishFailed = (ServicePublishFailedHandler)Delegate.Remove(_servicePublishFailed, value);
			}
		}

		private ServicePublishedHandler _servicePublished;

		private ServicePublishFailedHandler _servicePublishFailed;

		private List<Service> _publishedServices = null;

		private unsafe sbyte* _serviceName;

		private unsafe byte* _txtRecord;

		private int _txtRecordLength;

		public unsafe BonjourServer(string serviceType, Dictionary<string, object> txtRecordDictionary) : base( serviceType)
		{
			// If anything below throws, the finally block disposes the base, so a half-built
			// object does not leave its base resources behind.
			bool constructed = false;
			try
			{
				byte[] txtRecordBytes = _GenerateTxtRecordBytes(txtRecordDictionary);
				_txtRecordLength = txtRecordBytes.Length;
				void* ptr = NativeMethods.calloc((uint)txtRecordBytes.Length, 1u);
				_txtRecord = (byte*)ptr;
				IntPtr destination = (IntPtr)ptr;
				Marshal.Copy(txtRecordBytes, 0, destination, _txtRecordLength);
				// Keeps this instance reachable until the native buffer is filled, so a finalizer
				// cannot run Dispose in the middle of construction.
				GC.KeepAlive(this);
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		private unsafe void ReleaseTxtRecord()
		{
			byte* ptr = _txtRecord;
			if (ptr != null)
			{
				NativeMethods.free(ptr);
			}
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool UpdateTXTRecord(Dictionary<string, object> txtRecordDictionary)
		{
			// The old buffer is freed before the new one is built, and forgotten, so if building
			// throws, Dispose does not free it again.
			byte* oldTxtRecord = _txtRecord;
			if (oldTxtRecord != null)
			{
				NativeMethods.free(oldTxtRecord);
				_txtRecord = null;
			}
			byte[] txtRecordBytes = _GenerateTxtRecordBytes(txtRecordDictionary);
			_txtRecordLength = txtRecordBytes.Length;
			void* ptr = NativeMethods.calloc((uint)txtRecordBytes.Length, 1u);
			_txtRecord = (byte*)ptr;
			IntPtr destination = (IntPtr)ptr;
			Marshal.Copy(txtRecordBytes, 0, destination, _txtRecordLength);
			if (_publishedServices != null && _publishedServices.Count > 0)
			{
				int lastError = 0;
				int index = 0;
				if (0 < _publishedServices.Count)
				{
					do
					{
						Service service = _publishedServices[index];
						// In the dns_sd API a zero record reference updates the service's primary
						// TXT record; flags and TTL are passed as zero, and every service receives
						// the same buffer.
						int error = NativeMethods.DNSServiceUpdateRecord(*(int*)service.ServiceRef(), 0, 0u, (ushort)_txtRecordLength, _txtRecord, 0u);
						if (error != 0)
						{
							Logging.Log("Error updating {0}th txt record: {1:X4}", new object[] { index, error });
							// Only the last error code is kept, but a single failure is enough to
							// make the method return false, and the remaining services are still
							// updated.
							lastError = error;
						}
						else
						{
							Logging.Log("Updated {0}th txt record", new object[] { index });
						}
						index++;
					}
					while (index < _publishedServices.Count);
				}
				GC.KeepAlive(this);
				return lastError == 0;
			}
			GC.KeepAlive(this);
			return true;
		}

		public unsafe void StopPublishing()
		{
			if (_publishedServices != null && _publishedServices.Count > 0)
			{
				if (_publishedServices.Count > 0)
				{
					int error;
					// Always takes the head of the list and removes it at the end of each pass, so
					// the loop ends once every entry is gone.
					do
					{
						Service service = _publishedServices[0];
						int recordRef = *(int*)service.RecordRef();
						error = NativeMethods.DNSServiceRemoveRecord(*(int*)service.ServiceRef(), recordRef, 0u);
						if (error != 0)
						{
							Logging.Log("SMBonjour: DNSServiceRemoveRecord failed: " + error);
						}
						// The service reference is deallocated even when removing the record
						// failed.
						NativeMethods.DNSServiceRefDeallocate(*(int*)service.ServiceRef());
						_publishedServices.RemoveAt(0);
					}
					while (_publishedServices.Count > 0);
				}
				Logging.Log("SMBonjour: stopped published services");
				GC.KeepAlive(this);
			}
		}

		[SpecialName]
		protected void raise_ServicePublished(Service service)
		{
			// With no subscribers the null-conditional call does nothing.
			_servicePublished?.Invoke(service);
		}

		[SpecialName]
		protected void raise_ServicePublishFailed(string serviceType)
		{
			_servicePublishFailed?.Invoke(serviceType);
		}

		public unsafe void AddPublishedService(_DNSServiceRef_t** sdRef, _DNSRecordRef_t** rdRef, string serviceName, string replyDomain)
		{
			// The list is created on the first registration; until then UpdateTXTRecord and
			// StopPublishing treat the server as having nothing published.
			if (_publishedServices == null)
			{
				_publishedServices = new List<Service>();
			}
			_publishedServices.Add(new Service(sdRef, rdRef, serviceName, new string(base._serviceType), replyDomain));
		}

		public unsafe byte* txtRecord()
		{
			return _txtRecord;
		}

		public int txtRecordLength()
		{
			return _txtRecordLength;
		}

		private byte[] _GenerateTxtRecordBytes(Dictionary<string, object> txtRecordDict)
		{
			// Each entry is one length byte followed by the UTF-8 bytes of "key=" and then the
			// value bytes. For example, key "txtvers" with value "1" gives the byte 9 followed by
			// nine bytes. The single length byte only matches the entry when it fits in 255 bytes.
			MemoryStream memoryStream = new MemoryStream();
			foreach (string key in txtRecordDict.Keys)
			{
				object value = txtRecordDict[key];
				byte[] keyBytes = Encoding.UTF8.GetBytes(key + "=");
				if (value.GetType() == typeof(string))
				{
					byte[] valueBytes = Encoding.UTF8.GetBytes((string)value);
					memoryStream.WriteByte((byte)(valueBytes.Length + keyBytes.Length));
					memoryStream.Write(keyBytes, 0, keyBytes.Length);
					memoryStream.Write(valueBytes, 0, valueBytes.Length);
				}
				else if (value.GetType().IsArray)
				{
					// Any array value is treated as raw bytes and written without encoding.
					byte[] valueBytes = (byte[])value;
					memoryStream.WriteByte((byte)(valueBytes.Length + keyBytes.Length));
					memoryStream.Write(keyBytes, 0, keyBytes.Length);
					memoryStream.Write(valueBytes, 0, valueBytes.Length);
				}
				else
				{
					// Values of other types are skipped, so the key gets no entry in the record.
					Logging.Log("value for '{0}' not supported: {1}", key, value);
				}
			}
			return memoryStream.ToArray();
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					// The return still runs the finally block, and it keeps the finalizer path
					// below from running as well.
					ReleaseTxtRecord();
					return;
				}
				finally
				{
					base.Dispose(true);
				}
			}
			try
			{
				// Finalizer path: the native buffer is freed the same way, and then the base is
				// told it is not being disposed.
				ReleaseTxtRecord();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}

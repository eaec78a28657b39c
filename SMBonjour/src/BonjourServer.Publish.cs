using System.Net;
using DrasaZa;

namespace SMBonjour
{
	public partial class BonjourServer
	{
		/// <summary>
		/// Registers the service under the given name on the port with the current TXT record; raises
		/// ServicePublished, or ServicePublishFailed when DNS-SD refuses it.
		/// </summary>
		public unsafe void Publish(string name, int port)
		{
			var sdRef = (_DNSServiceRef_t**)NativeMethods.calloc(1u, (uint)sizeof(_DNSServiceRef_t*));
			var rdRef = (_DNSRecordRef_t**)NativeMethods.calloc(1u, (uint)sizeof(_DNSRecordRef_t*));
			string serviceType = new string(base._serviceType);

			int error = NativeMethods.DNSServiceRegister(sdRef, 0u, 0u, name, serviceType, null, null,
			                                       (ushort)IPAddress.HostToNetworkOrder((short)port),
			                                       (ushort)txtRecordLength(), txtRecord());
			if (error != 0)
			{
				Logging.Log("SMBonjour: DNSServiceRegister failed: " + error);
				NativeMethods.free(sdRef);
				NativeMethods.free(rdRef);
				raise_ServicePublishFailed(serviceType);
				return;
			}

			AddPublishedService(sdRef, rdRef, name, "local.");
			raise_ServicePublished(_publishedServices[_publishedServices.Count - 1]);
		}
	}
}

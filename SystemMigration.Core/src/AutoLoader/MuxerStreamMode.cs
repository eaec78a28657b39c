/*
 * Declares the stream-mode and security-role enums and named TLS protocol constants. AllVersions
 * combines the TLS 1.0, 1.1 and 1.2 flags into one value.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using static DrasaZa.Logging;

namespace SystemMigration.Core.AutoLoader
{
	public enum MuxerStreamMode { Indirect = 0, Direct };
	public enum SecurityRole { Server, Client };
	public static class SslProtocolsExtensions
	{
		public const SslProtocols Tls12 = SslProtocols.Tls12;
		public const SslProtocols Tls11 = SslProtocols.Tls11;

		public const SslProtocols AllVersions = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
	}
}

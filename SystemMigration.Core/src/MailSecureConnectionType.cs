/*
 * Lists secure connection types for mail, with None as zero.
 */
namespace SystemMigration.Core
{
	public enum MailSecureConnectionType
	{
		None,
		SSL,
		TLS,
		Auto
	}
}

/*
 * Lists mail authentication methods, with None as the zero value.
 */
namespace SystemMigration.Core
{
	public enum MailAuthenticationMethod
	{
		None,
		Password,
		NTLM,
		SPA
	}
}

/*
 * Lists mail account protocols, with Error as the zero value.
 */
namespace SystemMigration.Core
{
	public enum MailAccountType
	{
		Error,
		POP3,
		IMAP,
		Exchange
	}
}

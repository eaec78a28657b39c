/*
 * Lists mail account sources, with Error as the zero value.
 */
namespace SystemMigration.Core
{
	public enum MailAccountSource
	{
		Error,
		OutlookExpress5,
		WindowsMail,
		WindowsLiveMail,
		Outlook,
		Orphanage
	}
}

/*
 * Lists SicilySetting choices, with None as the zero value.
 */
namespace SystemMigration.Core
{
	public enum SicilySetting
	{
		None,
		Sicily,
		UseIMAPOrPopSettings,
		UseSMTPSetting
	}
}

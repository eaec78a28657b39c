/*
 * Declares a supplier of a passcode string plus a notification for when that passcode is rejected.
 */
namespace SystemMigration.Core.AutoLoader.Security;

public interface IModernPasscodeProvider
{
    string GetModernPasscode();
    void OnModernPasscodeRejected();
}

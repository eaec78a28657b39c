/*
 * Declares one check that maps a passcode string to a boolean result.
 */
namespace SystemMigration.Core.AutoLoader.Security;

public interface ILegacyPasscodeVerifier
{
    bool VerifyLegacyPasscode(string passcode);
}

namespace SystemMigration.Core;

/// <summary>
/// The code the user typed, as shown on the Mac; its digits are the SRP password of the pairing.
/// </summary>
public class PairingCode
{
    public PairingCode(string digits)
    {
        Digits = digits;
    }

    public string Digits { get; }
}

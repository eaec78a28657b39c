using System.Linq;
using System.Xml.Linq;

namespace SystemMigration.Core;

/// <summary>
/// A saved Wi-Fi network, read from and written as a WLAN profile XML document.
/// </summary>
public class WiFiProfile
{
    private static readonly XNamespace Ns = "http://www.microsoft.com/networking/WLAN/profile/v1";

    public string Ssid { get; init; }

    /// <summary>
    /// The WLAN authentication, such as "open", "WPA2PSK" or "WPA3SAE".
    /// </summary>
    public string Authentication { get; init; }

    /// <summary>
    /// The cipher, such as "none" or "AES".
    /// </summary>
    public string Encryption { get; init; }

    /// <summary>
    /// The pass phrase; null when the profile holds none or holds it protected.
    /// </summary>
    public string Password { get; init; }

    public bool AutoConnect { get; init; }

    public static WiFiProfile FromXml(string profileXml)
    {
        var profile = XElement.Parse(profileXml);
        var security = profile.Descendants(Ns + "security").FirstOrDefault();
        var sharedKey = security?.Element(Ns + "sharedKey");

        return new WiFiProfile
        {
            Ssid = (string)profile.Descendants(Ns + "SSID").FirstOrDefault()?.Element(Ns + "name") ?? (string)profile.Element(Ns + "name"),
            Authentication = (string)security?.Element(Ns + "authEncryption")?.Element(Ns + "authentication"),
            Encryption = (string)security?.Element(Ns + "authEncryption")?.Element(Ns + "encryption"),
            Password = (string)sharedKey?.Element(Ns + "protected") == "false" ? (string)sharedKey.Element(Ns + "keyMaterial") : null,
            AutoConnect = (string)profile.Element(Ns + "connectionMode") == "auto",
        };
    }

    /// <summary>
    /// A profile for a WPA2-personal network, joined manually, named after its SSID.
    /// </summary>
    public static string ToXml(string ssid, string password)
    {
        var profile = new XElement(Ns + "WLANProfile",
            new XElement(Ns + "name", ssid),
            new XElement(Ns + "SSIDConfig", new XElement(Ns + "SSID", new XElement(Ns + "name", ssid))),
            new XElement(Ns + "connectionType", "ESS"),
            new XElement(Ns + "connectionMode", "manual"),
            new XElement(Ns + "MSM", new XElement(Ns + "security",
                new XElement(Ns + "authEncryption",
                    new XElement(Ns + "authentication", "WPA2PSK"),
                    new XElement(Ns + "encryption", "AES"),
                    new XElement(Ns + "useOneX", "false")),
                new XElement(Ns + "sharedKey",
                    new XElement(Ns + "keyType", "passPhrase"),
                    new XElement(Ns + "protected", "false"),
                    new XElement(Ns + "keyMaterial", password)))));

        return profile.ToString();
    }
}

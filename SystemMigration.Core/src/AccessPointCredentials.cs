/*
 * Holds the SSID and password that ConnectAsync turns into a WLAN profile.
 */
namespace SystemMigration.Core
{
    public class AccessPointCredentials
    {
        public string Ssid { get; set; }
        public string Password { get; set; }
    }
}

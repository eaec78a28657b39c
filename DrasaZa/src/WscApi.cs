/*
 * Declares the Windows Security Center health query and the enums it uses. Callers pick provider
 * categories with the WSC_SECURITY_PROVIDER bit flags, pass them as a UInt32 to
 * WscGetSecurityProviderHealth, and read the combined health from its out parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace DrasaZa
{

    public class WscApi
    {
        /// <summary>
        /// Flags combine by OR: WSC_SECURITY_PROVIDER_ALL is 0x01|0x02|0x04|0x08|0x10|0x20|0x40 =
        /// 0x7F, and NONE (0) selects nothing.
        /// </summary>
        public enum WSC_SECURITY_PROVIDER
        {
            WSC_SECURITY_PROVIDER_NONE = 0x00000000,

            //
            // Firewall/Network protection
            //
            WSC_SECURITY_PROVIDER_FIREWALL = 0x00000001,

            //
            // Autoupdate setting
            //
            WSC_SECURITY_PROVIDER_AUTOUPDATE_SETTINGS = 0x00000002,

            //
            // ALL Antivirus applications installed on the system
            //
            WSC_SECURITY_PROVIDER_ANTIVIRUS = 0x00000004,

            //
            // ALL Antispyware applications installed on the system
            //
            WSC_SECURITY_PROVIDER_ANTISPYWARE = 0x00000008,

            //
            // Internet settings
            //
            WSC_SECURITY_PROVIDER_INTERNET_SETTINGS = 0x00000010,

            //
            // UAC - User Account Control
            //
            WSC_SECURITY_PROVIDER_USER_ACCOUNT_CONTROL = 0x00000020,

            //
            // Service
            //
            WSC_SECURITY_PROVIDER_SERVICE = 0x00000040,

            //
            // All
            //
            WSC_SECURITY_PROVIDER_ALL = WSC_SECURITY_PROVIDER_FIREWALL |
                        WSC_SECURITY_PROVIDER_AUTOUPDATE_SETTINGS |
                        WSC_SECURITY_PROVIDER_ANTIVIRUS |
                        WSC_SECURITY_PROVIDER_ANTISPYWARE |
                        WSC_SECURITY_PROVIDER_INTERNET_SETTINGS
                        | WSC_SECURITY_PROVIDER_USER_ACCOUNT_CONTROL
                        | WSC_SECURITY_PROVIDER_SERVICE
        }

        /// <summary>
        /// The members take implicit values 0 to 3 in order, GOOD = 0 through SNOOZE = 3, and are
        /// read directly from the native out value.
        /// </summary>
        public enum WSC_SECURITY_PROVIDER_HEALTH
        {
            WSC_SECURITY_PROVIDER_HEALTH_GOOD,
            WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED,
            WSC_SECURITY_PROVIDER_HEALTH_POOR,
            WSC_SECURITY_PROVIDER_HEALTH_SNOOZE
        }

        /// <summary>
        /// The int result is an HRESULT; health is meaningful only when it equals HResult.S_OK.
        /// </summary>
        [DllImport("Wscapi.dll")]
        public static extern int WscGetSecurityProviderHealth(UInt32 providers, out WSC_SECURITY_PROVIDER_HEALTH health);

    }
}

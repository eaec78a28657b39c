/*
 * Keeps a per-user analytics identifier in a registry key under the current user. The first call
 * stores a value produced by the caller's initializer, and later calls read it back. Each read or
 * write opens the key, creating it if needed, and disposes it afterwards. Registry errors are
 * logged and swallowed, so a failed read yields the default and a failed write is lost.
 */
using Microsoft.Win32;
using System;

namespace DrasaZa
{
    public static class Persistence
    {
        private static class Keys
        {
            /// <summary>
            /// nameof makes the registry value name the same text as the constant's name.
            /// </summary>
            public const string AnalyticsStaticId = nameof(AnalyticsStaticId);
        }

        public static string GetOrInitAnalyticsStaticId(Func<string> initializer)
        {
            var analyticsStaticId = GetValue(Keys.AnalyticsStaticId) as string;
            // A missing, empty or non-string stored value triggers the initializer. If storing it
            // fails, the next call generates a new identifier.
            if (string.IsNullOrEmpty(analyticsStaticId))
            {
                analyticsStaticId = initializer();
                SetValue(Keys.AnalyticsStaticId, analyticsStaticId);
            }

            return analyticsStaticId;
        }

        private static RegistryKey GetRegistryKey()
        {
            const string baseKeyPath = @"Software\MelvaTro.\Migration Assistant";
            // CreateSubKey opens the key if it exists or creates it, with write access in both
            // cases.
            return Registry.CurrentUser.CreateSubKey(baseKeyPath);
        }

        private static object GetValue(string key, object defaultValue = null)
        {
            try
            {
                using (RegistryKey migrationAssistantKey = GetRegistryKey())
                {
                    return migrationAssistantKey?.GetValue(key, defaultValue);
                }
            }
            catch (Exception ex)
            {
                Logging.Log($"{nameof(Persistence)}: Failed to get value for key '{key}': {ex}");
                return defaultValue;
            }
        }

        private static void SetValue(string key, object value)
        {
            try
            {
                using (RegistryKey migrationAssistantKey = GetRegistryKey())
                {
                    migrationAssistantKey?.SetValue(key, value);
                }
            }
            catch (Exception ex)
            {
                Logging.Log($"{nameof(Persistence)}: Failed to set value for key '{key}': {ex}");
            }
        }
    }
}

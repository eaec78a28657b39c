/*
 * Gathers the local folders of cloud sync clients and the names of the providers detected.
 * GetSyncPaths merges three sources in a fixed order. The first is the sync roots registered with
 * the Windows storage provider API, read on non-Windows systems or on Windows 10 build 16299 and
 * later. Next come Google Drive mount points parsed from a JSON registry value, then Box's sync
 * directory from the registry. Google Drive and Box failures are logged and swallowed.
 * GetDetectedProviderNames checks the same sources for presence only.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SystemMigration.Core
{
    internal static class CloudStorage
    {
        public static List<string> GetSyncPaths()
        {
            var syncPaths = new List<string>();
            AddIntegratedProviderPaths(ref syncPaths);
            AddGoogleDrivePaths(ref syncPaths);
            AddBoxDrivePath(ref syncPaths);

            return syncPaths;
        }

        public static string? GetDetectedProviderNames()
        {
            var detected = new List<string>();

            // The sync-root API is called only on a non-Windows system or on Windows 10 build
            // 16299 and later.
            if (!OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299))
            {
                try
                {
                    var integrated = Windows.Storage.Provider.StorageProviderSyncRootManager.GetCurrentSyncRoots();
                    // Keeps the part of each sync-root Id before the first '!', once per provider;
                    // for example "Provider!User!Account" yields "Provider".
                    detected.AddRange(integrated.Select(m => m.Id.Split('!')[0]).Distinct());
                }
                catch (Exception ex)
                {
                    DrasaZa.Logging.Log("Failed to get integrated provider names: " + ex);
                }
            }

            try
            {
                var googleDrivePreferences = Registry.GetValue(
                    "HKEY_CURRENT_USER\\SOFTWARE\\Google\\DriveFS",
                    "PerAccountPreferences",
                    null);

                // Only the value's presence matters here; its content is not parsed.
                if (googleDrivePreferences != null)
                    detected.Add("GoogleDrive");
            }
            catch (Exception ex)
            {
                DrasaZa.Logging.Log("Failed to detect Google Drive from registry: " + ex);
            }

            try
            {
                var boxSyncDirectory = Registry.GetValue(
                    @"HKEY_CURRENT_USER\SOFTWARE\Box\Box\preferences",
                    "sync_directory_path",
                    null);

                if (boxSyncDirectory != null)
                    detected.Add("Box");
            }
            catch (Exception ex)
            {
                DrasaZa.Logging.Log("Failed to detect Box from registry: " + ex);
            }

            // Distinct drops a name reported by more than one source.
            var result = detected.Distinct().ToList();

            // Returns null rather than an empty string when nothing is detected.
            return result.Count > 0 ? string.Join(",", result) : null;
        }

        /// <summary>
        /// Has no try/catch, so a failure reading sync roots propagates out of GetSyncPaths.
        /// </summary>
        private static void AddIntegratedProviderPaths(ref List<string> syncPaths)
        {
            if (!OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299))
            {
                var storageFolders = Windows.Storage.Provider.StorageProviderSyncRootManager.GetCurrentSyncRoots().Select(m => m.Path.Path);
                syncPaths.AddRange(storageFolders);
            }
        }

        private static void AddGoogleDrivePaths(ref List<string> syncPaths)
        {
            try
            {
                var preferences = Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Google\\DriveFS", "PerAccountPreferences", null) as string;
                if (preferences is null)
                {
                    // Thrown only so the catch below logs the missing value.
                    throw new Exception("Value not found in Registry");
                }

                // Expects an object whose per_account_preferences array holds elements with a
                // value object. A missing property throws and ends the loop, but paths already
                // added stay in the list.
                foreach (var accountPreferences in JsonSerializer.Deserialize<JsonElement>(Encoding.UTF8.GetBytes(preferences)).GetProperty("per_account_preferences").EnumerateArray())
                {
                    string? mountPoint;

                    if (accountPreferences.GetProperty("value").TryGetProperty("mount_point_path", out var mountPointPath))
                    {
                        mountPoint = mountPointPath.GetString();
                        // A bare drive letter such as "G" becomes "G:\".
                        if (mountPoint != null && Regex.IsMatch(mountPoint, "^[A-Z]{1}$"))
                        {
                            mountPoint += ":\\";
                        }
                    }
                    else
                    {
                        //In some cases, the registry value was not set, but google drive was still created at G:\
                        mountPoint = "G:\\";
                    }
                    
                    // mountPoint can be null when mount_point_path holds a JSON null.
                    syncPaths.Add(mountPoint);
                }
            }
            catch (Exception ex)
            {
                DrasaZa.Logging.Log("Unable to get sync path(s) for Google Drive: " + ex);
            }
        }

        private static void AddBoxDrivePath(ref List<string> syncPaths)
        {
            try
            {
                var syncDirectory = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Box\Box\preferences", "sync_directory_path", null) as string;
                if (!string.IsNullOrEmpty(syncDirectory))
                {
                    // Lowercased, unlike the paths from the other sources.
                    syncPaths.Add(syncDirectory.ToLower());
                }
            }
            catch (Exception ex)
            {
                DrasaZa.Logging.Log("Unable to get sync path for Box Drive: " + ex);
            }
        }
    }
}

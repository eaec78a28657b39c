/*
 * Calls a few user32 and shell32 functions from managed code: window positioning and foreground
 * control with SWP_ and HWND_ constants passed straight through, reading a window's class name,
 * and resolving known folders. GetKnownFolderPath picks its route by platform. On Windows it looks
 * up the folder's GUID and asks SHGetKnownFolderPath. Elsewhere it maps the folder to a default
 * directory name under the user's profile and returns it only if that directory exists. Both
 * routes log and return null on failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DrasaZa
{
    /// <summary>
    /// PInvoke calls for native Windows methods
    /// </summary>
    public static class Win32Api
    {
        public const string DialogClassName = "#32770";

        /// <summary>
        /// The flags are OR'd into wFlags. For example, SWP_NOMOVE | SWP_NOSIZE = 0x0003 keeps
        /// position and size and changes only the z-order. DRAWFRAME and FRAMECHANGED share 0x0020,
        /// and NOOWNERZORDER and NOREPOSITION share 0x0200.
        /// </summary>
        public const int SWP_ASYNCWINDOWPOS = 0x4000;
        public const int SWP_DEFERERASE = 0x2000;
        public const int SWP_DRAWFRAME = 0x0020;
        public const int SWP_FRAMECHANGED = 0x0020;
        public const int SWP_HIDEWINDOW = 0x0080;
        public const int SWP_NOACTIVATE = 0x0010;
        public const int SWP_NOCOPYBITS = 0x0100;
        public const int SWP_NOMOVE = 0x0002;
        public const int SWP_NOOWNERZORDER = 0x0200;
        public const int SWP_NOREDRAW = 0x0008;
        public const int SWP_NOREPOSITION = 0x0200;
        public const int SWP_NOSENDCHANGING = 0x0400;
        public const int SWP_NOSIZE = 0x0001;
        public const int SWP_NOZORDER = 0x0004;
        public const int SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// These go into hWndInsertAfter, which SetWindowPos declares here as Int32, so the
        /// negative values pass through as plain integers.
        /// </summary>
        public const int HWND_TOP = 0;
        public const int HWND_BOTTOM = 1;
        public const int HWND_TOPMOST = -1;
        public const int HWND_NOTOPMOST = -2;

        /// <summary>
        /// Passed as the process id to AllowSetForegroundWindow, this lets every process set the
        /// foreground window.
        /// </summary>
        public const int ASFW_ANY = -1;

        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowPos(IntPtr hWnd, Int32 hWndInsertAfter, Int32 x, Int32 y, Int32 cx, Int32 cy, int wFlags);
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(Int32 dwProcessId);
        /// <summary>
        /// The private extern shares its name with the public wrapper below. SetLastError makes the
        /// failure code available through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Allocates a buffer with capacity maxLength, negative values clamped to 0, and passes
        /// maxLength as its size. The native return value is not examined, so a failed lookup shows
        /// up as an empty string.
        /// </summary>
        public static string GetClassName(IntPtr hWnd, int maxLength)
        {
            var result = new StringBuilder(Math.Max(maxLength, 0));
            GetClassName(hWnd, result, maxLength);
            return result.ToString();
        }

        /// <summary>
        /// With PreserveSig false, a failing HRESULT is raised as an exception, and the returned
        /// path arrives as a managed string.
        /// </summary>
        [DllImport("shell32", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken = default);

        /// <summary>
        /// Known folders for SHGetKnownFolderPath
        /// https://docs.microsoft.com/en-us/windows/win32/shell/knownfolderid
        /// </summary>
        public enum KnownFolder
        {
            /// <summary>
            /// Every member needs an entry in _knownFolderGuids, because the Windows route indexes
            /// it directly. A missing key would raise KeyNotFoundException, which is then caught
            /// and logged.
            /// </summary>
            Contacts,
            Downloads,
            Favorites,
            Links,
            OneDrive,
            ProgramData,
            ProgramFiles,
            ProgramFilesX86,
            Public,
            SavedGames,
            SavedSearches,
            Users,
            Windows,
        }

        /// <summary>
        /// Known folder GUIDs
        /// https://docs.microsoft.com/en-us/windows/win32/shell/knownfolderid
        /// </summary>
        static readonly Dictionary<KnownFolder, Guid> _knownFolderGuids = new()
        {
            [KnownFolder.Contacts] = new Guid("56784854-C6CB-462B-8169-88E350ACB882"),
            [KnownFolder.Downloads] = new Guid("374DE290-123F-4565-9164-39C4925E467B"),
            [KnownFolder.Favorites] = new Guid("1777F761-68AD-4D8A-87BD-30B759FA33DD"),
            [KnownFolder.Links] = new Guid("BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968"),
            [KnownFolder.OneDrive] = new Guid("A52BBA46-E9E1-435f-B3D9-28DAA648C0F6"),
            [KnownFolder.ProgramData] = new Guid("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97"),
            [KnownFolder.ProgramFiles] = new Guid("905e63b6-c1bf-494e-b29c-65b732d3d21a"),
            [KnownFolder.ProgramFilesX86] = new Guid("7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E"),
            [KnownFolder.Public] = new Guid("DFDF76A2-C82A-4D63-906A-5644AC457385"),
            [KnownFolder.SavedGames] = new Guid("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4"),
            [KnownFolder.SavedSearches] = new Guid("7D1D3A04-DEBB-4115-95CF-2F29DA2920DA"),
            [KnownFolder.Users] = new Guid("0762D272-C50A-4BB0-A382-697DCD729B80"),
            [KnownFolder.Windows] = new Guid("F38BF404-1D43-42F2-9305-67DE0B28FC23")
        };

        /// <summary>
        /// Off Windows, the per-user known folders under Windows' default names in the user's profile
        /// folder; this machine has none of the others.
        /// </summary>
        static readonly Dictionary<KnownFolder, string> _defaultUserFolderNames = new()
        {
            [KnownFolder.Contacts] = "Contacts",
            [KnownFolder.Downloads] = "Downloads",
            [KnownFolder.Favorites] = "Favorites",
            [KnownFolder.Links] = "Links",
            [KnownFolder.OneDrive] = "OneDrive",
            [KnownFolder.SavedGames] = "Saved Games",
            [KnownFolder.SavedSearches] = "Searches",
        };

        /// <summary>
        /// Returns null when the folder cannot be resolved. Flags 0 and no token ask for the
        /// current user's path with default behavior, which verifies that the folder exists.
        /// </summary>
        public static string GetKnownFolderPath(KnownFolder folder)
        {
            try
            {
                // Off Windows, folders absent from _defaultUserFolderNames give a null path.
                // Directory.Exists(null) is false, so they yield null. Downloads, for instance,
                // becomes the profile folder joined with "Downloads" when that directory exists.
                if (!OperatingSystem.IsWindows())
                {
                    var path = _defaultUserFolderNames.TryGetValue(folder, out var name)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name) : null;
                    return Directory.Exists(path) ? path : null;
                }
                // A folder that is missing or undefined on this system makes the call fail; the
                // resulting exception is logged and turned into null below.
                return SHGetKnownFolderPath(_knownFolderGuids[folder], 0);
            }
            catch (Exception exc)
            {
                Logging.Log($"Failed to get path for known folder {folder}: {exc.Message}");
                return null;
            }
        }
    }
}

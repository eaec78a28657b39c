/*
 * Static helpers shared across the program. They cover conversions between DateTime and seconds
 * from the Unix and 2001-01-01 epochs, Windows version detection and naming, and hex and
 * version-string parsing. They also include size formatting, a registry check for the WebView2
 * runtime, and byte-order helpers. The members are independent of each other, except that
 * OSVersionString builds on OSVersion and version comparison builds on GetVersionComponents.
 */
using System;
using System.Text;
using System.Linq;

using Microsoft.Win32;

namespace DrasaZa
{
	public static class Others
	{
		/// <summary>
		/// Fractional seconds are truncated toward zero by the cast to long.
		/// </summary>
		public static long UnixEpochDateForDateTime(DateTime dateTime)
		{
			return (long)dateTime.Subtract(unixEpoch).TotalSeconds;
		}
		
		public static DateTime unixEpoch = DateTime.SpecifyKind(new DateTime(1970, 1, 1, 0, 0, 0), DateTimeKind.Utc);
		public static DateTime DateTimeForUnixEpochDate(double secondsSinceEpoch)
		{
			return unixEpoch.AddSeconds(secondsSinceEpoch);
		}

		/// <summary>
		/// BPlist dates are seconds relative to this UTC instant.
		/// </summary>
		public static DateTime jan0101Epoch = DateTime.SpecifyKind(new DateTime(2001, 1, 1, 0, 0, 0), DateTimeKind.Utc);
		
		public static long Jan0101EpochDateForDateTime(DateTime dateTime)
		{
			return (long)dateTime.Subtract(jan0101Epoch).TotalSeconds;
		}
		
		/// <summary>
		/// Example: 86400.0 gives 2001-01-02 00:00:00 UTC.
		/// </summary>
		public static DateTime DateTimeForJan0101Epoch(double secondsSinceEpoch)
		{
			return jan0101Epoch.AddSeconds(secondsSinceEpoch);
		}
		
		public enum OsVersions
		{
			Unknown = -1,
			WindowsXP = 0,
			WindowsVista,
			Windows7,
			Windows8,
			Windows8_1,
			Windows10,
			Windows11
		}

		/// <summary>
		/// Maps the major and minor numbers to a named release. Any 6.x with a minor version of 3
		/// or higher is reported as Windows8_1, and major 10 is split by build number at 21966. Any
		/// other major version gives Unknown.
		/// </summary>
		public static OsVersions OSVersion()
		{
			Version osVersion = System.Environment.OSVersion.Version;
			if (osVersion.Major == 5)
			{
				return OsVersions.WindowsXP;
			}
			else if (osVersion.Major == 6)
			{
				if (osVersion.Minor == 0)
				{
					return OsVersions.WindowsVista;
				}
				else if (osVersion.Minor == 1)
				{
					return OsVersions.Windows7;
				}
				else if (osVersion.Minor == 2)
				{
					return OsVersions.Windows8;
				}
				return OsVersions.Windows8_1;
			}
			else if (osVersion.Major == 10)
			{
				if (osVersion.Build < 21966)
				{
					return OsVersions.Windows10;
				}
				else
				{
					return OsVersions.Windows11;
				}
			}

			return OsVersions.Unknown;
		}

		public static string OSVersionString()
		{
			string versionName;
			switch(OSVersion())
			{
				// https://www.techbout.com/complete-list-of-windows-version-numbers-30695/
				case OsVersions.WindowsXP:
					versionName = "XP";
					break;
				
				case OsVersions.WindowsVista:
					versionName = "Vista";
					break;

				case OsVersions.Windows7:
					versionName = "7";
					break;

				case OsVersions.Windows8:
					versionName = "8";
					break;

				case OsVersions.Windows8_1:
					versionName = "8.1";
					break;

				case OsVersions.Windows10:
					versionName = "10";
					break;
			
				case OsVersions.Windows11:
					versionName = "11";
					break;

				default:
					versionName = "Unknown";
					break;
			}
				
			// Returns the full runtime version followed by the release name in parentheses, for
			// example "6.1.x.y (7)".
			return $"{Environment.OSVersion.Version} ({versionName})";
		}

		// Similar to Array.IndexOf<T>(), but stops after the 1st find.
		// Also supports null values.
		// Based on https://stackoverflow.com/a/5370651
		public static bool ArrayContains(Object[] array, Object target)
		{
			// Object.Equals treats two nulls as equal and does not call a method on a null
			// element.
			foreach(Object value in array)
			{
				if (Object.Equals(value, target))
					return true;
			}

			return false;
		}
		
		/// <summary>
		/// Writes two uppercase hex digits per byte, high nibble first: {0x0A, 0xFF} becomes
		/// "0AFF".
		/// </summary>
		public static String ToHexString(this byte[] value)
		{
			const String HexChars = "0123456789ABCDEF";

			StringBuilder sb = new StringBuilder(value.Length * 2);

			foreach (byte b in value)
			{
				sb.Append(HexChars[b >> 4]);
				sb.Append(HexChars[b & 0xF]);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Accumulates base-16 digits left to right; an empty string returns 0 and a non-hex
		/// character throws ArgumentException. Example: "1A" → 1*16 + 10 = 26.
		/// </summary>
		public static Int64 HexStringToInt64(String hexStr)
		{
			if (hexStr.Length > 16)
			{
				throw new OverflowException("The hex string " + hexStr +", is too long to fit in Int64");
			}

			Int64 retVal = 0;
			foreach (char c in hexStr.ToCharArray())
			{
				char digit = c;
				if ('0' <= digit && digit <= '9')
				{
					// digit is reused to hold the numeric value of the character, for example '7'
					// becomes 7.
					digit -= '0';
				}
				else if ('a' <= digit && digit <= 'f')
				{
					digit = (char)(10 + (digit - 'a'));
				}
				else if ('A' <= digit && digit <= 'F')
				{
					digit = (char)(10 + (digit - 'A'));
				}
				else
				{
					throw new ArgumentException("Invalid Value in Hex field");
				}

				retVal *= 16;
				retVal += digit;
			}

			return retVal;
		}

		/// <summary>
		/// Same algorithm as HexStringToInt64, but capped at 8 digits.
		/// </summary>
		public static Int32 HexStringToInt32(String hexStr)
		{
			if (hexStr.Length > 8)
			{
				throw new OverflowException("The hex string " + hexStr + ", is too long to fit in Int32");
			}

			Int32 retVal = 0;
			foreach (char c in hexStr.ToCharArray())
			{
				char digit = c;
				if ('0' <= digit && digit <= '9')
				{
					digit -= '0';
				}
				else if ('a' <= digit && digit <= 'f')
				{
					digit = (char)(10 + (digit - 'a'));
				}
				else if ('A' <= digit && digit <= 'F')
				{
					digit = (char)(10 + (digit - 'A'));
				}
				else
				{
					throw new ArgumentException("Invalid Value in Hex field");
				}

				retVal *= 16;
				retVal += digit;
			}

			return retVal;
		}
		
		/// <summary>
		/// Compares components numerically, so "1.10" is greater than "1.9". Only the shared number
		/// of components is compared, so "1.2" and "1.2.5" compare as 0. A null on either side
		/// throws.
		/// </summary>
		public static int CompareVersionStrings(string left, string right)
		{
			// This has the undesirable behavior of returning "0" if incomparable versions are passed in.
			var componentsLeft = GetVersionComponents(left);
			var componentsRight = GetVersionComponents(right);
			var minComponentLength = Math.Min(componentsLeft.Length, componentsRight.Length);
			if (minComponentLength == 0)
			{
				throw new Exception($"Unable to compare version '{left}' to '{right}'");
			}

			for (int i = 0; i < minComponentLength; i++)
			{
				if (componentsLeft[i] < componentsRight[i])
				{
					return -1;
				}
				else if (componentsLeft[i] > componentsRight[i])
				{
					return 1;
				}
			}

			return 0;
		}

		// Hack: this API is used to compare versions of various apps, so we can use it to parse Windows OS versions too.
		// On Win8, x.y.z.a
		// On Win10, x.y.z.aaaa
		private static int[] GetVersionComponents(string version)
		{
			if (version == null)
			{
				return new int[0];
			}

			// int.Parse throws FormatException on an empty or non-numeric component such as "1..2"
			// or "1.2b".
			return version.Split('.').Select(int.Parse).ToArray();
		}

		static readonly string[] sizeUnits = new[] { "B", "KB", "MB", "GB" };
		/// <summary>
		/// Divides by 1024 until the value is below 1024 or the unit reaches GB, then formats one
		/// decimal place in the current culture. Example: 1536 gives "1.5 KB", and larger sizes
		/// stay in GB.
		/// </summary>
		public static string FormatSize(ulong size)
		{
			var unitIdx = 0;
			var unitsCount = sizeUnits.Length;
			var decimalSize = (decimal)size;
			for (; decimalSize >= 1024 && unitIdx < unitsCount - 1; decimalSize /= 1024, unitIdx++)
			{
			}

			return $"{decimalSize:F1} {sizeUnits[unitIdx]}";
		}

		// The version key that contains the actual WebView2 version
		private const string VersionRegKeyName = "pv";

		public static bool IsWebView2RuntimeInstalled()
		{
			try
			{
				// The Evergreen (recommended) version of WebView2 - https://docs.microsoft.com/microsoft-edge/webview2/concepts/distribution#fixed-version
				const string EvergreenClientsKeyPath = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
				// Same thing but in 32-bit format
				const string EvergreenClientsKeyPath32 = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

				using var clientsKey = Environment.Is64BitOperatingSystem ? Registry.LocalMachine.OpenSubKey(EvergreenClientsKeyPath) : Registry.LocalMachine.OpenSubKey(EvergreenClientsKeyPath32);
				using var userClientsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");

				return IsWebView2RuntimeInstalledAtKey(clientsKey) || IsWebView2RuntimeInstalledAtKey(userClientsKey);
			}
			catch (Exception ex)
			{
				Logging.Log($"Unable to determine whether WebView2 runtime is installed: {ex}");

				return false;
			}
		}

		private static bool IsWebView2RuntimeInstalledAtKey(RegistryKey key)
		{
			return key != null && (string)key.GetValue(VersionRegKeyName, "0.0.0.0") != "0.0.0.0";
		}

		// Copy the given array, and swap the order of all elements
		public static byte[] SwapOrder(this byte[] value)
		{
			// Reversal happens only on little-endian machines. On big-endian ones the same array
			// instance is returned, so machine-order bytes come out big-endian either way.
			if (BitConverter.IsLittleEndian)
			{
				return value.Reverse().ToArray();
			}
			return value;
		}
	}
}

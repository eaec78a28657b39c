/*
 * Appends timestamped, level-filtered messages as UTF-8 to one log file in the temp folder,
 * opening it lazily and reusing the stream. The level is read once from a current-user registry
 * value and cached. A message is written only if its level is at or below that cached level. When
 * the file is opened, an existing log over 10,000,000 bytes is deleted and recreated rather than
 * appended to.
 */
using System;
using System.IO;
using System.Text;
using System.Security.AccessControl;

using Microsoft.Win32;

// All Log statements are funneled through this file in the fullness of time.

namespace DrasaZa
{
	public class Logging
	{
		public enum LogLevel
		{
			NotSet			= -1,
			Default 		= 0,	// minimal logging
			Verbose			= 1,	// more logging
			Everything		= 2		// all logging
		};

		static readonly bool sJustOutput = false;
		static FileStream sLogStream = null;
		static readonly string sLogPath = Path.Combine(Path.GetTempPath(), "SystemMigration.log");
		/// <summary>
		/// NotSet marks the level as not yet read, so CurrentLogLevel queries the registry only
		/// once.
		/// </summary>
		private static LogLevel sLogLevel = LogLevel.NotSet;
		
		static FileStream LogStream()
		{
			if(sLogStream == null)
			{
				if(File.Exists(sLogPath) && !_PurgeLargeLog())
				{
					sLogStream = File.Open(sLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				}
				else
				{
					sLogStream = File.Open(sLogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
				}
			}		
			
			return sLogStream;
		}
		
		/// <summary>
		/// Returns true only when the file was large enough and was deleted. Any error yields
		/// false, so LogStream then appends to the existing file.
		/// </summary>
		static bool _PurgeLargeLog()
		{
			bool success = false;
			try
			{
				long length = new FileInfo(sLogPath).Length;
		
				success = length > 10000000;
				if(success)
				{
					File.Delete(sLogPath);
				}
			}
			catch
			{
			}
			
			return success;
		}

		/// <summary>
		/// Closes and forgets the stream so the caller can use the file at the returned path. The
		/// next Log call reopens it, purging it first if it has grown too large.
		/// </summary>
		public static string _BorrowLogAndPath()
		{
			LogStream().Close();
			sLogStream = null;
			return sLogPath;
		}
		
		public static LogLevel CurrentLogLevel()
		{
			if (sLogLevel == LogLevel.NotSet)
			{
				RegistryKey key = Registry.CurrentUser?.OpenSubKey(@"SOFTWARE\MelvaTro.\Migration");
				if (key != null)
				{
					// A DWORD value unboxes as int into the enum; when the value is missing, the
					// boxed LogLevel.Default is returned instead.
					sLogLevel = (LogLevel)key.GetValue("LogLevel", LogLevel.Default);
				}
				else
				{
					sLogLevel = LogLevel.Default;
				}
			}
			return sLogLevel;
		}
		
		// Default log level
		public static void Log(string formatString, params object[] args)
		{
			Log(LogLevel.Default, formatString, args);
		}
		
		// Verbose (more detail) level
		public static void LogV(string formatString, params object[] args)
		{
			Log(LogLevel.Verbose, formatString, args);
		}
		
		// Everything (very detailed) level
		public static void LogE(string formatString, params object[] args)
		{
			Log(LogLevel.Everything, formatString, args);
		}

		public static void Log(LogLevel level, string formatString, params object[] args)
		{
			// Example: with the level set to Verbose, LogE messages are dropped while Log and LogV
			// messages are written.
			if (level > CurrentLogLevel())
				return;

			string userLog;
			
			// logString is: Date Time: <format>
			formatString = $"{DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()}: {formatString}\r\n";
			
			try
			{
				// Without args the text skips string.Format, so literal braces in it (for example,
				// in an interpolated exception message) are written as they are.
				if(args != null && args.Length > 0)
				{
					userLog = string.Format(formatString, args);
				}
				else
				{
					userLog = formatString;
				}
			}
			catch
			{
				// On a format error, the timestamped but unformatted string is logged instead;
				// write failures are swallowed.
				userLog = "Bad log format: " + formatString;
			}
			
			if(!sJustOutput)
			{
				try
				{
					byte[] b = Encoding.UTF8.GetBytes(userLog);
					LogStream().Write(b, 0, b.Length);
					LogStream().Flush();
				}
				catch
				{
				}
			}
		}
	}
}

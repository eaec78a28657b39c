/*
 * Reads one Windows user's preferences from that user's registry hive under HKEY_USERS, from HKLM
 * and from browser preference files, and exposes them as a flat dictionary of named attributes.
 * The preferences cover wallpaper, regional formats, UI language, keyboard, mouse, screen saver,
 * default-browser homepage, accessibility and parental controls. InitWithShortnameAndSID opens the
 * hive for the SID and runs the loaders in a fixed order, each writing into protected fields that
 * start with US-style defaults. A loader that throws is logged, stops the later loaders and is
 * reported to analytics, yet the object still reports success. Attributes() then snapshots the
 * fields into a cached dictionary, and Files() hands out the wallpaper file that LoadDesktop
 * queued, if any; two static tables turn legacy language strings and numeric locale IDs into
 * underscore-style names.
 */
using Microsoft.Win32;
using DrasaZa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;


namespace SystemMigration.Core
{
	/// <summary>
	/// All state lives in the fields below, filled once by InitWithShortnameAndSID; most fields
	/// keep their initializer when the key a loader reads is missing or the loader never runs.
	/// </summary>
	class UserSettings : IBackingObject
	{
		/// <summary>
		/// Cache built by the first Attributes() call; null until then.
		/// </summary>
		protected Dictionary<string, object> attributes;
		/// <summary>
		/// Files to archive; only LoadDesktop adds to it, at most one wallpaper file per load.
		/// </summary>
		protected LinkedList<SystemMigration.Core.Archives.File> files = new LinkedList<SystemMigration.Core.Archives.File>();

		/// <summary>
		/// Set at the end of InitWithShortnameAndSID and used by Attributes() to build RootURL.
		/// </summary>
		protected string shortname;
		/// <summary>
		/// Archive path of the queued wallpaper; stays empty when the wallpaper is skipped or
		/// missing.
		/// </summary>
		protected string desktopResultPath = "";
		protected string userPictureResultPath = "";
		/// <summary>
		/// The default keeps a hyphen, while values stored by LoadLocale use underscores, as in
		/// fr_CA.
		/// </summary>
		protected string localeName = "en-US";
		protected string numberDecimal = ".";
		protected string numberSeperator = ",";
		protected string currencyDecimal = ".";
		protected string currencySeperator = ".";
		protected string mediumTimeFormat = "h:mm:ss tt";
		protected string timeSeperator = ":";
		protected string amWording = "AM";
		protected string pmWording = "PM";
		protected string shortDateFormat = "M/d/yyyy";
		protected string longDateFormat = "dddd, MMMM dd, yyyy";
		protected CalendarType calendarType = CalendarType.Gregorian;
		protected int firstDayOfTheWeek = 0;			// Mon

		/// <summary>
		/// Underscore form, set by LoadLanguage from a table match or from PreferredUILanguages.
		/// </summary>
		protected string languageName = "en_US";

		/// <summary>
		/// Null means no homepage was found, and Attributes() then omits the Browser Homepage key.
		/// </summary>
		protected string browserHomepage = null;

		protected bool screenSaverActive = false;
		protected bool screenSaverLocks = false;
		/// <summary>
		/// Seconds, as read from ScreenSaveTimeOut.
		/// </summary>
		protected int screenSaverWaitTime = 600;

		protected int doubleClickMillis = 500;
		protected bool mouseIsLeftHanded = false;

		/// <summary>
		/// Derived by LoadKeyboardSettings from the registry's step count, not read as
		/// milliseconds.
		/// </summary>
		protected int keyboardDelayMillis = 500;
		protected int keyboardRepeatMillis = 100;
		/// <summary>
		/// Filled by LoadKeyboardSettings and handed out by reference from Attributes(), so later
		/// additions show up in the cached dictionary.
		/// </summary>
		private readonly List<string> keyboardLayouts = new List<string>();

		protected bool highContrastIsActive = false;
		protected bool voiceOverIsActive = false;
		protected bool screenZoomIsEnabled = false;
		protected bool flashScreenForAlertSound = false;

		protected bool parentalControlsEnabled = false;
		protected bool filterWebContent = false;
		protected bool shouldOnlyAllowWhitelistedSites = false;
		/// <summary>
		/// Filled from the Parental Controls Overrides key: value 1 goes here, 2 goes to the
		/// blacklist.
		/// </summary>
		protected List<string> webFilterWhitelist = new List<string>();
		protected List<string> webFilterBlacklist = new List<string>();

		protected byte[] imageData = null;

		#region IBackingObject
		/// <summary>
		/// Returns false only when the hive for sid can't be opened; otherwise it runs the loaders
		/// in order and returns true even if one failed. A loader's exception is logged with its
		/// area, rethrown, and caught by the outer handler, which reports it to analytics and skips
		/// every later loader, so the fields those loaders would set keep their defaults.
		/// </summary>
		public bool InitWithShortnameAndSID(string shortname, string sid)
		{
			RegistryKey sidKey = null;
			try
			{
				// An unloaded hive gives null and an access error is swallowed; both end in false.
				sidKey = Registry.Users.OpenSubKey(sid);

			} catch { }

			if (sidKey == null)
			{
				return false;
			}

			try
			{ 
				try
				{
					LoadDesktop(sidKey, shortname, sid);
				} catch (Exception e)
				{
					Logging.Log("Exception loading {0}'s desktop: {1}", shortname, e);
					throw;
				}

				try
				{
					LoadLocale(sidKey);
				} catch (Exception e)
				{
					Logging.Log("Exception loading {0}'s locale: {1}", shortname, e);
					throw;
				}

				try
				{
					LoadLanguage(sidKey);
				} catch (Exception e)
				{
					Logging.Log("Exception loading {0}'s language: {1}", shortname, e);
					throw;
				}

				try
				{
					LoadKeyboardSettings(sidKey);
				} catch (Exception e)
				{
					Logging.Log("Exception loading {0}'s keyboard settings: {1}", shortname, e);
					throw;
				}

				try
				{
					LoadMouseSettings(sidKey);
				} catch (Exception e)
				{
					Logging.Log("Exception loading {0}'s mouse settings: {1}", shortname, e);
					throw;
				}

				try
				{
					LoadScreensaverSettings(sidKey);
				} catch (Exception e)
				{
					Logging.Log("Exception loading {0}'s screensaver settings: {1}", shortname, e);
					throw;
				}

				try
				{
					LoadHomepage(shortname, sid, sidKey);
				} catch (Exception e)
				{
					Logging.Log("Exception loading {0}'s homepage: {1}", shortname, e);
					throw;
				}

				try
				{
					LoadUniversalAccess(shortname, sid, sidKey);
				} catch (Exception e)
				{
					Logging.Log("Exception loading {0}'s ua settings: {1}", shortname, e);
					throw;
				}

				// Parental controls are read only when the OS major version is above 5.
				if (Environment.OSVersion.Version.Major > 5)
				{
					try
					{
						LoadParentalControls(sid);
					} catch (Exception e)
					{
						Logging.Log("Exception loading {0}'s parental control settings: {1}", shortname, e);
						throw;
					}
				}
			}
			catch (Exception e)
			{
				// The exception stops here; execution continues to set shortname and return true.
				Analytics.Client.SendEvents(Analytics.Event.ForException(e, true, null));
			}

			// Assigned even after a loader failure, so Attributes() can still build RootURL.
			this.shortname = shortname;

			return true;
		}

		/// <summary>
		/// Nothing to scan: the only file, the wallpaper, is already queued by LoadDesktop during
		/// initialisation, and cancel is not read.
		/// </summary>
		public void PopulateFiles(ref bool cancel)
		{
			// DO NOTHING
		}

		/// <summary>
		/// Built once: later calls return the same dictionary even if fields change, so call it
		/// only after InitWithShortnameAndSID. Lists go in by reference and the calendar as its
		/// enum name; RootURL is the encoded archive URL for shortname with the single component
		/// settings.
		/// </summary>
		public Dictionary<string, object> Attributes()
		{
			if (this.attributes != null)
			{
				return this.attributes;
			}

			attributes = new Dictionary<string, object>();
			attributes["Desktop Picture Path"] = desktopResultPath;
			attributes["User Picture Path"] = userPictureResultPath;
			attributes["User Language"] = languageName;
			attributes["User Locale"] = localeName;
			attributes["Numerical Decimal Point"] = numberDecimal;
			attributes["Numerical Seperator"] = numberSeperator;
			attributes["Currency Decimal Point"] = currencyDecimal;
			attributes["Currency Seperator"] = currencySeperator;
			attributes["Medium Time Format"] = mediumTimeFormat;
			attributes["Time Seperator"] = timeSeperator;
			attributes["AM String"] = amWording;
			attributes["PM String"] = pmWording;
			attributes["Short Date"] = shortDateFormat;
			attributes["Long Date"] = longDateFormat;
			attributes["Calendar Type"] = calendarType.ToString();
			attributes["First Day Of The Week"] = firstDayOfTheWeek;

			attributes["Screen Saver Active"] = screenSaverActive;
			attributes["Screen Saver Locks"] = screenSaverLocks;
			attributes["Screen Saver Start Wait"] = screenSaverWaitTime;

			attributes["Mouse Double Click"] = doubleClickMillis;
			attributes["Mouse Is Left Handed"] = mouseIsLeftHanded;

			attributes["Keyboard Delay Millis"] = keyboardDelayMillis;
			attributes["Keyboard Repeat Millis"] = keyboardRepeatMillis;
			attributes["Keyboard Layouts"] = keyboardLayouts;

			attributes["High Contrast Active"] = highContrastIsActive;
			attributes["VoiceOver Active"] = voiceOverIsActive;
			attributes["Zoom Enabled"] = screenZoomIsEnabled;
			attributes["Flash screen on alert sound"] = flashScreenForAlertSound;

			attributes["Parental Controls Enabled"] = parentalControlsEnabled;
			attributes["Filter Web Content"] = filterWebContent;
			attributes["Browse Whitelist Only"] = shouldOnlyAllowWhitelistedSites;
			attributes["Browser Whitelist"] = webFilterWhitelist;
			attributes["Browser Blacklist"] = webFilterBlacklist;

			if (browserHomepage != null)
			{
				attributes["Browser Homepage"] = browserHomepage;
			}

			attributes["RootURL"] = SystemMigration.Core.Archives.File.EncodedArchiveURLString(this.shortname, new string[] { "settings" }, null);

			return attributes;
		}

		/// <summary>
		/// Returns the live list, not a copy, so callers see and can change the same instance.
		/// </summary>
		public LinkedList<SystemMigration.Core.Archives.File> Files()
		{
			return files;
		}

		/// <summary>
		/// Finds the user's own wallpaper and queues it for archiving; images under system folders
		/// are skipped.
		/// </summary>
		private void LoadDesktop(RegistryKey sidKey, string shortname, string sid)
		{
			RegistryKey desktopKey = sidKey.OpenSubKey("Control Panel\\Desktop");
			if (desktopKey == null) {
				return;
			}
			// The cast throws if WallPaper is not a string value, and the exception ends Init's
			// loading.
			string wallpaperPath = (string)desktopKey.GetValue("WallPaper");
			// The original-case text is kept because the comparisons below work on a lowercased
			// copy.
			string origPath = wallpaperPath;

			if (wallpaperPath == null) {
				return;
			}
			
			wallpaperPath = wallpaperPath.ToLower();

			// Windows 7 or higher
			if (Environment.OSVersion.Version >= new Version(6, 1) && wallpaperPath.Contains(@"\roaming\microsoft\windows\themes\transcodedwallpaper.jpg")) {
				// On 6.1 and later, when WallPaper names the transcoded theme copy, the path is
				// read from WallpaperSource instead; a missing value yields an empty string and
				// the skip below.
				desktopKey.Close();
				desktopKey = sidKey.OpenSubKey(@"Software\Microsoft\Internet Explorer\Desktop\General");
				if (desktopKey == null) {
					return;
				}
				wallpaperPath = (string)desktopKey.GetValue("WallpaperSource", "");
				wallpaperPath = wallpaperPath.ToLower();
			}

			// Skips empty paths, images under the Windows or Program Files folders, and sample
			// pictures on 6.1+; && binds tighter than ||, so the version test applies only to the
			// sample-pictures check. Both sides are lowercase, and an undefined
			// %ProgramFiles(x86)% stays unexpanded and matches no real path.
			if (wallpaperPath.Equals("") || wallpaperPath.StartsWith(Environment.ExpandEnvironmentVariables("%windir%").ToLower()) ||
				wallpaperPath.StartsWith(Environment.ExpandEnvironmentVariables("%ProgramFiles%").ToLower()) ||
				wallpaperPath.StartsWith(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%").ToLower()) ||
				Environment.OSVersion.Version >= new Version(6, 1) && wallpaperPath.Contains(@"users\public\pictures\sample pictures"))
			{
				desktopKey.Close();
				return;
			}
			
			// The file is built from origPath, the WallPaper value in its original case; a null
			// result leaves desktopResultPath empty and nothing queued.
			SystemMigration.Core.Archives.File file = SystemMigration.Core.Archives.FileSystemFile.FileForOnDiskFile(origPath);
			if (file != null)
			{
				desktopResultPath = file.GetArchivePath();
				files.AddLast(file);
			}
			desktopKey.Close();
		}

		/// <summary>
		/// Reads regional formats from Control Panel\International. Each GetValue default equals
		/// the field's initializer, so a missing value keeps the US default, while a value of
		/// another registry type makes the string cast throw.
		/// </summary>
		private void LoadLocale(RegistryKey sidKey)
		{
			RegistryKey intlKey = sidKey.OpenSubKey("Control Panel\\International");
			if (intlKey == null) {
				return;
			}
			// LocaleName holds a name such as fr-CA, stored as fr_CA; when it is absent, the
			// numeric Locale value is used instead.
			localeName = (string)intlKey.GetValue("LocaleName");
			if (localeName != null)
			{
				localeName = localeName.Replace("-", "_");
			}
			else {
				try {
					string lcidStr = (string)intlKey.GetValue("Locale");
					// Locale is parsed as hex: 00000409 gives 0x409, which the table maps to
					// en_US. Convert.ToUInt32 on a null string returns 0, which is not in the
					// table, and a malformed string throws and is swallowed.
					uint lcid = Convert.ToUInt32(lcidStr, 16);
					// Keeps the low 16 bits, so 0x00010407 is looked up as 0x0407.
					lcid &= 0xffff;
					if (sLocaleStringMapping.ContainsKey(lcid))
					{
						localeName = sLocaleStringMapping[lcid];
					}
				}
				catch { }
				finally {
					// localeName is still null here unless the table matched, so every failed path
					// falls back to en_US.
					if (localeName == null)
					{
						localeName = "en_US";
					}
				}
			}

			numberDecimal = (string)intlKey.GetValue("sDecimal", ".");
			numberSeperator = (string)intlKey.GetValue("sThousand", ",");
			currencyDecimal = (string)intlKey.GetValue("sMonDecimalSep", ".");
			currencySeperator = (string)intlKey.GetValue("sMonThousandSep", ".");
			mediumTimeFormat = (string)intlKey.GetValue("sTimeFormat", "h:mm:ss tt");
			timeSeperator = (string)intlKey.GetValue("sTime", ":");
			amWording = (string)intlKey.GetValue("s1159", "AM");
			pmWording = (string)intlKey.GetValue("s2359", "PM");
			shortDateFormat = (string)intlKey.GetValue("sShortDate", "M/d/yyyy");
			longDateFormat = (string)intlKey.GetValue("sLongDate", "dddd, MMMM dd, yyyy");

			// Convert accepts both a DWORD and a numeric string; a missing value gives 0, which
			// reaches the default case.
			int calendarType = Convert.ToInt32(intlKey.GetValue("iCalendarType", 0));
			// Codes 1, 2, 0 and any unlisted code all give Gregorian.
			switch (calendarType)
			{
				case 1: this.calendarType = CalendarType.Gregorian; break;
				case 2: this.calendarType = CalendarType.Gregorian; break;
				case 3: this.calendarType = CalendarType.JapanImperial; break;
				case 4: this.calendarType = CalendarType.Taiwan; break;
				case 5: this.calendarType = CalendarType.KoreanTangun; break;
				case 6: this.calendarType = CalendarType.HijriLunar; break;
				case 7: this.calendarType = CalendarType.Thai; break;
				case 8: this.calendarType = CalendarType.Hebrew; break;
				case 23: this.calendarType = CalendarType.UmAlQura; break;
				default: this.calendarType = CalendarType.Gregorian; break;
			}

			// Windows already stores Mon = 0 ... Sun = 6, as we need it; a missing value gives
			// Mon, as the field's default.
			firstDayOfTheWeek = Convert.ToInt32(intlKey.GetValue("iFirstDayOfWeek", 0));

			intlKey.Close();
		}

		/// <summary>
		/// Tries the legacy sLanguage string first and falls back to the first PreferredUILanguages
		/// entry only when no table entry matches.
		/// </summary>
		private void LoadLanguage(RegistryKey sidKey)
		{
			RegistryKey intlKey = sidKey.OpenSubKey(@"Control Panel\International");
			if (intlKey != null)
			{
				// This won't get us a good string on everything, but it's a start

				if (RegistryValueKind.String == intlKey.GetValueKind("sLanguage"))
				{
					// Lowercased because every table entry is lowercase: ENU becomes enu and maps
					// to en_US.
					string language = ((string)intlKey.GetValue("sLanguage")).ToLower();
					// The keys are List instances, which hash by reference, so a string can't
					// index the dictionary; each list is scanned in turn, and the first one
					// containing the string wins.
					foreach (List<string> acceptedStrings in sLanguageStringMapping.Keys)
					{
						if (acceptedStrings.Contains(language))
						{
							languageName = sLanguageStringMapping[acceptedStrings];
							// A match skips the PreferredUILanguages fallback.
							return;
						}
					}
				}

				intlKey.Close();
			}

			intlKey = sidKey.OpenSubKey(@"Control Panel\Desktop");
			if (intlKey != null)
			{
				// A multi-string value comes back as string[]; only the first entry is kept, so
				// de-CH becomes de_CH. An empty array throws, which stops Init's remaining
				// loaders.
				string[] languages = (string[])intlKey.GetValue("PreferredUILanguages");
				if (languages != null)
				{
					languageName = languages[0];
					languageName = languageName.Replace("-", "_");
				}

				intlKey.Close();
			}
		}

		private void LoadKeyboardSettings(RegistryKey sidKey)
		{
			// Get keyboard delay
			RegistryKey kbKey = sidKey.OpenSubKey(@"Control Panel\Keyboard");
			if (kbKey != null)
			{
				string kbDelay = (string)kbKey.GetValue("KeyboardDelay", "1");
				// KeyboardDelay is a step count: 0 gives 250 ms, the default 1 gives 500 ms and 3
				// gives 1000 ms.
				keyboardDelayMillis = (Convert.ToInt32(kbDelay) + 1) * 250;

				// Get keyboard character repeate rate
				string kbRepeatRate = (string)kbKey.GetValue("KeyboardSpeed", "31");
				// Maps KeyboardSpeed 0..31 linearly onto 500..33 ms between repeats: 31 gives 500
				// - 467 = 33, 0 gives 500, and 15 gives 500 - 225 = 275 after truncation.
				keyboardRepeatMillis = 500 - (int)(Convert.ToInt32(kbRepeatRate) / 31.0 * (500 - 33));

				kbKey.Close();
			}

			// Now get keyboard layout based on current keyboard layouts
			RegistryKey klKey = sidKey.OpenSubKey(@"Keyboard Layout\Preload");
			// Preload values are named 1, 2, 3 and so on; reading stops at the first missing
			// number, so layouts after a gap are not seen.
			if (klKey != null)
			{
				string windowsLayoutName;
				int index = 1;
				while ((windowsLayoutName = (string)klKey.GetValue(index.ToString())) != null)
				{
					// Each value passes through HexStringToInt32 and then
					// ConvertWindowsLocaleToBCP47; layouts for which that gives null are dropped.
					int langKeyboardValue = DrasaZa.Others.HexStringToInt32(windowsLayoutName);
					string bcp47LayoutName = SMNativeUtils.SMNativeUtilities.ConvertWindowsLocaleToBCP47(langKeyboardValue);
					if (bcp47LayoutName != null)
					{
						keyboardLayouts.Add(bcp47LayoutName);
					}

					index++;
				}
			}
		}

		private void LoadMouseSettings(RegistryKey sidKey)
		{
			RegistryKey mouseKey = sidKey.OpenSubKey(@"Control Panel\Mouse");
			if (mouseKey == null) {
				return;
			}

			// Only the exact string 0 counts as not swapped; any other value, including a DWORD 0,
			// which boxes to an int that doesn't equal the string, sets left-handed.
			if (mouseKey.GetValue("SwapMouseButtons", "0").Equals("0"))
			{
				mouseIsLeftHanded = false;
			}
			else {
				mouseIsLeftHanded = true;
			}

			string dblClickMillis = (string)mouseKey.GetValue("DoubleClickSpeed", "500");
			// DoubleClickSpeed is taken as milliseconds; a non-numeric string throws
			// FormatException and ends Init's loaders.
			doubleClickMillis = Convert.ToInt32(dblClickMillis);
			mouseKey.Close();
		}

		private void LoadScreensaverSettings(RegistryKey sidKey)
		{
			RegistryKey screensaverKey = sidKey.OpenSubKey(@"Control Panel\Desktop");
			if (screensaverKey == null) {
				return;
			}

			// Same rule as for the mouse: only the string 0 means off, and a missing value
			// defaults to 0.
			if (screensaverKey.GetValue("ScreenSaveActive", "0").Equals("0"))
			{
				screenSaverActive = false;
			}
			else {
				screenSaverActive = true;
			}

			if (screensaverKey.GetValue("ScreenSaverIsSecure", "0").Equals("0"))
			{
				screenSaverLocks = false;
			}
			else {
				screenSaverLocks = true;
			}

			string ssWaitSeconds = (string)screensaverKey.GetValue("ScreenSaveTimeOut", "600");
			screenSaverWaitTime = Convert.ToInt32(ssWaitSeconds);
			screensaverKey.Close();
		}

		/// <summary>
		/// Picks the homepage source by the lowercased name of the SID's default browser; any other
		/// name leaves browserHomepage null. IE reads the hive, Edge and Chrome read Chromium JSON
		/// under appSupport, and Safari and Firefox read files under the home folder.
		/// </summary>
		private void LoadHomepage(string shortname, string sid, RegistryKey sidKey) {
			var defaultWebBrowser = SystemMigration.Core.UserProfile.DefaultWebBrowserForSID(sid).ToLower();
			var homeFolderPath = SystemMigration.Core.UserProfile._HomeDirectoryForUser(shortname, sid);
			// appSupport uses AppSupportDirectoryForPlatform(false), whereas the Safari reader
			// builds its own path with true.
			var appSupport = homeFolderPath + SystemMigration.Core.SystemProfile.AppSupportDirectoryForPlatform(false);

			switch(defaultWebBrowser) {
				case "iexplore":
					this.browserHomepage = GetInternetExplorerHomepage(sidKey);
					break;
				case "msedge":
					this.browserHomepage = GetEdgeHomepage(appSupport);
					break;
				case "chrome":
					this.browserHomepage = GetChromeHomepage(appSupport);
					break;
				case "safari":
					this.browserHomepage = GetSafariHomepage(homeFolderPath);
					break;
				case "firefox":
					this.browserHomepage = GetFirefoxHomepage(homeFolderPath);
					break;
			}

			if (this.browserHomepage != null) {
				Logging.Log("Got homepage from " + defaultWebBrowser + ": " + this.browserHomepage);
			} else {
				Logging.Log("Homepage not set for " + defaultWebBrowser);
			}
		}

		private string GetInternetExplorerHomepage(RegistryKey sidKey)
		{
			RegistryKey ieKey = sidKey.OpenSubKey(@"Software\Microsoft\Internet Explorer\Main");
			string result = null;
			
			if (ieKey != null)
			{
				result = (string)ieKey?.GetValue("Start Page", null);
				ieKey.Close();
			}
			
			return result;
		}

		private static string GetEdgeHomepage(string appDataPath)
		{
			return GetChromiumHomepage(appDataPath, "Microsoft\\Edge");
		}

		private static string GetChromeHomepage(string appDataPath)
		{
			return GetChromiumHomepage(appDataPath, "Google\\Chrome");
		}

		/// <summary>
		/// Reads the top-level homepage property of the Default profile's Secure Preferences JSON;
		/// for Chrome that is appDataPath\Google\Chrome\User Data\Default\Secure Preferences. A
		/// missing file or property gives null, while malformed JSON or a non-string property
		/// throws into Init's handler.
		/// </summary>
		private static string GetChromiumHomepage(string appDataPath, string relativePath)
		{
			var securePreferencesPath = appDataPath + "\\" + relativePath + "\\User Data\\Default\\Secure Preferences";
			if (!File.Exists(securePreferencesPath))
			{
				return null;
			}

			var securePreferences = JsonDocument.Parse(File.ReadAllText(securePreferencesPath));
			if (securePreferences.RootElement.TryGetProperty("homepage", out JsonElement homepage))
			{
				return homepage.GetString();
			} else
			{
				return null;
			}
		}

		private static string GetSafariHomepage(string homeFolderPath)
		{
			var appData = homeFolderPath + SystemMigration.Core.SystemProfile.AppSupportDirectoryForPlatform(true);
			var safariPreferencesPath = appData + "\\Apple Computer\\Preferences\\com.apple.Safari.plist";
			if (!File.Exists(safariPreferencesPath))
			{
				return null;
			}
			// The as cast yields null unless the plist root deserializes to Dictionary<object,
			// object>; the HomePage entry is then cast to string, which throws for any other type.
			var safariPreferences = DrasaZa.PListDeserialization.Deserialize(File.ReadAllBytes(safariPreferencesPath)) as Dictionary<object, object>;
			if (safariPreferences == null)
			{
				return null;
			}
			if (safariPreferences.TryGetValue("HomePage", out object homepage))
			{
				return (string)homepage;
			} else {
				return null;
			}
		}

		/// <summary>
		/// Uses the first profile flagged IsDefault, and no such profile gives null; a missing
		/// prefs.js makes OpenRead throw.
		/// </summary>
		private static string GetFirefoxHomepage(string homeFolderPath)
		{
			var firefoxDefault = FirefoxUtil.GetProfiles(homeFolderPath).FirstOrDefault(m => m.IsDefault);
			if (firefoxDefault == null)
			{
				return null;
			}

			using (var fs = File.OpenRead(firefoxDefault.Path + @"\prefs.js"))
			using (var sr = new StreamReader(fs))
			{
				while (!sr.EndOfStream)
				{
					var line = sr.ReadLine();
					// Matches only a whole line of exactly this form, and the capture is the text
					// between the outer quotes; .* is greedy and anchored by $, so a value such as
					// a|b comes back whole. The first matching line wins.
					var match = System.Text.RegularExpressions.Regex.Match(line, @"^user_pref\(""browser.startup.homepage"", ""(.*)""\);$");
					if (match.Success)
					{
						return match.Groups[1].Value;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// isLogged tells the native high-contrast check whether sid owns the current process.
		/// </summary>
		private void LoadUniversalAccess(string shortname, string sid, RegistryKey sidKey)
		{
			bool isLogged = SystemProfiler.IsProcessOwner(sid);

			RegistryKey zoomKey = sidKey.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Accessibility");
			RegistryKey visualKey = sidKey.OpenSubKey(@"Control Panel\Accessibility\SoundSentry");

			if (zoomKey != null)
			{
				string currentValues = (string)zoomKey.GetValue("Configuration", "");
				// Configuration is a comma list compared case-insensitively, so
				// MagnifierPane,Narrator sets both zoom and voice-over. An empty value splits to
				// one empty string and sets nothing.
				string[] values = currentValues.Split(',');
				foreach (string value in values)
				{
					if (value.Equals("magnifierpane", StringComparison.CurrentCultureIgnoreCase))
					{
						screenZoomIsEnabled = true;
					} else  if (value.Equals("narrator", StringComparison.CurrentCultureIgnoreCase))
					{
						voiceOverIsActive = true;
					}
				}
			}

			highContrastIsActive = SMNativeUtils.SMNativeUtilities.IsHighContrastEnabled(isLogged, sid);

			if (visualKey != null)
			{
				string currentValue = (string)visualKey.GetValue("Flags", "0");
				// Only bit 0 of the SoundSentry Flags is tested, so 3 sets the flag and 2 does
				// not; Flags is cast to string, so a DWORD value throws.
				if ((Convert.ToInt32(currentValue) & 1) != 0)
				{
					flashScreenForAlertSound = true;
				}
			}
		}

		/// Parental Controls
		private void LoadParentalControls(string sid)
		{
			// These per-user settings sit under HKLM keyed by the SID, not in the user's own hive.
			string keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Parental Controls\Users\" + sid;

			RegistryKey pcKey = Registry.LocalMachine.OpenSubKey(keyName);
			if (pcKey == null)
			{
				return;
			}

			// Each early return below leaves the remaining parental-control fields false or empty.
			int parentalControlsOn = Convert.ToInt32(pcKey.GetValue("Parental Controls On", 0));
			if (parentalControlsOn == 0)
			{
				return;
			}

			parentalControlsEnabled = true;

			RegistryKey webKey = pcKey.OpenSubKey("Web");
			if (webKey == null)
			{
				return;
			}

			int filterWebContent = Convert.ToInt32(webKey.GetValue("Filter On", 0));
			this.filterWebContent = (filterWebContent != 0);
			if (this.filterWebContent)
			{
				// A missing Filter Level defaults to 3; only 1 turns on whitelist-only browsing.
				int filterLevel = Convert.ToInt32(webKey.GetValue("Filter Level", 3));
				// Windows: 3 = None, 2 = Light, 4 = Moderate = 1 = Strict
				if (filterLevel == 1)
				{
					shouldOnlyAllowWhitelistedSites = true;
				}
			}

			RegistryKey overridesKey = webKey.OpenSubKey("Overrides");
			if (overridesKey == null)
			{
				return;
			}

			// Each value name is a site and its number picks the list: 1 for the whitelist, 2 for
			// the blacklist; anything else is logged and ignored.
			string[] sites = overridesKey.GetValueNames();
			foreach (string site in sites)
			{
				int filterType = Convert.ToInt32(overridesKey.GetValue(site));
				if (filterType == 1)
				{
					webFilterWhitelist.Add(site);
				}
				else if (filterType == 2)
				{
					webFilterBlacklist.Add(site);
				}
				else
				{
					Logging.Log("Found unknown value in parental control white / blacklist: {0}", filterType);
				}
			}
		}

		/// <summary>
		/// Nothing to release; it is virtual so subclasses can add their own cleanup.
		/// </summary>
		public virtual void CleanUp()
		{
		}

		#endregion

		/// <summary>
		/// Maps legacy sLanguage strings to language names, and several lists share a result, such
		/// as en for english, enc and enz. Because the keys are list instances, only enumeration,
		/// as in LoadLanguage, can find an entry.
		/// </summary>
		private static readonly Dictionary<List<string>, string> sLanguageStringMapping = new Dictionary<List<string>, string>
		{
			{ new List<string>{"chs", "chinese", "chinese-simplified"}, "zh_CN"},
			{ new List<string>{"cht", "chinese-traditional"}, "zh_TW"},
			{ new List<string>{"csy", "czech"}, "cs"},
			{ new List<string>{"dan", "danish"}, "da"},
			{ new List<string>{"nld", "dutch"}, "nl"},
			{ new List<string>{"nlb", "belgian", "dutch-belgian"}, "nl_BE"},
			{ new List<string>{"english"}, "en"},
			{ new List<string>{"ena", "australian", "english-aus"}, "en_AU"},
			{ new List<string>{"enc", "canadian", "english-can"}, "en"},
			{ new List<string>{"enz", "english-nz"}, "en"},
			{ new List<string>{"eng", "english-uk", "uk"}, "en_GB"},
			{ new List<string>{"enu", "american", "american english", "american-english", "english-american", "english-us", "english-usa", "us", "usa"}, "en_US"},
			{ new List<string>{"fin", "finnish"}, "fi"},
			{ new List<string>{"fra", "french"}, "fr"}, 
			{ new List<string>{"frb", "french-belgian"}, "fr"},
			{ new List<string>{"frc", "french-canadian"}, "fr_CA"},
			{ new List<string>{"frs", "french-swiss"}, "fr_CH"},
			{ new List<string>{"deu", "german"}, "de"},
			{ new List<string>{"dea", "german-austrian"}, "de_AT"},
			{ new List<string>{"des", "german-swiss", "swiss" }, "de_CH"},
			{ new List<string>{"ell", "greek" }, "el"},
			{ new List<string>{"hun", "hungarian"}, "hu"},
			{ new List<string>{"isl", "icelandic"}, "is"},
			{ new List<string>{"ita", "italian"}, "it"},
			{ new List<string>{"its", "italian-swiss"}, "it"},
			{ new List<string>{"jpn", "japanese"}, "ja"},
			{ new List<string>{"kor", "korean"}, "ko"},
			{ new List<string>{"nor", "norwegian-bokmal", "non", "norwegian-nynorsk", "norwegian"}, "no"},
			{ new List<string>{"plk", "polish"}, "pl"},
			{ new List<string>{"ptg", "portuguese"}, "pt_PT"},
			{ new List<string>{"ptb", "portuguese-brazil"}, "pt"},
			{ new List<string>{"rus", "russian"}, "ru"},
			{ new List<string>{"sky", "slovak"}, "sk"},
			{ new List<string>{"esp", "spanish"}, "es"},
			{ new List<string>{"esm", "spanish-mexican"}, "es"},
			{ new List<string>{"esn", "spanish-modern"}, "es"},
			{ new List<string>{"sve", "swedish"}, "sv"},
			{ new List<string>{"trk", "turkish"}, "tr"},
			{ new List<string>{"ara", "arabic"}, "ar"},
		};

		/// <summary>
		/// Maps a numeric locale ID, low 16 bits only, to a locale name when LocaleName is absent;
		/// several IDs share a name, and an unlisted ID leaves the en_US fallback.
		/// </summary>
		private static readonly Dictionary<uint, string> sLocaleStringMapping = new Dictionary<uint, string>
		{
			{ 0x0436, "af_ZA" },
			{ 0x041c, "sq_AL" },
			{ 0x0484, "gsw_FR" },
			{ 0x045e, "am_ET" },
			{ 0x1401, "ar_DZ" },
			{ 0x3c01, "ar_BH" },
			{ 0x0c01, "ar_EG" },
			{ 0x0801, "ar_IQ" },
			{ 0x2c01, "ar_JO" },
			{ 0x3401, "ar_KW" },
			{ 0x3001, "ar_LB" },
			{ 0x1001, "ar_LY" },
			{ 0x1801, "ar_MA" },
			{ 0x2001, "ar_OM" },
			{ 0x4001, "ar_QA" },
			{ 0x0401, "ar_SA" },
			{ 0x2801, "ar_SY" },
			{ 0x1c01, "ar_TN" },
			{ 0x3801, "ar_AE" },
			{ 0x2401, "ar_YE" },
			{ 0x042b, "hy_AM" },
			{ 0x044d, "as_IN" },
			{ 0x082c, "az_AZ" },
			{ 0x042c, "az_AZ" },
			{ 0x046d, "ba_RU" },
			{ 0x042d, "eu_ES" },
			{ 0x0423, "be_BY" },
			{ 0x0445, "bn_BD" },
			{ 0x781a, "bs_BA" },
			{ 0x201a, "bs_BA" },
			{ 0x141a, "bs_BA" },
			{ 0x047e, "br_FR" },
			{ 0x0402, "bg_BG" },
			{ 0x0403, "ca_ES" },
			{ 0x0c04, "zh_HK" },
			{ 0x1404, "zh_MO" },
			{ 0x1004, "zh_SG" },
			{ 0x0004, "zh_CN" },
			{ 0x7c04, "zh_TW" },
			{ 0x0483, "co_FR" },
			{ 0x101a, "hr_BA" },
			{ 0x041a, "hr_HR" },
			{ 0x0405, "cs_CZ" },
			{ 0x0406, "da_DK" },
			{ 0x048c, "prs_AF" },
			{ 0x0465, "dv_MV" },
			{ 0x0813, "nl_BE" },
			{ 0x0413, "nl_NL" },
			{ 0x0c09, "en_AU" },
			{ 0x2809, "en_BZ" },
			{ 0x1009, "en_CA" },
			{ 0x2409, "en_029" },
			{ 0x4009, "en_IN" },
			{ 0x1809, "en_IE" },
			{ 0x2009, "en_JM" },
			{ 0x4409, "en_MY" },
			{ 0x1409, "en_NZ" },
			{ 0x3409, "en_PH" },
			{ 0x4809, "en_SG" },
			{ 0x1c09, "en_SA" },
			{ 0x2c09, "en_TT" },
			{ 0x0809, "en_GB" },
			{ 0x0409, "en_US" },
			{ 0x3009, "en_ZW" },
			{ 0x0425, "et_EE" },
			{ 0x0438, "fo_FO" },
			{ 0x0464, "fil_PH" },
			{ 0x040b, "fi_FI" },
			{ 0x080c, "fr_BE" },
			{ 0x0c0c, "fr_CA" },
			{ 0x040c, "fr_FR" },
			{ 0x140c, "fr_LU" },
			{ 0x180c, "fr_MC" },
			{ 0x100c, "fr_CH" },
			{ 0x0462, "fy_NL" },
			{ 0x0456, "gl_ES" },
			{ 0x0437, "ka_GE" },
			{ 0x0c07, "de_AT" },
			{ 0x0407, "de_DE" },
			{ 0x1407, "de_LI" },
			{ 0x1007, "de_LU" },
			{ 0x0807, "de_CH" },
			{ 0x0408, "el_GR" },
			{ 0x046f, "kl_GL" },
			{ 0x0447, "gu_IN" },
			{ 0x0468, "ha_NG" },
			{ 0x040d, "he_IL" },
			{ 0x0439, "hi_IN" },
			{ 0x040e, "hu_HU" },
			{ 0x040f, "is_IS" },
			{ 0x0470, "ig_NG" },
			{ 0x0421, "id_ID" },
			{ 0x085d, "iu_CA" },
			{ 0x045d, "iu_CA" },
			{ 0x083c, "ga_IE" },
			{ 0x0434, "xh_ZA" },
			{ 0x0435, "zu_ZA" },
			{ 0x0410, "it_IT" },
			{ 0x0810, "it_CH" },
			{ 0x0411, "ja_JP" },
			{ 0x044b, "kn_IN" },
			{ 0x043f, "kk_KZ" },
			{ 0x0453, "kh_KH" },
			{ 0x0486, "qut_GT" },
			{ 0x0487, "rw_RW" },
			{ 0x0457, "kok_IN" },
			{ 0x0412, "ko_KR" },
			{ 0x0440, "ky_KG" },
			{ 0x0454, "lo_LA" },
			{ 0x0426, "lv_LV" },
			{ 0x0427, "lt_LT" },
			{ 0x082e, "dsb_DE" },
			{ 0x046e, "lb_LU" },
			{ 0x042f, "mk_MK" },
			{ 0x083e, "ms_BN" },
			{ 0x043e, "ms_MY" },
			{ 0x044c, "ml_IN" },
			{ 0x043a, "mt_MT" },
			{ 0x0481, "mi_NZ" },
			{ 0x047a, "arn_CL" },
			{ 0x044e, "mr_IN" },
			{ 0x047c, "moh_CA" },
			{ 0x0450, "mn_MN" },
			{ 0x0850, "mn_MN" },
			{ 0x0461, "ne_NP" },
			{ 0x0414, "no_NO" },
			{ 0x0814, "no_NO" },
			{ 0x0482, "oc_FR" },
			{ 0x0448, "or_IN" },
			{ 0x0463, "ps_AF" },
			{ 0x0429, "fa_IR" },
			{ 0x0415, "pl_PL" },
			{ 0x0816, "pt_PT" },
			{ 0x0416, "pt_BR" },
			{ 0x0446, "pa_IN" },
			{ 0x046B, "quz_BO" },
			{ 0x086B, "quz_EC" },
			{ 0x0C6B, "quz_PE" },
			{ 0x0418, "ro_RO" },
			{ 0x0417, "rm_CH" },
			{ 0x0419, "ru_RU" },
			{ 0x243B, "smn_FI" },
			{ 0x103B, "smj_NO" },
			{ 0x143B, "smj_SE" },
			{ 0x0C3B, "se_FI" },
			{ 0x043B, "se_NO" },
			{ 0x083B, "se_SE" },
			{ 0x203B, "sms_FI" },
			{ 0x183B, "sma_NO" },
			{ 0x1C3B, "sma_SE" },
			{ 0x044f, "sa_IN" },
			{ 0x7c1a, "sr" },
			{ 0x1c1a, "sr_BA" },
			{ 0x181a, "sr_BA" },
			{ 0x0c1a, "sr_CS" },
			{ 0x081a, "sr_CS" },
			{ 0x046C, "nso_ZA" },
			{ 0x0432, "tn_ZA" },
			{ 0x045b, "si_LK" },
			{ 0x041b, "sk_SK" },
			{ 0x0424, "sl_SI" },
			{ 0x2c0a, "es_AR" },
			{ 0x400a, "es_BO" },
			{ 0x340a, "es_CL" },
			{ 0x240a, "es_CO" },
			{ 0x140a, "es_CR" },
			{ 0x1c0a, "es_DO" },
			{ 0x300a, "es_EC" },
			{ 0x440a, "es_SV" },
			{ 0x100a, "es_GT" },
			{ 0x480a, "es_HN" },
			{ 0x080a, "es_MX" },
			{ 0x4c0a, "es_NI" },
			{ 0x180a, "es_PA" },
			{ 0x3c0a, "es_PY" },
			{ 0x280a, "es_PE" },
			{ 0x500a, "es_PR" },
			{ 0x0c0a, "es_ES" },
			{ 0x040a, "es_ES" },
			{ 0x540a, "es_US" },
			{ 0x380a, "es_UY" },
			{ 0x200a, "es_VE" },
			{ 0x0441, "sw_KE" },
			{ 0x081d, "sv_FI" },
			{ 0x041d, "sv_SE" },
			{ 0x045a, "syr_SY" },
			{ 0x0428, "tg_TJ" },
			{ 0x085f, "tzm_DZ" },
			{ 0x0449, "ta_IN" },
			{ 0x0444, "tt_RU" },
			{ 0x044a, "te_IN" },
			{ 0x041e, "th_TH" },
			{ 0x0451, "bo_CN" },
			{ 0x041f, "tr_TR" },
			{ 0x0442, "tk_TM" },
			{ 0x0422, "uk_UA" },
			{ 0x042e, "hsb_DE" },
			{ 0x0820, "ur_IN" },
			{ 0x0420, "ur_PK" },
			{ 0x0480, "ug_CN" },
			{ 0x0843, "uz_UZ" },
			{ 0x0443, "uz_UZ" },
			{ 0x042a, "vi_VN" },
			{ 0x0452, "cy_GB" },
			{ 0x0488, "wo_SN" },
			{ 0x0485, "sah_RU" },
			{ 0x0478, "ii_CN" },
			{ 0x046a, "yo_NG" },
		};
	}
}

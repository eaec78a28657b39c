/*
 * Collects one user's desktop, regional, input, screensaver, browser homepage, accessibility,
 * parental-control and saved Wi-Fi settings into the component's Attributes, plus at most one
 * wallpaper image as an archived file. Populate runs one private loader per area in a fixed order,
 * each in its own try/catch, so a failure is logged and passed to AddException while later loaders
 * still run. One LocaleInfo instance supplies the lookup tables that LoadLocale and LoadLanguage
 * use to produce underscore-separated tags. Most values come from HKEY_CURRENT_USER; parental
 * controls come from HKEY_LOCAL_MACHINE under the given userId, and some homepages come from
 * browser preference files.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SMNativeUtils;
using DrasaZa;
using SystemMigration.Core.Archives;
using SystemMigration.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using File = SystemMigration.Core.Archives.File;
using Strings = SystemMigration.SharedResources.Strings;

namespace SystemMigration.Core.Components;

/// <summary>
/// The primary constructor's username labels log messages and builds the archive root URL in
/// Populate; userId is used only to locate the per-user parental controls key.
/// </summary>
public class UserSettingsComponent(string username, string userId) : Component
{
    private readonly string _username = username;
    private readonly string _userId = userId;

    public override string Type => "UserSettings";
    /// <summary>
    /// Name and LocalizedDescription return the same resource string; Name is also what Populate
    /// reports to the progress service before loading.
    /// </summary>
    public override string Name => Strings.SETTINGS;
    public override string LocalizedDescription => Strings.SETTINGS;

    /// <summary>
    /// Holds the two read-only lookup tables for LoadLocale and LoadLanguage. LanguageStringMapping
    /// is keyed by List&lt;string&gt; instances, so it is never looked up by content: LoadLanguage
    /// scans the keys for a list containing the lowercase sLanguage value, then indexes with that
    /// same list instance, which works because List equality is by reference. Several lists map to
    /// one tag, e.g. both the "french" and "french-belgian" lists yield "fr".
    /// </summary>
    private class LocaleInfo
    {
        // presence of these arrays doesn't guarantee support on the destination computer, just a best-guess effort
        public readonly Dictionary<List<string>, string> LanguageStringMapping = new()
        {
            { new List<string> { "chs", "chinese", "chinese-simplified" }, "zh_CN" },
            { new List<string> { "cht", "chinese-traditional" }, "zh_TW" },
            { new List<string> { "csy", "czech" }, "cs" },
            { new List<string> { "dan", "danish" }, "da" },
            { new List<string> { "nld", "dutch" }, "nl" },
            { new List<string> { "nlb", "belgian", "dutch-belgian" }, "nl_BE" },
            { new List<string> { "english" }, "en" },
            { new List<string> { "ena", "australian", "english-aus" }, "en_AU" },
            { new List<string> { "enc", "canadian", "english-can" }, "en" },
            { new List<string> { "enz", "english-nz" }, "en" },
            { new List<string> { "eng", "english-uk", "uk" }, "en_GB" },
            { new List<string>
                {
                    "enu", "american", "american english", "american-english", "english-american", "english-us",
                    "english-usa", "us", "usa",
                },
                "en_US"
            },
            { new List<string> { "fin", "finnish" }, "fi" },
            { new List<string> { "fra", "french" }, "fr" },
            { new List<string> { "frb", "french-belgian" }, "fr" },
            { new List<string> { "frc", "french-canadian" }, "fr_CA" },
            { new List<string> { "frs", "french-swiss" }, "fr_CH" },
            { new List<string> { "deu", "german" }, "de" },
            { new List<string> { "dea", "german-austrian" }, "de_AT" },
            { new List<string> { "des", "german-swiss", "swiss" }, "de_CH" },
            { new List<string> { "ell", "greek" }, "el" },
            { new List<string> { "hun", "hungarian" }, "hu" },
            { new List<string> { "isl", "icelandic" }, "is" },
            { new List<string> { "ita", "italian" }, "it" },
            { new List<string> { "its", "italian-swiss" }, "it" },
            { new List<string> { "jpn", "japanese" }, "ja" },
            { new List<string> { "kor", "korean" }, "ko" },
            { new List<string> { "nor", "norwegian-bokmal", "non", "norwegian-nynorsk", "norwegian" }, "no" },
            { new List<string> { "plk", "polish" }, "pl" },
            { new List<string> { "ptg", "portuguese" }, "pt_PT" },
            { new List<string> { "ptb", "portuguese-brazil" }, "pt" },
            { new List<string> { "rus", "russian" }, "ru" },
            { new List<string> { "sky", "slovak" }, "sk" },
            { new List<string> { "esp", "spanish" }, "es" },
            { new List<string> { "esm", "spanish-mexican" }, "es" },
            { new List<string> { "esn", "spanish-modern" }, "es" },
            { new List<string> { "sve", "swedish" }, "sv" },
            { new List<string> { "trk", "turkish" }, "tr" },
            { new List<string> { "ara", "arabic" }, "ar" },
        };

        /// <summary>
        /// Keys are compared against the Locale registry value after LoadLocale keeps only its low
        /// 16 bits. Several keys share one tag, and a miss makes LoadLocale fall back to "en_US".
        /// Entries mix u-suffixed and plain literals; the plain ones are non-negative constants
        /// that convert to uint, so the suffix does not change the lookup.
        /// </summary>
        public readonly Dictionary<uint, string> LocaleStringMapping = new()
        {
            { 0x436u, "af_ZA" },
            { 0x41cu, "sq_AL" },
            { 0x484, "gsw_FR" },
            { 0x45e, "am_ET" },
            { 0x1401, "ar_DZ" },
            { 0x3c01, "ar_BH" },
            { 0xc01, "ar_EG" },
            { 0x801, "ar_IQ" },
            { 0x2c01, "ar_JO" },
            { 0x3401, "ar_KW" },
            { 0x3001, "ar_LB" },
            { 0x1001, "ar_LY" },
            { 0x1801, "ar_MA" },
            { 0x2001, "ar_OM" },
            { 0x4001, "ar_QA" },
            { 0x401u, "ar_SA" },
            { 0x2801, "ar_SY" },
            { 0x1c01, "ar_TN" },
            { 0x3801, "ar_AE" },
            { 0x2401, "ar_YE" },
            { 0x42b, "hy_AM" },
            { 0x44d, "as_IN" },
            { 0x82c, "az_AZ" },
            { 0x42c, "az_AZ" },
            { 0x46d, "ba_RU" },
            { 0x42d, "eu_ES" },
            { 0x423u, "be_BY" },
            { 0x445, "bn_BD" },
            { 0x781a, "bs_BA" },
            { 0x201a, "bs_BA" },
            { 0x141au, "bs_BA" },
            { 0x47e, "br_FR" },
            { 0x402u, "bg_BG" },
            { 0x403u, "ca_ES" },
            { 0xc04, "zh_HK" },
            { 0x1404, "zh_MO" },
            { 0x1004, "zh_SG" },
            { 4u, "zh_CN" },
            { 0x7c04, "zh_TW" },
            { 0x483, "co_FR" },
            { 0x101a, "hr_BA" },
            { 0x41a, "hr_HR" },
            { 0x405u, "cs_CZ" },
            { 0x406u, "da_DK" },
            { 0x48c, "prs_AF" },
            { 0x465u, "dv_MV" },
            { 0x813, "nl_BE" },
            { 0x413u, "nl_NL" },
            { 0xc09, "en_AU" },
            { 0x2809, "en_BZ" },
            { 0x1009u, "en_CA" },
            { 0x2409u, "en_029" },
            { 0x4009u, "en_IN" },
            { 0x1809u, "en_IE" },
            { 0x2009u, "en_JM" },
            { 0x4409u, "en_MY" },
            { 0x1409, "en_NZ" },
            { 0x3409, "en_PH" },
            { 0x4809, "en_SG" },
            { 0x1c09, "en_SA" },
            { 0x2c09, "en_TT" },
            { 0x809u, "en_GB" },
            { 0x409u, "en_US" },
            { 0x3009, "en_ZW" },
            { 0x425u, "et_EE" },
            { 0x438u, "fo_FO" },
            { 0x464u, "fil_PH" },
            { 0x40b, "fi_FI" },
            { 0x80cu, "fr_BE" },
            { 0xc0cu, "fr_CA" },
            { 0x40cu, "fr_FR" },
            { 0x140cu, "de_LU" },
            { 0x180cu, "fr_MC" },
            { 0x100cu, "fr_CH" },
            { 0x462, "fy_NL" },
            { 0x456u, "gl_ES" },
            { 0x437, "ka_GE" },
            { 0xc07u, "de_AT" },
            { 0x407u, "de_DE" },
            { 0x1407, "de_LI" },
            { 0x1007u, "de_LU" },
            { 0x807u, "de_CH" },
            { 0x408, "el_GR" },
            { 0x46f, "kl_GL" },
            { 0x447u, "gu_IN" },
            { 0x468, "ha_NG" },
            { 0x40d, "he_IL" },
            { 0x439, "hi_IN" },
            { 0x40eu, "hu_HU" },
            { 0x40f, "is_IS" },
            { 0x470, "ig_NG" },
            { 0x421, "id_ID" },
            { 0x85d, "iu_CA" },
            { 0x45d, "iu_CA" },
            { 0x83c, "ga_IE" },
            { 0x434, "xh_ZA" },
            { 0x435, "zu_ZA" },
            { 0x410, "it_IT" },
            { 0x810, "it_CH" },
            { 0x411, "ja_JP" },
            { 0x44b, "kn_IN" },
            { 0x43f, "kk_KZ" },
            { 0x453, "kh_KH" },
            { 0x486, "qut_GT" },
            { 0x487, "rw_RW" },
            { 0x457, "kok_IN" },
            { 0x412, "ko_KR" },
            { 0x440, "ky_KG" },
            { 0x454, "lo_LA" },
            { 0x426u, "lv_LV" },
            { 0x427, "lt_LT" },
            { 0x82e, "dsb_DE" },
            { 0x46e, "lb_LU" },
            { 0x42f, "mk_MK" },
            { 0x83e, "ms_BN" },
            { 0x43e, "ms_MY" },
            { 0x44c, "ml_IN" },
            { 0x43a, "mt_MT" },
            { 0x481, "mi_NZ" },
            { 0x47a, "arn_CL" },
            { 0x44e, "mr_IN" },
            { 0x47c, "moh_CA" },
            { 0x450, "mn_MN" },
            { 0x850, "mn_MN" },
            { 0x461, "ne_NP" },
            { 0x414, "no_NO" },
            { 0x814, "no_NO" },
            { 0x482, "oc_FR" },
            { 0x448, "or_IN" },
            { 0x463, "ps_AF" },
            { 0x429u, "fa_IR" },
            { 0x415u, "pl_PL" },
            { 0x816u, "pt_PT" },
            { 0x416u, "pt_BR" },
            { 0x446u, "pa_IN" },
            { 0x46b, "quz_BO" },
            { 0x86b, "quz_EC" },
            { 0xc6b, "quz_PE" },
            { 0x418u, "ro_RO" },
            { 0x417,  "rm_CH" },
            { 0x419u, "ru_RU" },
            { 0x243b, "smn_FI" },
            { 0x103b, "smj_NO" },
            { 0x143b, "smj_SE" },
            { 0xc3b, "se_FI" },
            { 0x43b, "se_NO" },
            { 0x83b, "se_SE" },
            { 0x203b, "sms_FI" },
            { 0x183b, "sma_NO" },
            { 0x1c3b, "sma_SE" },
            { 0x44f, "sa_IN" },
            { 0x7c1a, "sr" },
            { 0x1c1au, "sr_BA" },
            { 0x181a, "sr_BA" },
            { 0xc1a, "sr_CS" },
            { 0x81a, "sr_CS" },
            { 0x46c, "nso_ZA" },
            { 0x432, "tn_ZA" },
            { 0x45b, "si_LK" },
            { 0x41b, "sk_SK" },
            { 0x424, "sl_SI" },
            { 0x2c0a, "es_AR" },
            { 0x400au, "es_BO" },
            { 0x340a, "es_CL" },
            { 0x240au, "es_CO" },
            { 0x140a, "es_CR" },
            { 0x1c0a, "es_DO" },
            { 0x300a, "es_EC" },
            { 0x440a, "es_SV" },
            { 0x100a, "es_GT" },
            { 0x480a, "es_HN" },
            { 0x80au, "es_MX" },
            { 0x4c0a, "es_NI" },
            { 0x180a, "es_PA" },
            { 0x3c0au, "es_PY" },
            { 0x280a, "es_PE" },
            { 0x500a, "es_PR" },
            { 0xc0au, "es_ES" },
            { 0x40au, "es_ES" },
            { 0x540a, "es_US" },
            { 0x380au, "es_UY" },
            { 0x200au, "es_VE" },
            { 0x441u, "sw_KE" },
            { 0x81du, "sv_FI" },
            { 0x41du, "sv_SE" },
            { 0x45au, "syr_SY" },
            { 0x428u, "tg_TJ" },
            { 0x85f, "tzm_DZ" },
            { 0x449u, "ta_IN" },
            { 0x444u, "tt_RU" },
            { 0x44au, "te_IN" },
            { 0x41eu, "th_TH" },
            { 0x451, "bo_CN" },
            { 0x41fu, "tr_TR" },
            { 0x442u, "tk_TM" },
            { 0x422u, "uk_UA" },
            { 0x42e, "hsb_DE" },
            { 0x820u, "ur_IN" },
            { 0x420u, "ur_PK" },
            { 0x480, "ug_CN" },
            { 0x843, "uz_UZ" },
            { 0x443u, "uz_UZ" },
            { 0x42au, "vi_VN" },
            { 0x452, "cy_GB" },
            { 0x488, "wo_SN" },
            { 0x485, "sah_RU" },
            { 0x478, "ii_CN" },
            { 0x46au, "yo_NG" },
        };
    }

    /// <summary>
    /// Files to archive for this component; only LoadDesktop adds to it, at most one wallpaper file
    /// per Populate call, and GetSize and GetFiles read it.
    /// </summary>
    private readonly LinkedList<File> _files = [];

    /// <summary>
    /// Returns true once every loader has been attempted; individual failures are reported through
    /// AddException and the log, not through the return value.
    /// </summary>
    protected override bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
    {
        progressService.SetCurrentComponent(Name);
        // A single LocaleInfo feeds both LoadLocale and LoadLanguage, so its tables are built once
        // per Populate call.
        LocaleInfo locale = new();

        try
        {
            // Each loader sits in its own try/catch, so an exception such as a malformed registry
            // value in one area is logged with the user name and recorded by AddException, and the
            // loaders after it still run.
            LoadDesktop();
        }
        catch (Exception e)
        {
            Logging.Log("Exception loading {0}'s desktop: {1}", _username, e);
            AddException(e);
        }

        try
        {
            LoadLocale(locale);
        }
        catch (Exception e)
        {
            Logging.Log("Exception loading {0}'s locale: {1}", _username, e);
            AddException(e);
        }

        try
        {
            LoadLanguage(locale);
        }
        catch (Exception e)
        {
            Logging.Log("Exception loading {0}'s language: {1}", _username, e);
            AddException(e);
        }

        try
        {
            LoadKeyboardSettings();
        }
        catch (Exception e)
        {
            Logging.Log("Exception loading {0}'s keyboard settings: {1}", _username, e);
            AddException(e);
        }

        try
        {
            LoadMouseSettings();
        }
        catch (Exception e)
        {
            Logging.Log("Exception loading {0}'s mouse settings: {1}", _username, e);
            AddException(e);
        }

        try
        {
            LoadScreensaverSettings();
        }
        catch (Exception e)
        {
            Logging.Log("Exception loading {0}'s screensaver settings: {1}", _username, e);
            AddException(e);
        }

        try
        {
            LoadHomepage();
        }
        catch (Exception e)
        {
            Logging.Log("Exception loading {0}'s homepage: {1}", _username, e);
            AddException(e);
        }

        try
        {
            LoadUniversalAccess();
        }
        catch (Exception e)
        {
            Logging.Log("Exception loading {0}'s ua settings: {1}", _username, e);
            AddException(e);
        }

        try
        {
            LoadParentalControls();
        }
        catch (Exception e)
        {
            Logging.Log("Exception loading {0}'s parental control settings: {1}", _username, e);
            AddException(e);
        }
        
        try
        {
            LoadSavedWiFiNetworks();
        }
        catch (Exception e)
        {
            Logging.Log($"Exception getting saved Wi-Fi network profiles: {e}");
            AddException(e);
        }
        
        // Set after all loaders, so the root URL is recorded even when every loader failed; it
        // combines the user name with a "settings" segment.
        Attributes[KnownAttributes.RootUrl] = File.EncodedArchiveURLString(_username, ["settings"]);
        return true;
    }

    public override long GetSize()
    {
        // The sum is zero when no wallpaper was added and otherwise that one file's size.
        return _files.Sum(file => file.GetFileSize());
    }

    public override int GetCount()
    {
        // The count stays at one whatever the loaders found, unlike GetSize, which depends on
        // _files.
        return 1;
    }

    /// <summary>
    /// Returns the _files list itself rather than a copy.
    /// </summary>
    public override IEnumerable<File> GetFiles() => _files;

    /// <summary>
    /// Populate stores only the member name via ToString, so these numeric values matter only
    /// inside this class; the switch in LoadLocale translates registry numbers into them.
    /// </summary>
    internal enum CalendarType
    {
        Gregorian = 0,
        JapanImperial = 1,
        Taiwan = 2,
        KoreanTangun = 3,
        HijriLunar = 4,
        Thai = 5,
        Hebrew = 6,
        UmAlQura = 7,
    }

    /// <summary>
    /// Reads the wallpaper path from Control Panel\Desktop, skips wallpapers that look built in,
    /// and archives the remaining image, recording its archive path under "Desktop Picture Path".
    /// </summary>
    private void LoadDesktop()
    {
        RegistryKey key = Registry.CurrentUser?.OpenSubKey(@"Control Panel\Desktop");
        if (key == null)
        {
            return;
        }

        string path = (string)key.GetValue("WallPaper");
        // The unmodified path is kept because path is lowercased for the comparisons below, while
        // the file lookup at the end uses the original casing.
        string originalPath = path;
        if (path == null)
        {
            return;
        }

        // Lowercasing makes every Contains and StartsWith check below case-insensitive; the
        // expanded environment paths are lowercased too for the same reason.
        path = path.ToLower();


        const string wallpaperSourceKeyLocation = @"Software\Microsoft\Internet Explorer\Desktop\General";
        // get path to system wallpaper instead of external file on windows 8/10/11
        if (Environment.OSVersion.Version >= new Version(6, 1)
            && path.Contains(@"\roaming\microsoft\windows\themes\transcodedwallpaper.jpg"))

        {
            // The Desktop key is closed before the variable is reused for the Internet Explorer
            // key, which is then the one closed on the later exits.
            key.Close();
            key = Registry.CurrentUser.OpenSubKey(wallpaperSourceKeyLocation);
            if (key == null)
            {
                return;
            }

            // get path to desktop
            path = (string)key.GetValue("WallpaperSource", "");
            // WallpaperSource defaults to an empty string, which the check below treats as a
            // default background and skips. Only this lowercase copy changes here; the file
            // archived below still comes from originalPath.
            path = path.ToLower();
        }


        // don't transfer default backgrounds
        if (path.Equals("")
            || path.StartsWith(Environment.ExpandEnvironmentVariables("%windir%").ToLower())
            || path.StartsWith(Environment.ExpandEnvironmentVariables("%ProgramFiles%").ToLower())
            || path.StartsWith(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%").ToLower())
          || (Environment.OSVersion.Version >= new Version(6, 1)
            && path.Contains(@"users\public\pictures\sample pictures"))) // sample pictures are considered default
        {
            // A default background ends the method here, e.g. a path starting with the expanded,
            // lowercased %windir% returns without adding a file or attribute.
            key.Close();
            return;
        }

        // A null result leaves both the attribute and _files unchanged.
        File file = FileSystemFile.FileForOnDiskFile(originalPath);

        if (file != null)
        {

            Attributes["Desktop Picture Path"] = file.GetArchivePath();
            _files.AddLast(file);
        }

        key.Close();
    }

    /// <summary>
    /// Fills locale, number, currency, time, date, calendar and first-day-of-week attributes from
    /// Control Panel\International, using a default for each value the key lacks.
    /// </summary>
    private void LoadLocale(LocaleInfo info)
    {
        RegistryKey key = Registry.CurrentUser?.OpenSubKey(@"Control Panel\International");

        if (key == null)
        {
            return;
        }

        // get locale
        string locale = (string)key.GetValue("LocaleName");
        if (locale != null)
        {
            // LocaleName uses hyphens while the stored form uses underscores, so "en-US" becomes
            // "en_US", matching the style of the LocaleInfo tables.
            locale = locale.Replace("-", "_");
        }
        else
        {
            // Fallback when LocaleName is absent: the Locale value is read as hex and only its low
            // 16 bits are kept, e.g. "00010407" parses to 0x10407, masks to 0x407 and is then
            // looked up in LocaleStringMapping.
            try
            {
                string localehex = (string)key.GetValue("Locale");
                // Convert.ToUInt32 returns 0 for a null string and throws FormatException on
                // non-hex text; 0 has no table entry and the exception is swallowed by the empty
                // catch, so both cases end in the default set in finally.
                uint localeInt = Convert.ToUInt32(localehex, 16);
                localeInt &= 0xFFFF;
                if (info.LocaleStringMapping.ContainsKey(localeInt))
                {
                    locale = info.LocaleStringMapping[localeInt];
                }
            }
            catch
            {
                // empty
            }
            finally
            {
                // finally runs whether the lookup hit, missed or threw, so locale is never null
                // when stored; an unknown code leaves it null and it becomes "en_US" here.
                locale ??= "en_US";
            }
        }
        Attributes["User Locale"] = locale;

        object value;

        // numbers and currency
        value = key.GetValue("sDecimal", ".");
        // Each GetValue default applies only when the value is absent; the string cast expects a
        // string value, and a value of another kind throws InvalidCastException, which Populate
        // records.
        Attributes["Numerical Decimal Point"] = (string)value;
        
        value = key.GetValue("sThousand", ",");
        Attributes["Numerical Seperator"] = (string)value;

        value = key.GetValue("sMonDecimalSep", ".");
        Attributes["Currency Decimal Point"] = (string)value;

        value = key.GetValue("sMonThousandSep", ".");
        Attributes["Currency Seperator"] = (string)value;

        // time
        value = key.GetValue("sTimeFormat", "h:mm:ss tt");
        Attributes["Medium Time Format"] = (string)value;

        value = key.GetValue("sTime", ":");
        Attributes["Time Seperator"] = (string)value;

        //  AM / PM
        value = key.GetValue("s1159", "AM");
        Attributes["AM String"] = (string)value;

        value = key.GetValue("s2359", "PM");
        Attributes["PM String"] = (string)value;

        // date
        value = key.GetValue("sShortDate", "M/d/yyyy");
        Attributes["Short Date"] = (string)value;

        value = key.GetValue("sLongDate", "dddd, MMMM dd, yyyy");
        Attributes["Long Date"] = (string)value;

        // Convert.ToInt32 accepts the registry's string form as well as an integer, and an absent
        // value becomes 0, which the switch below sends to its default Gregorian arm.
        int calendarInt = Convert.ToInt32(key.GetValue("iCalendarType", 0));

        // The registry numbering is not the enum's numbering, so each value is translated here. 1
        // and 2 both mean Gregorian, and any unlisted value falls back to Gregorian.
        CalendarType calendarType = calendarInt switch
        {
            1 => CalendarType.Gregorian,
            2 => CalendarType.Gregorian,
            3 => CalendarType.JapanImperial,
            4 => CalendarType.Taiwan,
            5 => CalendarType.KoreanTangun,
            6 => CalendarType.HijriLunar,
            7 => CalendarType.Thai,
            8 => CalendarType.Hebrew,
            23 => CalendarType.UmAlQura,
            _ => CalendarType.Gregorian
        };
        Attributes["Calendar Type"] = calendarType.ToString();

        int startOfWeek = Convert.ToInt32(key.GetValue("iFirstDayOfWeek", 6));
        // The stored number is shifted by one and wrapped, e.g. the default 6 becomes (6 + 1) % 7
        // = 0 and a stored 0 becomes 1; the attribute is stored as an int, not a string.
        startOfWeek = (startOfWeek + 1) % 7; // vista's numbers upon which this relies are an extension of those from xp
        Attributes["First Day Of The Week"] = startOfWeek;

        key.Close();
    }

    /// <summary>
    /// Sets "User Language" only when a tag was found; otherwise the attribute is left unset rather
    /// than defaulted.
    /// </summary>
    private void LoadLanguage(LocaleInfo info)
    {
        string language = null;
        RegistryKey key = Registry.CurrentUser?.OpenSubKey(@"Control Panel\International");

        if (key != null)
        {
            // Only a string-kind sLanguage is matched; the name is lowercased and compared for
            // exact equality with each alias list in enumeration order, stopping at the first hit,
            // so "French" matches the "french" alias and yields "fr". GetValueKind throws when the
            // value is absent, and Populate records that.
            if (RegistryValueKind.String == key.GetValueKind("sLanguage"))
            {
                string languageName = ((string)key.GetValue("sLanguage")).ToLower();
                foreach (List<string> possibilities in info.LanguageStringMapping.Keys)
                {
                    if (possibilities.Contains(languageName))
                    {
                        language = info.LanguageStringMapping[possibilities];
                        break;
                    }
                }
            }
            key.Close();
        }
        // Fall back to PreferredUILanguages as Windows 7 does
        else
        {
            // This branch runs only when Control Panel\International cannot be opened at all; a
            // present key whose sLanguage matches nothing does not reach it.
            key = Registry.CurrentUser?.OpenSubKey(@"Control Panel\Desktop");
            if (key != null)
            {
                string[] preferredLanguages = (string[])key.GetValue("PreferredUILanguages", null);
                if (preferredLanguages != null)
                {
                    // Only the first preferred language is used, with hyphens turned into
                    // underscores, e.g. "de-DE" becomes "de_DE".
                    language = preferredLanguages[0].Replace("-", "_");
                }
                key.Close();
            }
        }
        if (language != null)
        {
            Attributes["User Language"] = language;
        }
    }

    /// <summary>
    /// Converts the keyboard delay and repeat rate into milliseconds and lists the preloaded
    /// keyboard layouts as BCP 47 tags.
    /// </summary>
    private void LoadKeyboardSettings()
    {
        RegistryKey key = Registry.CurrentUser?.OpenSubKey(@"Control Panel\Keyboard");
        if (key != null)
        {
            string value = (string)key.GetValue("KeyboardDelay", "1");
            // The delay is scaled in 250 ms steps: the default "1" gives (1 + 1) * 250 = 500, and
            // a stored "3" gives 1000.
            Attributes["Keyboard Delay Millis"] = (Convert.ToInt32(value) + 1) * 250;

            // keyboard repeat 
            value = (string)key.GetValue("KeyboardSpeed", "31");
            // Speed is mapped linearly with 31 as the fastest: "31" gives 500 - 467 = 33, "0"
            // gives 500, and "15" gives 500 - (int)(15 / 31.0 * 467.0) = 500 - 225 = 275.
            Attributes["Keyboard Repeat Millis"] = 500 - (int)((Convert.ToInt32(value) / 31.0) * 467.0);

            key.Close();
        }

        key = Registry.CurrentUser?.OpenSubKey(@"Keyboard Layout\Preload");
        if (key != null)
        {
            List<string> layouts = [];
            string layoutId;
            // Values are read as "1", "2", "3" and so on until the first missing number, so a gap
            // in the numbering ends the scan. Each hex string is turned into an integer and then
            // converted natively; layouts with no tag are dropped, and the list may be empty.
            for (int i = 1; (layoutId = (string)key.GetValue(i.ToString())) != null; i++)
            {
                string bcp47 = SMNativeUtilities.ConvertWindowsLocaleToBCP47(Others.HexStringToInt32(layoutId));
                if (bcp47 != null)
                {
                    layouts.Add(bcp47);
                }
            }
            Attributes["Keyboard Layouts"] = layouts;
        }
    }

    /// <summary>
    /// Records whether the buttons are swapped and the double-click time, both from Control
    /// Panel\Mouse.
    /// </summary>
    private void LoadMouseSettings()
    {
        RegistryKey key = Registry.CurrentUser?.OpenSubKey(@"Control Panel\Mouse");
        if (key == null)
        {
            return;
        }

        // The stored value is compared with the string "1", so only a string value of exactly "1"
        // counts as left-handed; an absent value takes the "0" default and gives false.
        Attributes["Mouse Is Left Handed"] = key.GetValue("SwapMouseButtons", "0")?.Equals("1") == true;

        string value = (string)key.GetValue("DoubleClickSpeed", "500");
        // The default "500" is stored as the int 500; a non-numeric string throws and Populate
        // records it.
        Attributes["Mouse Double Click"] = Convert.ToInt32(value);
        key.Close();
    }

    private void LoadScreensaverSettings()
    {
        RegistryKey key = Registry.CurrentUser?.OpenSubKey(@"Control Panel\Desktop");
        if (key == null)
        {
            return;
        }

        // Both flags use the same exact string "1" test as the mouse setting, so an absent or
        // other value yields false.
        Attributes["Screen Saver Active"] = key.GetValue("ScreenSaveActive", "0")?.Equals("1") == true;
        Attributes["Screen Saver Locks"] = key.GetValue("ScreenSaverIsSecure", "0")?.Equals("1") == true;

        string value = (string)key.GetValue("ScreenSaveTimeOut", "600");
        // The timeout is stored as the parsed integer, 600 when the value is absent.
        Attributes["Screen Saver Start Wait"] = Convert.ToInt32(value);
        key.Close();
    }

    /// <summary>
    /// Picks the homepage reader by the default browser's executable name; an unknown or missing
    /// browser leaves homepage null, so only a log line is written and no attribute is set.
    /// </summary>
    private void LoadHomepage()
    {
        string defaultBrowser = DefaultWebBrowserForUser()?.ToLower();
        string homepage = null;
        
        // defaultBrowser can be null or an empty string; neither matches a case, so both leave
        // homepage null.
        switch (defaultBrowser)
        {
            case "iexplore":
                homepage = GetInternetExplorerHomepage();
                break;
            
            case "msedge":
                homepage = GetEdgeHomepage();
                break;
            
            case "chrome":
                homepage = GetChromeHomepage();
                break;
            
            case "safari":
                homepage = GetSafariHomepage();
                break;
            
            case "firefox":
                homepage = GetFirefoxHomepage();
                break;
        }

        if (homepage != null)
        {
            Attributes["Browser Homepage"] = homepage;
            Logging.Log("Got homepage from " + defaultBrowser + ": " + homepage);
        }
        else
        {
            Logging.Log("Homepage not set for " + defaultBrowser);
        }
    }
    
    /// <summary>
    /// Finds the ProgId chosen for https links, then that ProgId's open command, and returns the
    /// executable's file name without ".exe"; null is returned if either registry value is missing.
    /// </summary>
    public static string DefaultWebBrowserForUser()
    {
        var userChoice = Registry.CurrentUser?.OpenSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
        var progId = (string)userChoice?.GetValue("ProgId");
        if (progId == null)
        {
            return null;
        }

        var commandKey = Registry.ClassesRoot.OpenSubKey($@"{progId}\shell\open\command");
        // The open command key's default value holds the full command line. In the regex below the
        // greedy leading .* backtracks to the last backslash followed by a name ending in ".exe",
        // so the example command yields "chrome"; when nothing matches, Groups[1].Value is an
        // empty string rather than null.
        var command = (string)commandKey?.GetValue("");
        if (command == null)
        {
            return null;
        }

        //<command> = "C:\Program Files (x86)\Google\Chrome\Application\chrome.exe" -- "%1"
        return Regex.Match(command, @".*\\(.*)\.exe.*").Groups[1].Value;
    }

    /// <summary>
    /// Reads the "Start Page" value; null when either the key or the value is absent.
    /// </summary>
    private string GetInternetExplorerHomepage()
    {
        RegistryKey subKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\Main");
        string homepage = null;
        if (subKey != null)
        {
            homepage = (string)subKey?.GetValue("Start Page");
            subKey.Close();
        }
        return homepage;
    }
    
    private static string GetEdgeHomepage()
    {
        return GetChromiumHomepage(@"Microsoft\Edge");
    }

    private static string GetChromeHomepage()
    {
        return GetChromiumHomepage(@"Google\Chrome");
    }

    /// <summary>
    /// Reads the Default profile's "Secure Preferences" JSON under the running process's local
    /// application data folder and returns its top-level "homepage" string. A missing file or
    /// property gives null, and a property that is not a JSON string or null makes GetString throw.
    /// Edge and Chrome differ only in relativePath.
    /// </summary>
    private static string GetChromiumHomepage(string relativePath)
    {
        string localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string securePreferencesPath = $@"{localAppDataPath}\{relativePath}\User Data\Default\Secure Preferences";
        if (!System.IO.File.Exists(securePreferencesPath))
        {
            return null;
        }

        JsonDocument document = JsonDocument.Parse(System.IO.File.ReadAllText(securePreferencesPath));
        if (document.RootElement.TryGetProperty("homepage", out JsonElement homepage))
        {
            return homepage.GetString();
        }
        return null;
    }

    /// <summary>
    /// Reads the preferences plist from the roaming application data folder; null is returned when
    /// the file is missing, its root is not a Dictionary&lt;object, object&gt;, or it has no
    /// "HomePage" entry. The final cast throws if HomePage holds something other than a string.
    /// </summary>
    private static string GetSafariHomepage()
    {
        string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        
        string safariPrefsFilePath = $@"{appDataPath}\Apple Computer\Preferences\com.apple.Safari.plist";
        if (!System.IO.File.Exists(safariPrefsFilePath))
        {
            return null;
        }

        Dictionary<object, object> dict = PListDeserialization.Deserialize(System.IO.File.ReadAllBytes(safariPrefsFilePath)) as Dictionary<object, object>;
        if (dict == null)
        {
            return null;
        }

        if (dict.TryGetValue("HomePage", out object homePage))
        {
            return (string)homePage;
        }

        return null;
    }

    /// <summary>
    /// Uses the first profile flagged IsDefault and scans its prefs.js line by line, returning the
    /// value from the first line that matches the whole-line user_pref pattern; null if no profile
    /// is default or no line matches.
    /// </summary>
    private static string GetFirefoxHomepage()
    {
        FirefoxProfile defaultProfile = FirefoxUtil.GetProfiles().FirstOrDefault(m => m.IsDefault);

        if (defaultProfile == null)
        {
            return null;
        }

        // OpenRead throws when the profile has no prefs.js, and the exception surfaces in Populate
        // as a homepage failure.
        using var fileStream = System.IO.File.OpenRead($@"{defaultProfile.Path}\prefs.js");
        using var streamReader = new StreamReader(fileStream);
        while (!streamReader.EndOfStream)
        {
            var stringToParse = streamReader.ReadLine();
            // The anchors require the whole line to be that single call, the dots in the
            // preference name match any character, and the greedy group runs to the last quote
            // before ");", so a line whose quoted value is a|b yields "a|b".
            Match match = Regex.Match(stringToParse, @"^user_pref\(""browser.startup.homepage"", ""(.*)""\);$");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Sets zoom, narrator, high contrast and sound-flash flags, writing false for zoom, narrator
    /// and flash whenever their keys or entries are absent.
    /// </summary>
    private void LoadUniversalAccess()
    {
        RegistryKey uaKey = Registry.CurrentUser?.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Accessibility");
        
        RegistryKey visibleAlertKey = Registry.CurrentUser?.OpenSubKey(@"Control Panel\Accessibility\SoundSentry");
        
        bool zoomEnabled = false;
        bool voiceOverEnabled = false;
        if (uaKey != null)
        {
            string config = (string)uaKey.GetValue("Configuration", "");
            // Configuration is a comma-separated list compared case-insensitively but without
            // trimming, so "magnifierpane,narrator" sets both flags, while "magnifierpane,
            // narrator" sets only zoom because of the leading space.
            string[] configValues = config.Split(',');
            foreach (string value in configValues)
            {
                if (value.Equals("magnifierpane", StringComparison.CurrentCultureIgnoreCase))
                {
                    zoomEnabled = true;
                }
                else if (value.Equals("narrator", StringComparison.CurrentCultureIgnoreCase))
                {
                    voiceOverEnabled = true;
                }
            }
        }

        Attributes["Zoom Enabled"] = zoomEnabled;
        Attributes["VoiceOver Active"] = voiceOverEnabled;
        Attributes["High Contrast Active"] = SMNativeUtilities.IsHighContrastEnabled();

        bool visibleAlertsOn = false;
        if (visibleAlertKey != null)
        {
            string flags = (string)visibleAlertKey.GetValue("Flags", "0");
            // Only bit 0 of Flags is tested, e.g. "1" and "3" turn the flag on while "2" does not;
            // a non-numeric string throws and Populate records it.
            if ((Convert.ToInt32(flags) & 1) != 0)
            {
                visibleAlertsOn = true;
            }
        }

        Attributes["Flash screen on alert sound"] = visibleAlertsOn;
    }

    /// <summary>
    /// Reads machine-wide parental-control settings for userId, returning early at each missing key
    /// or disabled switch, so the later attributes are set only when every earlier step got
    /// through.
    /// </summary>
    private void LoadParentalControls()
    {
        const string parentalControlsKeyPathTemplate = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Parental Controls\Users\{0}";
        // The userId fills the last segment of the key path.
        string keyPath = string.Format(parentalControlsKeyPathTemplate, _userId);
        RegistryKey parentalControlsKey = Registry.LocalMachine?.OpenSubKey(keyPath);
        
        if (parentalControlsKey == null)
        {
            return;
        }
        
        // Any non-zero value counts as on; an absent value defaults to 0 and returns without
        // setting any attribute, so "Parental Controls Enabled" is only ever written as true.
        int value = Convert.ToInt32(parentalControlsKey.GetValue("Parental Controls On", 0));
        if (value == 0)
        {
            // no parental controls
            return;
        }
        
        Attributes["Parental Controls Enabled"] = true;

        RegistryKey webConfigKey = parentalControlsKey.OpenSubKey("Web");
        if (webConfigKey == null)
        {
            // There don't seem to be any subkeys in the parental controls path that don't exist unless there is no
            // configuration set.
            return;
        }
        
        // Should any website filtering settings be added, the state will be checked here.
        bool filter = Convert.ToInt32(webConfigKey.GetValue("Filter On", 0)) != 0;
        Attributes["Filter Web Content"] = filter;

        if (filter)
        {
            // Level defaults to 3 when absent; only level 1 sets "Browse Whitelist Only", and no
            // attribute records the other levels.
            int level = Convert.ToInt32(webConfigKey.GetValue("Filter Level", 3));
            if (level == 1)
            {
                Attributes["Browse Whitelist Only"] = true;
            }
        }

        RegistryKey whitelistBlacklistKey = webConfigKey.OpenSubKey("Overrides");
        if (whitelistBlacklistKey == null)
        {
            return;
        }

        List<string> whitelist = [];
        List<string> blacklist = [];

        // Each value name under Overrides is a URL, and its data selects the list: 1 adds it to
        // the whitelist, 2 to the blacklist, and anything else is only logged. Both lists are
        // stored even when empty, but only when Overrides exists.
        string[] whitelistBlacklistValueNames = whitelistBlacklistKey.GetValueNames();
        foreach (string url in whitelistBlacklistValueNames)
        {
            int action = Convert.ToInt32(whitelistBlacklistKey.GetValue(url));
            if (action == 1)
            {
                whitelist.Add(url);
            }
            else if (action == 2)
            {
                blacklist.Add(url);
            }
            else
            {
                Logging.Log("Found unknown value in parental control white / blacklist: {0}", action);
            }
        }

        Attributes["Browser Whitelist"] = whitelist;
        Attributes["Browser Blacklist"] = blacklist;
    }
    
    /// <summary>
    /// The profile sequence stays lazy until ToList, so enumerating, parsing each profile's XML and
    /// converting it to a dictionary all happen inside Populate's try block, and any exception from
    /// those steps reaches its catch.
    /// </summary>
    private void LoadSavedWiFiNetworks()
    {
        WlanUtility wlanUtility = new(Analytics.Client);
        Attributes["Saved Wi-Fi Profiles"] = wlanUtility.GetSavedProfiles() // Lazy collection of saved profiles
            .Select(WiFiProfile.FromXml)                                    // Select profile information as WiFiProfile
            .Select(SystemMigration.Data.Serialization.DictionaryConverter.FromObject) // Convert into dictionary for transfer
            .ToList();                                                      // Enumerate collection into a list
    }
}

/*
 * Reads Firefox's profiles.ini from the roaming application-data folder and lazily yields one
 * FirefoxProfile per numbered Profile section. A profile is marked default when its Path equals
 * the Default value of the section whose name matches the Install pattern. Sections missing Path
 * or IsRelative are skipped, and nothing is yielded when the ini file cannot be loaded.
 */
using System.Text.RegularExpressions;
using DrasaZa;

namespace SystemMigration.Core;

public static class FirefoxUtil
{
    public static IEnumerable<FirefoxProfile> GetProfiles()
    {
        var firefoxFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox");
        var ini = new INIFile();
        if (!ini.InitWithPath(Path.Combine(firefoxFolderPath, "profiles.ini")))
        {
            yield break;
        }

        string? defaultProfilePath = null;
        var installSectionKey = ini.GetKeyForSectionMatchingPattern(new Regex("^Install.*$"));
        if (installSectionKey is not null)
        {
            defaultProfilePath = ini.ValueForKeyInSection("Default", installSectionKey);
        }

        // Sections are read as Profile0, Profile1 and so on until the first missing number. With
        // Profile0, Profile1 and Profile3 present, only the first two are read.
        var index = 0;
        while (true)
        {
            var sectionTitle = $"Profile{index}";
            if (!ini.HasSection(sectionTitle))
            {
                break;
            }

            var path = ini.ValueForKeyInSection("Path", sectionTitle);
            var isRelative = ini.ValueForKeyInSection("IsRelative", sectionTitle);
            if (path is null || isRelative is null)
            {
                index++;
                continue;
            }

            // The comparison runs before slashes are converted, because the Default value holds
            // the ini's forward-slash form. For example, "Profiles/x" becomes "Profiles\x" on
            // Windows and, when IsRelative is nonzero, is joined onto the Firefox folder.
            var isDefault = (path == defaultProfilePath);
            path = path.Replace('/', Path.DirectorySeparatorChar);
            if (Convert.ToInt32(isRelative) != 0)
            {
                path = Path.Combine(firefoxFolderPath, path);
            }

            yield return new FirefoxProfile(path, isDefault);

            index++;
        }
    }
}

public class FirefoxProfile
{
    public string Path { get; }
    public bool IsDefault { get; }

    public FirefoxProfile(string path, bool isDefault)
    {
        Path = path;
        IsDefault = isDefault;
    }
}

/*
 * Tests the plist reader and writer, the INI parser and the folder sizer from the DrasaZa
 * namespace. One test round-trips a dictionary through an XML plist, one reads binary plists from
 * fixed bytes, one parses an INI file written to a temporary path, and one sizes a small temporary
 * folder tree. Each test builds its own input, so the tests share no state and can run in any
 * order.
 */
using System.Text.RegularExpressions;
using DrasaZa;

namespace SystemMigration.Analytics.Tests;

public class DrasaZaTests
{
    [Fact]
    public void XmlPlistRoundTripsDictionariesArraysAndScalars()
    {
        var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        var plist = new Dictionary<string, object>
        {
            ["name"] = "Jane & <Co>",
            ["count"] = 42L,
            ["enabled"] = true,
            ["when"] = when,
            ["data"] = new byte[] { 1, 2, 3 },
            ["items"] = new object[] { "a", new Dictionary<string, object> { ["depth"] = 2L } },
        };

        // The value goes out as bytes and comes back as Dictionary<string, object> with object[]
        // arrays. The binary plists below come back as Dictionary<object, object> with
        // List<object> arrays, and the casts in each test depend on that difference.
        var read = (Dictionary<string, object>)PListDeserialization.Deserialize(PListSerialization.SerializeToBytes(plist));

        Assert.Equal("Jane & <Co>", read["name"]);
        Assert.Equal(42L, read["count"]);
        Assert.Equal(true, read["enabled"]);
        // Only the instant is compared: the value read back is converted to UTC first, so a reader
        // that hands back local time still equals the UTC value written.
        Assert.Equal(when, ((DateTime)read["when"]).ToUniversalTime());
        // xUnit compares the two byte arrays element by element, not by reference.
        Assert.Equal(new byte[] { 1, 2, 3 }, read["data"]);
        var items = (object[])read["items"];
        Assert.Equal("a", items[0]);
        Assert.Equal(2L, ((Dictionary<string, object>)items[1])["depth"]);
    }

    [Fact]
    public void BinaryPlistIsReadWithUnsignedIntegersAndFourByteReals()
    {
        // {"name":"Jane","count":40000,"big":5000000000,"ok":true,"list":["a",1]} written as a binary plist.
        byte[] bytes = Convert.FromBase64String("YnBsaXN0MDDVAQIDBAUGBwgLDFNiaWdVY291bnRUbGlzdFRuYW1lUm9rEwAAAAEqBfIAEZxAogkKUWEQAVRKYW5lCQgTFx0iJyozNjk7PUIAAAAAAAABAQAAAAAAAAANAAAAAAAAAAAAAAAAAAAAQw==");

        // A binary plist's top dictionary has object keys, so string lookups still work through
        // object equality.
        var read = (Dictionary<object, object>)PListDeserialization.Deserialize(bytes);

        Assert.Equal("Jane", read["name"]);
        // Both integers come back as long, whatever width they were stored in, including the one
        // that needs more than 32 bits.
        Assert.Equal(40000L, read["count"]);
        Assert.Equal(5000000000L, read["big"]);
        Assert.Equal(true, read["ok"]);
        Assert.Equal(new object[] { "a", 1L }, (List<object>)read["list"]);

        // [1.5, 7] with 1.5 as a 4-byte real.
        bytes = Convert.FromBase64String("YnBsaXN0MDCiAQIiP8AAABAHCAsQAAAAAAAAAQEAAAAAAAAAAwAAAAAAAAAAAAAAAAAAABI=");
        // The 4-byte real is widened to a double. 1.5 is exact in single precision, so the
        // equality holds without a tolerance.
        Assert.Equal(new object[] { 1.5, 7L }, (List<object>)PListDeserialization.Deserialize(bytes));
    }

    [Fact]
    public void IniFileReadsSectionsAndKeys()
    {
        // GetTempFileName creates an empty file, which the next line overwrites.
        string path = Path.GetTempFileName();
        // The text covers a key before any section, spaces around "=", a double-quoted value
        // holding an apostrophe, and a section name with a prefix for the pattern lookup.
        File.WriteAllText(path, "top=1\n[Profile0]\nName=default\nPath = Profiles/abc.default\nLabel=\"Bob's Files\"\n[Install4F96]\nDefault=Profiles/xyz\n");
        var ini = new INIFile();

        Assert.True(ini.InitWithPath(path));
        Assert.Equal("1", ini.ValueForKeyInSection("top", INIFile.NoSectionSectionName));
        Assert.Equal("Profiles/abc.default", ini.ValueForKeyInSection("Path", "Profile0"));
        // The surrounding double quotes are stripped and the inner apostrophe is kept.
        Assert.Equal("Bob's Files", ini.ValueForKeyInSection("Label", "Profile0"));
        // A section that is not in the file gives null instead of throwing.
        Assert.Null(ini.ValueForKeyInSection("Path", "Profile9"));
        // The lookup returns the name of the section whose name matches the regex, here the one
        // starting with "Install".
        Assert.Equal("Install4F96", ini.GetKeyForSectionMatchingPattern(new Regex("^Install")));
        // A missing file makes InitWithPath return false instead of throwing.
        Assert.False(new INIFile().InitWithPath(path + ".missing"));
    }

    [Fact]
    public void FileSizerAddsNestedFolders()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(root, "a.bin"), new byte[10]);
        Directory.CreateDirectory(Path.Combine(root, "sub", "deeper"));
        File.WriteAllBytes(Path.Combine(root, "sub", "deeper", "b.bin"), new byte[20]);

        // 10 bytes at the top plus 20 bytes two folders down gives 30. The sizer walks nested
        // folders, and a folder with no files of its own, such as "sub", adds nothing.
        Assert.Equal(30, FileSizer.SizeForPath(root));
        // A path that does not exist sizes as 0 instead of throwing.
        Assert.Equal(0, FileSizer.SizeForPath(Path.Combine(root, "missing")));
    }
}

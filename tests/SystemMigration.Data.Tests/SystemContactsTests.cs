/*
 * Tests the provider that turns .contact XML files from a folder tree into contact models. The
 * first test writes a valid file at the top level, a valid file in a subfolder and a truncated
 * file. It reads them with the TZ variable pointing at a zone west of UTC, then checks the label
 * mapping and the plist written from the first contact. The second test checks that a photo URL
 * naming an absent file costs only the picture. Both tests join a collection that xUnit runs apart
 * from all other collections, because the first one changes the process-wide TZ variable.
 */
using SystemMigration.Data.Providers.SystemContacts;

namespace SystemMigration.Data.Tests;

/// <summary>
/// With DisableParallelization, xUnit runs this collection on its own, so no test elsewhere sees
/// the changed TZ while it is set.
/// </summary>
[CollectionDefinition("Local time zone", DisableParallelization = true)]
public class LocalTimeZoneCollection
{
}

// .contact files under the Contacts folder, read here with the local time zone west of UTC.
[Collection("Local time zone")]
public class SystemContactsTests
{
    /// <summary>
    /// The source labels differ from the expected model labels: Cellular becomes Mobile, Fax plus
    /// Business becomes "Business Fax", Preferred becomes Primary, Personal becomes Home, and
    /// wab:Spouse becomes Spouse. The birthday is midnight UTC on 6 May. In New York that is 20:00
    /// on 5 May, yet the plist must show day 6, so the date has to be read without shifting it into
    /// the local zone.
    /// </summary>
    private const string Ann = """
        <?xml version="1.0" encoding="UTF-8"?>
        <c:contact c:Version="1" xmlns:c="http://schemas.microsoft.com/Contact">
          <c:NameCollection><c:Name><c:GivenName>Ann</c:GivenName><c:FamilyName>Lee</c:FamilyName></c:Name></c:NameCollection>
          <c:PhoneNumberCollection>
            <c:PhoneNumber><c:Number>555-1</c:Number><c:LabelCollection><c:Label>Cellular</c:Label></c:LabelCollection></c:PhoneNumber>
            <c:PhoneNumber><c:Number>555-2</c:Number><c:LabelCollection><c:Label>Fax</c:Label><c:Label>Business</c:Label></c:LabelCollection></c:PhoneNumber>
          </c:PhoneNumberCollection>
          <c:EmailAddressCollection><c:EmailAddress><c:Address>ann@home.example</c:Address><c:LabelCollection><c:Label>Preferred</c:Label></c:LabelCollection></c:EmailAddress></c:EmailAddressCollection>
          <c:PhysicalAddressCollection><c:PhysicalAddress><c:Locality>Springfield</c:Locality><c:LabelCollection><c:Label>Personal</c:Label></c:LabelCollection></c:PhysicalAddress></c:PhysicalAddressCollection>
          <c:DateCollection><c:Date><c:Value>1980-05-06T00:00:00Z</c:Value><c:LabelCollection><c:Label>wab:Birthday</c:Label></c:LabelCollection></c:Date></c:DateCollection>
          <c:PersonCollection><c:Person><c:FormattedName>Bo</c:FormattedName><c:LabelCollection><c:Label>wab:Spouse</c:Label></c:LabelCollection></c:Person></c:PersonCollection>
        </c:contact>
        """;

    [Fact]
    public void ContactFilesInSubfoldersAreReadAndABrokenOneIsSkipped()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "Ann Lee.contact"), Ann);
        // This content is not well-formed XML. The expected result holds only Ann and Bob, so the
        // unreadable file is dropped and enumeration goes on.
        File.WriteAllText(Path.Combine(folder, "Broken.contact"), "<c:contact");
        // Bob sits one folder down, so his presence proves the provider searches subfolders; the
        // expected order puts him after Ann.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Work")).FullName, "Bob.contact"),
            """<c:contact xmlns:c="http://schemas.microsoft.com/Contact"><c:NameCollection><c:Name><c:GivenName>Bob</c:GivenName></c:Name></c:NameCollection></c:contact>""");

        var timeZone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        // ClearCachedData drops the cached local zone, so it is looked up again under the new TZ
        // value.
        TimeZoneInfo.ClearCachedData();
        List<Models.Contact> contacts;
        try
        {
            // ToList forces every file to be read inside the try, while TZ still holds New York;
            // lazy enumeration after the finally block would see the restored zone.
            contacts = new SystemContactDataProvider(folder).EnumerateItems(CancellationToken.None).ToList();
        }
        finally
        {
            // Restores the earlier value; if TZ was unset before, passing null removes it again.
            // The cache is then cleared so later code sees the real zone.
            Environment.SetEnvironmentVariable("TZ", timeZone);
            TimeZoneInfo.ClearCachedData();
        }

        Assert.Equal(new[] { "Ann", "Bob" }, contacts.Select(c => c.GivenName));
        var a = contacts[0];
        // Phones come first, then emails, then relations, each formatted as label and value. This
        // one check covers the whole label mapping for Ann.
        Assert.Equal(new[] { "Mobile 555-1", "Business Fax 555-2", "Primary ann@home.example", "Spouse Bo" },
            a.PhoneNumbers.Concat(a.EmailAddresses).Concat(a.ContactRelations).Select(v => v.Label + " " + v.Value));
        Assert.Equal("Home Springfield", a.PostalAddresses[0].Label + " " + a.PostalAddresses[0].Value.City);

        // The contacts plist ContactsComponent writes.
        var plist = Plist.RoundTrip(a);
        // Plist integers come back as long, so the birthday parts are compared as 1980L, 5L and
        // 6L.
        Assert.Equal((1980L, 5L, 6L), (plist.At("Birthday", "Year"), plist.At("Birthday", "Month"), plist.At("Birthday", "Day")));
        Assert.Equal(("Business Fax", "555-2"), (plist.At("PhoneNumbers", 1, "Label"), plist.At("PhoneNumbers", 1, "Value")));
        // Ann has no note, so the written plist must leave out the Note key rather than store an
        // empty one.
        Assert.False(plist.ContainsKey("Note"));
    }

    [Fact]
    public void AContactWhosePhotoFileIsGoneKeepsItsOtherData()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var photo = Path.Combine(folder, "moved.jpg");
        // The photo path is inside the temp folder, but no file is ever written there.
        File.WriteAllText(Path.Combine(folder, "Cy.contact"), $$"""
            <c:contact xmlns:c="http://schemas.microsoft.com/Contact">
              <c:NameCollection><c:Name><c:GivenName>Cy</c:GivenName></c:Name></c:NameCollection>
              <c:PhotoCollection><c:Photo><c:Url>{{photo}}</c:Url></c:Photo></c:PhotoCollection>
              <c:PhoneNumberCollection><c:PhoneNumber><c:Number>555-3</c:Number><c:LabelCollection><c:Label>Cellular</c:Label></c:LabelCollection></c:PhoneNumber></c:PhoneNumberCollection>
            </c:contact>
            """);

        var cy = Assert.Single(new SystemContactDataProvider(folder).EnumerateItems(CancellationToken.None));

        // ImageData is null because the photo cannot be read, while the name and phone number
        // still come through.
        Assert.Equal(("Cy", "555-3", null), (cy.GivenName, cy.PhoneNumbers.Single().Value, cy.ImageData));
    }
}

/*
 * Fills the app's own Windows contact, appointment and mail stores through the WinRT managers,
 * then reads them back through the three Windows providers. The tests check how each store value
 * maps onto the models. For contacts that covers labels, dates and the picture. For calendars it
 * covers UTC times, reminders, recurrence, exceptions and attendees. For mail it covers the folder
 * tree, recipients, body and attachment. The Data helper turns a byte array into the stream
 * reference WinRT expects for a display picture, a message body or an attachment.
 */
using System.Text;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers.Windows;
using Windows.ApplicationModel.Appointments;
using Windows.ApplicationModel.Contacts;
using Windows.ApplicationModel.Email;
using Windows.ApplicationModel.UserDataAccounts;
using Windows.Storage.Streams;
using Contact = Windows.ApplicationModel.Contacts.Contact;

namespace SystemMigration.Data.Tests;

// The Windows People, Calendar and Mail stores filled as a Windows app fills them, read by the providers.
public class WindowsTests
{
    /// <summary>
    /// Wraps the bytes in a MemoryStream and exposes it as a random-access stream, which the
    /// contact picture, the email body and the attachment all take.
    /// </summary>
    private static IRandomAccessStreamReference Data(byte[] bytes) => RandomAccessStreamReference.CreateFromStream(new MemoryStream(bytes).AsRandomAccessStream());

    [Fact]
    public async Task PeopleKeepTheirLabelsDatesAndPicture()
    {
        var list = await (await ContactManager.RequestStoreAsync(ContactStoreAccessType.AppContactsReadWrite)).CreateContactListAsync("Friends");
        // The picture bytes 1, 2, 3 are 0x010203, which is "AQID" in Base64; that is the ImageData
        // value asserted later.
        var ann = new Contact { Name = "Ann Lee", FirstName = "Ann", LastName = "Lee", SourceDisplayPicture = Data(new byte[] { 1, 2, 3 }) };
        ann.Phones.Add(new ContactPhone { Number = "555-1", Kind = ContactPhoneKind.Mobile });
        // A description overrides the kind in the label: this phone comes out as "Desk" rather
        // than a work label.
        ann.Phones.Add(new ContactPhone { Number = "555-2", Kind = ContactPhoneKind.Work, Description = "Desk" });
        // An email with no kind set comes out labelled "Personal".
        ann.Emails.Add(new ContactEmail { Address = "ann@home.example" });
        ann.Websites.Add(new ContactWebsite { RawValue = "https://ann.example" });
        // A birthday without a year becomes the Birthday property, with a null Year and month 5,
        // day 6.
        ann.ImportantDates.Add(new ContactDate { Kind = ContactDateKind.Birthday, Month = 5, Day = 6 });
        // Only the birthday goes into Birthday. The anniversary lands in Dates with its full
        // 2010-6-1 value.
        ann.ImportantDates.Add(new ContactDate { Kind = ContactDateKind.Anniversary, Year = 2010, Month = 6, Day = 1 });
        ann.JobInfo.Add(new ContactJobInfo { CompanyName = "Acme" });
        // The Child relationship becomes the label of the relation whose value is "Bo".
        ann.SignificantOthers.Add(new ContactSignificantOther { Name = "Bo", Relationship = ContactRelationship.Child });
        await list.SaveContactAsync(ann);
        // Bob has no picture, so his ImageData must be null.
        await list.SaveContactAsync(new Contact { Name = "Bob", FirstName = "Bob" });

        var contacts = new WindowsContactsDataProvider().EnumerateItems(CancellationToken.None).ToList();

        Assert.Equal(new[] { "Ann", "Bob" }, contacts.Select(c => c.GivenName));
        var a = contacts[0];
        Assert.Equal(new[] { "Mobile 555-1", "Desk 555-2", "Personal ann@home.example", "Website https://ann.example", "Child Bo" },
            a.PhoneNumbers.Concat(a.EmailAddresses).Concat(a.UrlAddresses).Concat(a.ContactRelations).Select(v => v.Label + " " + v.Value));
        Assert.Equal((null, 5, 6), (a.Birthday.Year, a.Birthday.Month, a.Birthday.Day));
        Assert.Equal("Anniversary 2010-6-1", $"{a.Dates.Single().Label} {a.Dates[0].Value.Year}-{a.Dates[0].Value.Month}-{a.Dates[0].Value.Day}");
        Assert.Equal(("Acme", "AQID", null), (a.OrganizationName, a.ImageData, contacts[1].ImageData));
    }

    [Fact]
    public async Task ASeriesKeepsItsRuleExceptionsReminderAndInvitees()
    {
        var store = await AppointmentManager.RequestStoreAsync(AppointmentStoreAccessType.AppCalendarsReadWrite);
        var calendar = await store.CreateAppointmentCalendarAsync("Family");
        // This calendar stays empty. The provider returns a single calendar, so a calendar with no
        // appointments is not listed.
        await store.CreateAppointmentCalendarAsync("Empty");
        // 18:00 at +01:00 is 17:00 UTC, so the expected start is 17:00 and, after 90 minutes, the
        // expected end is 18:30, both with Kind Utc.
        var start = new DateTimeOffset(2024, 3, 12, 18, 0, 0, TimeSpan.FromHours(1));
        var club = new Appointment
        {
            Subject = "Book club", StartTime = start, Duration = TimeSpan.FromMinutes(90), Reminder = TimeSpan.FromMinutes(15), BusyStatus = AppointmentBusyStatus.OutOfOffice,
            Recurrence = new AppointmentRecurrence { Unit = AppointmentRecurrenceUnit.MonthlyOnDay, DaysOfWeek = AppointmentDaysOfWeek.Tuesday, WeekOfMonth = AppointmentWeekOfMonth.Second, Until = start.AddYears(1) },
        };
        club.Invitees.Add(new AppointmentInvitee { DisplayName = "Ann", Address = "ann@home.example", Response = AppointmentParticipantResponse.Accepted });
        club.Invitees.Add(new AppointmentInvitee { DisplayName = "Library", Role = AppointmentParticipantRole.Resource });
        await calendar.SaveAppointmentAsync(club);
        // 28 days after the start is 9 April, the second Tuesday of April. Moving it one hour
        // gives an exception with original time 17:00 UTC and new start 18:00.
        var moved = await calendar.GetAppointmentInstanceAsync(club.LocalId, start.AddDays(28));
        moved.StartTime = moved.StartTime.AddHours(1);
        await calendar.SaveAppointmentAsync(moved);
        // 63 days after the start is 14 May, the second Tuesday of May. Deleting it gives an
        // exception flagged as deleted with no updated event.
        await calendar.DeleteAppointmentInstanceAsync(club.LocalId, start.AddDays(63));
        // This second event is all-day and canceled, so it maps to EventStatus.Canceled with no
        // recurrence rules. It brings EventCount to 2.
        await calendar.SaveAppointmentAsync(new Appointment { Subject = "Dentist", StartTime = start, AllDay = true, IsCanceledMeeting = true });

        var family = Assert.Single(new WindowsCalendarsDataProvider().EnumerateItems(CancellationToken.None).ToList());
        var events = family.Events.ToList();

        Assert.Equal(("Family", 2, 2), (family.Name, family.EventCount, events.Count));
        var e = events[0];
        Assert.Equal((new DateTime(2024, 3, 12, 17, 0, 0), new DateTime(2024, 3, 12, 18, 30, 0), DateTimeKind.Utc), (e.StartDate, e.EndDate, e.StartDate.Kind));
        // Out of office maps to Unavailable. The 15-minute reminder becomes an alarm 900 seconds
        // before the start, shown as -900.
        Assert.Equal((EventAvailability.Unavailable, EventStatus.Confirmed, -900.0), (e.Availability, e.Status, e.Alarms.Single().RelativeOffset));
        // An invitee with an address and an Accepted response becomes a required person. A
        // resource becomes a non-participant of type Resource with an unknown status.
        Assert.Equal(new[] { "Ann Required Person Accepted", "Library NonParticipant Resource Unknown" }, e.Attendees.Select(a => $"{a.Name} {a.Role} {a.Type} {a.Status}"));
        var rule = e.RecurrenceRules.Single();
        Assert.Equal((EventRecurrenceFrequency.Monthly, 1, EventWeekDay.Tuesday, 2, new DateTime(2025, 3, 12, 17, 0, 0)),
            (rule.Frequency, rule.Interval, rule.DaysOfTheWeek.Single().DayOfWeek, rule.SetPositions.Single(), rule.End.EndDate));
        Assert.Equal(new[] { "False 04-09 17:00 18:00", "True 05-14 17:00 " }, e.RecurrenceExceptions.Select(x => $"{x.IsDeleted} {x.OriginalDate:MM-dd HH:mm} {x.UpdatedEvent?.StartDate:HH:mm}"));
        Assert.Equal((EventStatus.Canceled, true, 0), (events[1].Status, events[1].IsAllDay, events[1].RecurrenceRules.Count));
    }

    [Fact]
    public async Task AMailboxKeepsItsFolderTreeAndMessages()
    {
        // The account's user-visible name "Ann Lee" is what comes back as IncomingUsername. The
        // later DisplayName "Home mail" appears as AccountName.
        var account = await (await UserDataAccountManager.RequestStoreAsync(UserDataAccountStoreAccessType.AppAccountsReadWrite)).CreateAccountAsync("Ann Lee");
        account.DisplayName = "Home mail";
        var mailbox = await (await EmailManager.RequestStoreAsync(EmailStoreAccessType.AppMailboxesReadWrite)).CreateMailboxAsync("Home mail", "ann@home.example", account.Id);
        var inbox = await mailbox.GetSpecialFolderAsync(EmailSpecialFolderKind.Inbox);
        // This builds Inbox\Projects\2024, two levels below Inbox, so the provider must walk
        // nested folders.
        var year = await (await inbox.CreateFolderAsync("Projects")).CreateFolderAsync("2024");
        // 10:00 at -05:00 is 15:00 UTC, which is the expected message Date.
        var message = new EmailMessage { Subject = "Plans", Sender = new EmailRecipient("bo@acme.example"), IsRead = true, FlagState = EmailFlagState.Flagged, SentTime = new DateTimeOffset(2024, 3, 4, 10, 0, 0, TimeSpan.FromHours(-5)) };
        message.To.Add(new EmailRecipient("ann@home.example"));
        message.To.Add(new EmailRecipient("cy@home.example"));
        message.ReplyTo.Add(new EmailRecipient("team@acme.example"));
        // The body is stored as UTF-16 bytes and must come back as the text "<p>Hi</p>" with the
        // Html format.
        message.SetBodyStream(EmailMessageBodyKind.Html, Data(Encoding.Unicode.GetBytes("<p>Hi</p>")));
        // The bytes of "plan" are 0x706C616E, which is "cGxhbg==" in Base64 and is checked as the
        // attachment data.
        message.Attachments.Add(new EmailAttachment("plan.txt", Data("plan"u8.ToArray()), "text/plain"));
        await year.SaveMessageAsync(message);

        var result = Assert.Single(new WindowsMailAccountsDataProvider(new Recorder()).EnumerateItems(CancellationToken.None).ToList());

        Assert.Equal(("Home mail", "ann@home.example", "Ann Lee", "Inbox", "Sent"), (result.AccountName, result.EmailAddress, result.IncomingUsername, result.DefaultInboxPath, result.DefaultSentboxPath));
        // Each folder is followed by its subfolders before the next special folder, and paths are
        // joined with backslashes. That order puts the 2024 folder at index 2.
        Assert.Equal(new[] { "Inbox", @"Inbox\Projects", @"Inbox\Projects\2024", "Outbox", "Drafts", "DeletedItems", "Sent" }, result.Folders.Select(f => f.Path));
        var mail = Assert.Single(result.Folders[2].Messages);
        // Several To recipients are joined with ';'.
        Assert.Equal(("ann@home.example;cy@home.example", "team@acme.example", "bo@acme.example", "<p>Hi</p>"), (mail.To, mail.ReplyTo, mail.From, mail.Body));
        Assert.Equal((MailMessageFormat.Html, true, true, new DateTime(2024, 3, 4, 15, 0, 0)), (mail.Format, mail.IsRead, mail.IsFlagged, mail.Date));
        Assert.Equal(("plan.txt", "text/plain", "cGxhbg=="), (mail.Attachments[0].FileName, mail.Attachments[0].MimeType, mail.Attachments[0].Base64Data));
    }
}

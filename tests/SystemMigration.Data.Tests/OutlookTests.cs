/*
 * Tests the Outlook data providers against one shared Outlook Application. The Outlook application
 * and its POP3 "Home" store are static, so items added by one test stay for the rest; tests that
 * read the calendar use their own subfolders or pick a calendar by name. Each test fills folders
 * with contacts, meetings, recurring series, tasks or mail, opens an IOutlookApplication through
 * the factory and reads the items into models. Several tests also run those models through
 * Plist.RoundTrip or EmlxWriter to check what the components write. The last two tests cover the
 * version gate and the permission-prompt watchdog, using a fake process utility.
 */
using System.Drawing;
using System.Text;
using DrasaZa;
using Microsoft.Office.Interop.Outlook;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers.Outlook;
using SystemMigration.Data.Serialization;
using SystemMigration.Data.Serialization.Mail;
using SystemMigration.Services;

namespace SystemMigration.Data.Tests;

// Outlook filled as a Windows program fills it, read by the providers over the application the factory
// opens. One class, so no two tests use the one Outlook at the same time.
public class OutlookTests
{
    /// <summary>
    /// One application for the whole class, which is why the tests live in a single class.
    /// </summary>
    private static readonly Application Outlook = new();
    /// <summary>
    /// The delivery store of a POP3 account named "Home", where most tests add their items.
    /// </summary>
    private static readonly Store Home = Outlook.Session.Accounts.Add("Home", "me@home.example", OlAccountType.olPop3).DeliveryStore;
    private readonly Recorder _recorder = new();

    /// <summary>
    /// Each call gets a new wrapper from the factory, and the test disposes it with using. The
    /// recorder serves as all three services.
    /// </summary>
    private IOutlookApplication Open() => OutlookApplicationFactory.GetApplication(_recorder, _recorder, _recorder);

    private static T Add<T>(MAPIFolder folder, OlItemType type) => (T)folder.Items.Add(type);

    /// <summary>
    /// Renders a rule as "Frequency Interval [weekdays] [month days] [months] [set positions]",
    /// followed by the count or end date. An open-ended rule ends in a space, and a weekly rule on
    /// Monday and Wednesday ending after 10 occurrences reads "Weekly 1 [Monday,Wednesday] [] [] []
    /// 10".
    /// </summary>
    private static string Describe(EventRecurrenceRule r)
        => $"{r.Frequency} {r.Interval} [{string.Join(",", r.DaysOfTheWeek.Select(d => d.DayOfWeek))}] [{string.Join(",", r.DaysOfTheMonth)}] " +
           $"[{string.Join(",", r.MonthsOfTheYear)}] [{string.Join(",", r.SetPositions)}] {r.End?.RecurrenceCount}{r.End?.EndDate:yyyy-MM-dd}";

    [Fact]
    public void ContactsKeepTheirPhonesEmailsAddressesDatesAndPicture()
    {
        var folder = Home.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
        var ann = Add<ContactItem>(folder, OlItemType.olContactItem);
        (ann.FirstName, ann.LastName, ann.CompanyName, ann.Children) = ("Ann", "Lee", "Acme", "Bo, Cy");
        (ann.HomeTelephoneNumber, ann.MobileTelephoneNumber, ann.BusinessFaxNumber) = ("555-1", "555-2", "555-3");
        (ann.Email1Address, ann.Email2Address) = ("ann@home.example", "ann@acme.example");
        (ann.HomeAddressStreet, ann.HomeAddressCity, ann.BusinessAddressCity) = ("1 Elm St", "Springfield", "Shelbyville");
        ann.Birthday = new DateTime(1980, 5, 6);
        var picture = Path.GetTempFileName();
        File.WriteAllBytes(picture, new byte[] { 1, 2, 3 });
        ann.AddPicture(picture);
        // Bob sits in a "Family" subfolder, so the provider reads subfolders too and lists him
        // after Ann.
        Add<ContactItem>(folder.Folders.Add("Family"), OlItemType.olContactItem).FirstName = "Bob";

        using var outlook = Open();
        var contacts = new OutlookContactsDataProvider(outlook, _recorder).EnumerateItems(CancellationToken.None).ToList();

        Assert.Equal(new[] { "Ann", "Bob" }, contacts.Select(c => c.GivenName));
        var a = contacts[0];
        // Only the numbers that were set appear, each labelled by its field, in the order home,
        // mobile, business fax.
        Assert.Equal(new[] { "Home 555-1", "Mobile 555-2", "Business Fax 555-3" }, a.PhoneNumbers.Select(p => p.Label + " " + p.Value));
        Assert.Equal(new[] { "ann@home.example", "ann@acme.example" }, a.EmailAddresses.Select(e => e.Value));
        // The business address is labelled Work, and its empty street leaves two spaces.
        Assert.Equal(new[] { "Home 1 Elm St Springfield", "Work  Shelbyville" }, a.PostalAddresses.Select(p => $"{p.Label} {p.Value.Street} {p.Value.City}"));
        Assert.Equal("Birthday 1980-5-6", $"{a.Dates[0].Label} {a.Dates[0].Value.Year}-{a.Dates[0].Value.Month}-{a.Dates[0].Value.Day}");
        // The Children text is split at the comma and trimmed, giving one Child relation per name.
        Assert.Equal(new[] { "Child Bo", "Child Cy" }, a.ContactRelations.Select(r => r.Label + " " + r.Value));
        // The three picture bytes come back as base64 text.
        Assert.Equal(("Acme", "AQID"), (a.OrganizationName, a.ImageData));
        // Bob has only a first name, so his phone and date lists are empty and he has no image.
        Assert.True(contacts[1].PhoneNumbers.Count + contacts[1].Dates.Count == 0 && contacts[1].ImageData == null);
    }

    [Fact]
    public void ARecurringMeetingKeepsItsRuleExceptionsAlarmAndAttendees()
    {
        var folder = Home.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
        var meeting = Add<AppointmentItem>(folder, OlItemType.olAppointmentItem);
        (meeting.Subject, meeting.Start, meeting.End) = ("Standup", new DateTime(2024, 3, 4, 9, 0, 0), new DateTime(2024, 3, 4, 9, 15, 0));
        (meeting.MeetingStatus, meeting.BusyStatus) = (OlMeetingStatus.olMeeting, OlBusyStatus.olBusy);
        // A Windows time zone id, read back in the model as the IANA name "Europe/Berlin".
        meeting.StartTimeZone = Outlook.TimeZones["W. Europe Standard Time"];
        (meeting.ReminderSet, meeting.ReminderMinutesBeforeStart) = (true, 15);
        // The organizer becomes Chair. An accepted required attendee becomes Required and
        // Accepted. The room, added as a resource, becomes a NonParticipant of type Resource.
        meeting.Recipients.Add("me@home.example").Type = (int)OlMeetingRecipientType.olOrganizer;
        var ann = meeting.Recipients.Add("ann@acme.example");
        (ann.Type, ann.MeetingResponseStatus) = ((int)OlMeetingRecipientType.olRequired, OlResponseStatus.olResponseAccepted);
        meeting.Recipients.Add("Room 1").Type = (int)OlMeetingRecipientType.olResource;
        var pattern = meeting.GetRecurrencePattern();
        (pattern.RecurrenceType, pattern.DayOfWeekMask, pattern.Occurrences) = (OlRecurrenceType.olRecursWeekly, OlDaysOfWeek.olMonday | OlDaysOfWeek.olWednesday, 10);
        // The Wednesday 6 March occurrence is moved to Room 2 and the Monday 11 March one is
        // deleted. Both come back as exceptions of the series, in that order.
        var moved = pattern.GetOccurrence(new DateTime(2024, 3, 6, 9, 0, 0));
        moved.Location = "Room 2";
        moved.Save();
        pattern.GetOccurrence(new DateTime(2024, 3, 11, 9, 0, 0)).Delete();
        var lunch = Add<AppointmentItem>(folder, OlItemType.olAppointmentItem);
        (lunch.Subject, lunch.BusyStatus, lunch.MeetingStatus) = ("Lunch", OlBusyStatus.olTentative, OlMeetingStatus.olMeetingCanceled);

        using var outlook = Open();
        var calendar = new OutlookCalendarsDataProvider(outlook, _recorder).EnumerateItems(CancellationToken.None).Single(c => c.Name == "Calendar");
        var events = calendar.Events.ToList();

        // The two events are the series and the lunch. The exceptions stay inside the series
        // instead of counting as separate events.
        Assert.Equal((2, 2), (calendar.EventCount, events.Count));
        var e = events[0];
        // A 15-minute reminder becomes an alarm 900 seconds before the start.
        Assert.Equal(("Europe/Berlin", EventAvailability.Busy, EventStatus.Confirmed, -900.0), (e.TimeZone, e.Availability, e.Status, e.Alarms.Single().RelativeOffset));
        Assert.Equal(new[] { (EventParticipantRole.Chair, EventParticipantType.Person, EventParticipantStatus.Unknown), (EventParticipantRole.Required, EventParticipantType.Person, EventParticipantStatus.Accepted), (EventParticipantRole.NonParticipant, EventParticipantType.Resource, EventParticipantStatus.Unknown) },
            e.Attendees.Select(a => (a.Role, a.Type, a.Status)));
        Assert.Equal("Weekly 1 [Monday,Wednesday] [] [] [] 10", Describe(e.RecurrenceRules.Single()));
        Assert.Equal(new[] { "False 6 Room 2", "True 11 " }, e.RecurrenceExceptions.Select(x => $"{x.IsDeleted} {x.OriginalDate.Day} {x.UpdatedEvent?.Location}"));
        // The changed occurrence carries no recurrence rules of its own.
        Assert.Empty(e.RecurrenceExceptions[0].UpdatedEvent.RecurrenceRules);
        // A tentative, canceled, non-recurring appointment maps to Tentative, Canceled and no
        // rules.
        Assert.Equal((EventAvailability.Tentative, EventStatus.Canceled, 0), (events[1].Availability, events[1].Status, events[1].RecurrenceRules.Count));

        // The .mcal plist CalendarComponent writes.
        var plist = Plist.RoundTrip(new Models.Calendar { Name = calendar.Name, EventCount = calendar.EventCount, Events = events });
        // In the written plist, Monday is stored as the number 2.
        Assert.Equal(2L, plist.At("Events", 0, "RecurrenceRules", 0, "DaysOfTheWeek", 0, "DayOfWeek"));
        Assert.Equal(-900.0, plist.At("Events", 0, "Alarms", 0, "RelativeOffset"));
        Assert.Equal(true, plist.At("Events", 0, "RecurrenceExceptions", 1, "IsDeleted"));
        // Lunch has no location, so the key is left out instead of being written empty.
        Assert.False(((Dictionary<string, object>)plist.At("Events", 1)).ContainsKey("Location"));
    }

    [Fact]
    public void EachOutlookRecurrenceKindBecomesItsRule()
    {
        // A subfolder, read back as a calendar named "Kinds".
        var folder = Home.GetDefaultFolder(OlDefaultFolders.olFolderCalendar).Folders.Add("Kinds");
        // Each call adds a new appointment. The tuple assignment below therefore makes two series:
        // one made daily, and one left at its default pattern with interval 2. Both read as Daily,
        // giving the first two expected rules.
        RecurrencePattern Series() => Add<AppointmentItem>(folder, OlItemType.olAppointmentItem).GetRecurrencePattern();
        (Series().RecurrenceType, Series().Interval) = (OlRecurrenceType.olRecursDaily, 2);
        var monthly = Series();
        (monthly.RecurrenceType, monthly.DayOfMonth, monthly.PatternEndDate) = (OlRecurrenceType.olRecursMonthly, 15, new DateTime(2025, 1, 15));
        var lastFriday = Series();
        (lastFriday.RecurrenceType, lastFriday.DayOfWeekMask, lastFriday.Instance) = (OlRecurrenceType.olRecursMonthNth, OlDaysOfWeek.olFriday, 5);
        var yearly = Series();
        (yearly.RecurrenceType, yearly.Interval, yearly.DayOfMonth, yearly.MonthOfYear) = (OlRecurrenceType.olRecursYearly, 12, 6, 5);
        var yearNth = Series();
        (yearNth.RecurrenceType, yearNth.Interval, yearNth.DayOfWeekMask, yearNth.Instance, yearNth.MonthOfYear) = (OlRecurrenceType.olRecursYearNth, 24, OlDaysOfWeek.olThursday, 4, 11);
        var regenerating = Series();
        (regenerating.RecurrenceType, regenerating.DayOfWeekMask, regenerating.Regenerate) = (OlRecurrenceType.olRecursWeekly, OlDaysOfWeek.olMonday, true);

        using var outlook = Open();
        var events = new OutlookCalendarsDataProvider(outlook, _recorder).EnumerateItems(CancellationToken.None).Single(c => c.Name == "Kinds").Events;

        // The expected rules follow the order in which the series were created.
        Assert.Equal(new[]
        {
            "Daily 1 [] [] [] [] ", "Daily 2 [] [] [] [] ", "Monthly 1 [] [15] [] [] 2025-01-15", "Monthly 1 [Friday] [] [] [-1] ",
            "Yearly 1 [] [6] [5] [] ", "Yearly 2 [Thursday] [] [11] [4] ", "Weekly 1 [] [] [] [] ",
        }, events.Select(e => Describe(e.RecurrenceRules.Single())));
    }

    [Fact]
    public void TimeOutOfOfficeOrWorkingElsewhereIsUnavailable()
    {
        var folder = Home.GetDefaultFolder(OlDefaultFolders.olFolderCalendar).Folders.Add("Away");
        Add<AppointmentItem>(folder, OlItemType.olAppointmentItem).BusyStatus = OlBusyStatus.olOutOfOffice;
        Add<AppointmentItem>(folder, OlItemType.olAppointmentItem).BusyStatus = OlBusyStatus.olWorkingElsewhere;

        using var outlook = Open();
        var events = new OutlookCalendarsDataProvider(outlook, _recorder).EnumerateItems(CancellationToken.None).Single(c => c.Name == "Away").Events;

        // Both out-of-office and working-elsewhere map to Unavailable.
        Assert.Equal(new[] { EventAvailability.Unavailable, EventAvailability.Unavailable }, events.Select(e => e.Availability));
    }

    [Fact]
    public void TasksBecomeRemindersWithTheirDatesAlarmsAndCompletion()
    {
        var folder = Home.GetDefaultFolder(OlDefaultFolders.olFolderTasks);
        var rent = Add<TaskItem>(folder, OlItemType.olTaskItem);
        (rent.Subject, rent.Importance, rent.DueDate) = ("Pay rent", OlImportance.olImportanceHigh, new DateTime(2024, 4, 1));
        (rent.ReminderSet, rent.ReminderTime) = (true, new DateTime(2024, 3, 31, 23, 0, 0));
        // A monthly series, which becomes the rent reminder's one rule.
        rent.GetRecurrencePattern().RecurrenceType = OlRecurrenceType.olRecursMonthly;
        var taxes = Add<TaskItem>(folder, OlItemType.olTaskItem);
        (taxes.Subject, taxes.Importance, taxes.StartDate, taxes.Complete, taxes.DateCompleted) = ("File taxes", OlImportance.olImportanceLow, new DateTime(2024, 3, 1), true, new DateTime(2024, 3, 20));
        (taxes.ReminderSet, taxes.ReminderTime) = (true, new DateTime(2024, 3, 19, 8, 0, 0));
        // The task is made yearly, but because it is complete it comes back with no rule.
        taxes.GetRecurrencePattern().RecurrenceType = OlRecurrenceType.olRecursYearly;

        using var outlook = Open();
        // The default tasks folder becomes a single list named "Tasks".
        var list = new OutlookRemindersDataProvider(outlook, _recorder).EnumerateItems(CancellationToken.None).Single();
        var reminders = list.Reminders.ToList();

        Assert.Equal(("Tasks", 2), (list.Name, list.ReminderCount));
        var (r, t) = (reminders[0], reminders[1]);
        // Rent has no start date, so StartDateComponents is null. Its reminder at 23:00 the night
        // before a midnight due date becomes a relative alarm of -3600 seconds.
        Assert.Equal((ReminderPriority.High, false, null, -3600.0, 1), (r.Priority, r.Completed, r.StartDateComponents, r.Alarms.Single().RelativeOffset, r.RecurrenceRules.Count));
        // The taxes task has no due date, so its reminder comes back as an absolute alarm time
        // instead of an offset.
        Assert.Equal((ReminderPriority.Low, true, new DateTime(2024, 3, 20), new DateTime(2024, 3, 19, 8, 0, 0), 0), (t.Priority, t.Completed, t.CompletedDate, t.Alarms.Single().AbsoluteDate, t.RecurrenceRules.Count));

        // The .reminders plist ReminderListComponent writes.
        var plist = Plist.RoundTrip(new ReminderList { Name = list.Name, ReminderCount = list.ReminderCount, Reminders = reminders });
        // A due date of 1 April gives Month 4 and Day 1, and high importance is written as
        // priority 1.
        Assert.Equal((4L, 1L, 1L), (plist.At("Reminders", 0, "DueDateComponents", "Month"), plist.At("Reminders", 0, "DueDateComponents", "Day"), plist.At("Reminders", 0, "Priority")));
        // The taxes task has no due date, so the key is left out.
        Assert.False(((Dictionary<string, object>)plist.At("Reminders", 1)).ContainsKey("DueDateComponents"));
    }

    [Fact]
    public void APop3AccountKeepsItsFolderTreeAndMessagesWrittenAsEmlx()
    {
        var account = Outlook.Session.Accounts.Add("Mail", "mail@home.example", OlAccountType.olPop3);
        // An IMAP account, which comes back with no folders.
        Outlook.Session.Accounts.Add("Work", "me@work.example", OlAccountType.olImap);
        var inbox = account.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
        var message = Add<MailItem>(inbox.Folders.Add("Projects"), OlItemType.olMailItem);
        (message.To, message.SenderName, message.SenderEmailAddress, message.Subject) = ("mail@home.example", "Ann", "ann@acme.example", "Plans");
        (message.BodyFormat, message.HTMLBody, message.FlagIcon) = (OlBodyFormat.olFormatHTML, "<p>Hi</p>", OlFlagIcon.olRedFlagIcon);
        message.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x1035001F", "<1@acme.example>");
        message.ReplyRecipients.Add("ann@acme.example");
        message.ReplyRecipients.Add("team@acme.example");
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plan.txt");
        File.WriteAllText(file, "plan");
        // The attachment gets its MIME type, text/plain, through its MAPI property.
        message.Attachments.Add(file).PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x370E001F", "text/plain");
        var draft = Add<MailItem>(inbox, OlItemType.olMailItem);
        draft.Subject = "Draft without a Message-ID";
        // A file name with non-ASCII letters and no MIME type, attached to a message with no
        // Message-ID.
        var notes = Path.Combine(Path.GetDirectoryName(file)!, "Grüße.txt");
        File.WriteAllText(notes, "hi");
        draft.Attachments.Add(notes);
        var cloud = inbox.Folders.Add("Cloud");
        // A property set to 1 on the Cloud folder keeps it, and its message, out of the folder
        // list expected below.
        cloud.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E230003", 1);
        Add<MailItem>(cloud, OlItemType.olMailItem);

        using var outlook = Open();
        var accounts = new OutlookMailAccountsDataProvider(outlook, _recorder).EnumerateItems(CancellationToken.None).ToList();

        Assert.Empty(accounts.Single(a => a.AccountName == "Work").Folders);
        var mailAccount = accounts.Single(a => a.AccountName == "Mail");
        Assert.Equal(("POP3", "Inbox", "Junk Email"), (mailAccount.AccountType, mailAccount.DefaultInboxPath, mailAccount.DefaultJunkboxPath));
        // Folder paths are joined with backslashes, starting at the Inbox.
        Assert.Equal(new[] { "Inbox", @"Inbox\Projects" }, mailAccount.Folders.Select(f => f.Path));
        // A draft has no Message-ID, and a file attached here no MIME type: both are kept.
        var draftMail = mailAccount.Folders[0].Messages.Single();
        // With no MIME type the attachment falls back to application/octet-stream, and its text
        // comes back base64-encoded.
        Assert.Equal((null, "Grüße.txt", "application/octet-stream", "aGk="), (draftMail.MessageId, draftMail.Attachments.Single().FileName, draftMail.Attachments[0].MimeType, draftMail.Attachments[0].Base64Data));
        // The folders are not part of the account's own dictionary.
        Assert.DoesNotContain("Folders", DictionaryConverter.FromObject(mailAccount).Keys);
        var mail = mailAccount.Folders[1].Messages.Single();
        // From combines the sender's name and address, and the reply-to addresses are joined with
        // commas.
        Assert.Equal(("Ann <ann@acme.example>", "ann@acme.example,team@acme.example", true, true), (mail.From, mail.ReplyTo, mail.IsRead, mail.IsFlagged));

        // The .emlx file MailAccountComponent writes: byte count, MIME message, plist of flags.
        using var stream = new MemoryStream();
        // Disposing the writer after WriteMessage ensures everything has reached the memory
        // stream.
        using (var writer = new EmlxWriter(stream, mail)) writer.WriteMessage();
        var text = Encoding.ASCII.GetString(stream.ToArray());
        // The first 10 characters hold the MIME length and character 10 is a newline. The message
        // then runs from index 11 for that many characters, and the plist follows it.
        var length = int.Parse(text[..10]);
        var mime = text.Substring(11, length);
        Assert.Contains("Message-ID: <1@acme.example>\n", mime);
        Assert.Contains("Content-Type: text/html\n\n<p>Hi</p>\n", mime);
        Assert.Contains("Content-Disposition: attachment; filename=\"plan.txt\"\nContent-Transfer-Encoding: base64\n\ncGxhbg==\n", mime);
        Assert.Equal(17L, ((Dictionary<string, object>)PListDeserialization.DeserializeXML(text[(11 + length)..]))["flags"]);

        // A non-ASCII file name is encoded alone, so the media type stays readable.
        using var draftStream = new MemoryStream();
        using (var writer = new EmlxWriter(draftStream, draftMail)) writer.WriteMessage();
        // Only the file name is written as a UTF-8 encoded word, in both the name and filename
        // parameters.
        Assert.Contains("Content-Type: application/octet-stream; name=\"=?utf-8?B?R3LDvMOfZS50eHQ=?=\"\nContent-Disposition: attachment; filename=\"=?utf-8?B?R3LDvMOfZS50eHQ=?=\"\n",
            Encoding.ASCII.GetString(draftStream.ToArray()));
    }

    [Fact]
    public void AnOutlookOlderThan2010IsNotUsed()
    {
        // A version below 2010 makes the factory return a NullOutlookApplication and report a
        // warning. The finally block restores the shared application's version for later tests.
        Outlook.Version = "12.0.0.6423";
        try
        {
            using var old = Open();
            Assert.IsType<NullOutlookApplication>(old);
        }
        finally
        {
            Outlook.Version = "16.0.0.0";
        }
        Assert.Contains("Warning: Unsupported Outlook version: 12.0.0.6423", _recorder.Errors);
        using var current = Open();
        // With the version restored, the factory hands out the real wrapper again.
        Assert.IsType<OutlookApplication>(current);
    }

    [Fact]
    public void ThePermissionInstructionsShowOnceWhenOutlookPrompts()
    {
        // The fake reports no window, then one window, then a different one that stays. The
        // instructions are shown only once even though the window changes.
        var watchdog = new OutlookPermissionPromptWatchdog(new PromptingOutlook(), _recorder, _recorder);
        watchdog.Start();
        // Gives the watchdog time to check the fake window several times.
        Thread.Sleep(1800);
        watchdog.Stop();

        // Errors are recorded as alerts too, so exactly one entry also means no error was shown.
        Assert.Single(_recorder.Alerts);
    }

    /// <summary>Outlook with no window, then one prompt, then another.</summary>
    private class PromptingOutlook : IProcessUtility
    {
        private int _ticks;

        /// <summary>
        /// For OUTLOOK, _ticks++ returns 0, then 1, and Math.Min holds it at 2 from then on. Any
        /// other process has no window.
        /// </summary>
        public IntPtr TryGetMainWindowForProcess(string processName) => processName == "OUTLOOK" ? Math.Min(_ticks++, 2) : 0;
        /// <summary>
        /// The watchdog does not use these members, so they throw.
        /// </summary>
        public IEnumerable<IProcess> GetProcesses() => throw new NotSupportedException();
        public Bitmap GetProcessIcon(IProcess process) => throw new NotSupportedException();
        public void KillProcess(string processName) => throw new NotSupportedException();
    }
}

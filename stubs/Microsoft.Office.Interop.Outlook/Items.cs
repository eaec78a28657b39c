// Stands in for the Outlook object model's items (MailItem, AppointmentItem, ContactItem, TaskItem)
// and what hangs off them (attachments, recipients, recurrence patterns and their exceptions), held in
// memory. Dates Outlook leaves empty hold its "none" date, 1 January 4501.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    public class MailItem
    {
        internal MailItem()
        {
        }

        public string To { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Settable here but read-only in Outlook; unset, it holds DateTime.MinValue, not the 4501
        /// none date.
        /// </summary>
        public DateTime ReceivedTime { get; set; }
        /// <summary>
        /// Given when the item is made; Outlook gives a new item no EntryID until it is first
        /// saved.
        /// </summary>
        public string EntryID { get; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
        public bool UnRead { get; set; }
        public OlFlagIcon FlagIcon { get; set; }
        public OlBodyFormat BodyFormat { get; set; }
        /// <summary>
        /// Body, HTMLBody, RTFBody and BodyFormat are independent here; in Outlook setting HTMLBody
        /// also sets BodyFormat to HTML and rewrites Body from it.
        /// </summary>
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public object RTFBody { get; set; }
        public Attachments Attachments { get; } = new();
        public PropertyAccessor PropertyAccessor { get; } = new();
        public Recipients ReplyRecipients { get; } = new();
    }

    public class Attachments : IEnumerable
    {
        internal const string AttachDataTag = "http://schemas.microsoft.com/mapi/proptag/0x37010102";
        private readonly List<Attachment> _attachments = new();

        internal Attachments()
        {
        }

        /// <summary>
        /// Looks an attachment up by its display name; null when there is none.
        /// </summary>
        public Attachment this[object Index] => _attachments.FirstOrDefault(a => a.DisplayName == (string)Index);

        /// <summary>
        /// Attaches a copy of the file at Source; the display name defaults to the file name.
        /// </summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            // Source must be a file path, and Type and Position are ignored; Outlook's Add also
            // takes an Outlook item as Source.
            var fileName = Path.GetFileName((string)Source);
            var attachment = new Attachment { FileName = fileName, DisplayName = (string)DisplayName ?? fileName };
            attachment.PropertyAccessor.SetProperty(AttachDataTag, File.ReadAllBytes((string)Source));
            _attachments.Add(attachment);
            return attachment;
        }

        public IEnumerator GetEnumerator() => _attachments.ToList().GetEnumerator();
    }

    public class Attachment
    {
        internal Attachment()
        {
        }

        public string DisplayName { get; set; }
        public string FileName { get; internal set; }
        public PropertyAccessor PropertyAccessor { get; } = new();
    }

    public class Recipients : IEnumerable
    {
        private readonly List<Recipient> _recipients = new();

        internal Recipients()
        {
        }

        /// <summary>
        /// Name is taken as the address too, as Outlook resolves an SMTP address given as a name.
        /// </summary>
        public Recipient Add(string Name)
        {
            var recipient = new Recipient { Name = Name, Address = Name };
            _recipients.Add(recipient);
            return recipient;
        }

        public IEnumerator GetEnumerator() => _recipients.ToList().GetEnumerator();
    }

    public class Recipient
    {
        internal Recipient()
        {
        }

        /// <summary>
        /// Name and Address can be set here but are read-only in Outlook, as is
        /// MeetingResponseStatus.
        /// </summary>
        public string Name { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// An OlMeetingRecipientType value on a meeting.
        /// </summary>
        public int Type { get; set; }

        public OlResponseStatus MeetingResponseStatus { get; set; }
    }

    public class AppointmentItem
    {
        private RecurrencePattern _recurrencePattern;
        private RecurrencePattern _occurrenceOf;
        private DateTime _originalDate;

        internal AppointmentItem()
        {
        }

        public string Subject { get; set; }
        public string Location { get; set; }
        public string MeetingWorkspaceURL { get; set; }
        public string Body { get; set; }
        public OlBusyStatus BusyStatus { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDayEvent { get; set; }
        public OlMeetingStatus MeetingStatus { get; set; }

        /// <summary>
        /// This machine's zone unless set from Application.TimeZones.
        /// </summary>
        public TimeZone StartTimeZone { get; set; } = new(TimeZoneInfo.Local.Id);

        public bool ReminderSet { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public bool ReminderPlaySound { get; set; }
        public Recipients Recipients { get; } = new();
        public bool IsRecurring => _recurrencePattern != null;

        /// <summary>
        /// The first call makes the appointment recurring.
        /// </summary>
        public RecurrencePattern GetRecurrencePattern() => _recurrencePattern ??= new RecurrencePattern(this);

        /// <summary>
        /// On an occurrence from RecurrencePattern.GetOccurrence, keeps its changes as an exception of
        /// the series.
        /// </summary>
        public void Save() => _occurrenceOf?.AddException(this, _originalDate, false);

        /// <summary>
        /// On an occurrence from RecurrencePattern.GetOccurrence, removes it from the series.
        /// </summary>
        public void Delete() => _occurrenceOf?.AddException(this, _originalDate, true);

        /// <summary>
        /// Any date gives an occurrence, whether or not the pattern falls on it; Outlook's
        /// GetOccurrence raises an error when no occurrence starts then.
        /// </summary>
        internal AppointmentItem CreateOccurrence(RecurrencePattern pattern, DateTime start)
        {
            // The shallow copy shares the series' Recipients collection, so a recipient added to
            // an occurrence also shows on the series.
            var occurrence = (AppointmentItem)MemberwiseClone();
            occurrence._recurrencePattern = null;
            occurrence._occurrenceOf = pattern;
            occurrence._originalDate = start;
            occurrence.Start = start;
            occurrence.End = start + (End - Start);
            return occurrence;
        }
    }

    public class RecurrencePattern
    {
        private readonly AppointmentItem _series;
        private int _occurrences;
        private DateTime _patternEndDate = new(4501, 1, 1);

        internal RecurrencePattern(AppointmentItem series) => _series = series;

        public Exceptions Exceptions { get; } = new();
        public bool Regenerate { get; set; }
        public int Interval { get; set; } = 1;
        public OlRecurrenceType RecurrenceType { get; set; }
        public bool NoEndDate { get; set; } = true;

        /// <summary>
        /// Setting a count or an end date ends the series.
        /// </summary>
        public int Occurrences
        {
            get => _occurrences;
            // The count and PatternEndDate do not update each other here as they do in Outlook,
            // where setting one works out the other.
            set { _occurrences = value; NoEndDate = false; }
        }

        public DateTime PatternEndDate
        {
            get => _patternEndDate;
            set { _patternEndDate = value; NoEndDate = false; }
        }

        public int DayOfMonth { get; set; }
        public int MonthOfYear { get; set; }
        public OlDaysOfWeek DayOfWeekMask { get; set; }
        public int Instance { get; set; }

        /// <summary>
        /// The occurrence of an appointment series that starts at StartDate.
        /// </summary>
        public AppointmentItem GetOccurrence(DateTime StartDate) => _series.CreateOccurrence(this, StartDate);

        /// <summary>
        /// Each call adds an entry, so saving one occurrence twice lists two exceptions for one
        /// date; Outlook keeps one exception per original date.
        /// </summary>
        internal void AddException(AppointmentItem occurrence, DateTime originalDate, bool deleted)
            => Exceptions.Add(new Exception { AppointmentItem = occurrence, OriginalDate = originalDate, Deleted = deleted });
    }

    public class Exceptions : IEnumerable
    {
        private readonly List<Exception> _exceptions = new();

        internal Exceptions()
        {
        }

        internal void Add(Exception exception) => _exceptions.Add(exception);

        public IEnumerator GetEnumerator() => _exceptions.ToList().GetEnumerator();
    }

    public class Exception
    {
        internal Exception()
        {
        }

        public bool Deleted { get; internal set; }
        public DateTime OriginalDate { get; internal set; }
        public AppointmentItem AppointmentItem { get; internal set; }
    }

    public class TaskItem
    {
        private RecurrencePattern _recurrencePattern;

        internal TaskItem()
        {
        }

        public string Subject { get; set; }
        public string Body { get; set; }
        public OlImportance Importance { get; set; } = OlImportance.olImportanceNormal;
        public DateTime StartDate { get; set; } = new(4501, 1, 1);
        public DateTime DueDate { get; set; } = new(4501, 1, 1);
        public bool Complete { get; set; }
        public DateTime DateCompleted { get; set; } = new(4501, 1, 1);
        public bool ReminderSet { get; set; }
        public bool ReminderPlaySound { get; set; }
        public DateTime ReminderTime { get; set; } = new(4501, 1, 1);
        public bool IsRecurring => _recurrencePattern != null;

        /// <summary>
        /// The first call makes the task recurring.
        /// </summary>
        public RecurrencePattern GetRecurrencePattern() => _recurrencePattern ??= new RecurrencePattern(null);
    }

    public class ContactItem
    {
        private const string PictureName = "ContactPicture.jpg";

        internal ContactItem()
        {
        }

        public string Title { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Suffix { get; set; }
        public string NickName { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public string JobTitle { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// Each full address is made of its parts, one line each, the empty ones left out.
        /// </summary>
        public string HomeAddress => JoinLines(HomeAddressStreet, HomeAddressCity, HomeAddressState, HomeAddressPostalCode, HomeAddressCountry);
        public string HomeAddressStreet { get; set; }
        public string HomeAddressCity { get; set; }
        public string HomeAddressState { get; set; }
        public string HomeAddressPostalCode { get; set; }
        public string HomeAddressCountry { get; set; }
        /// <summary>
        /// The full addresses are read-only here; in Outlook they can be set too, which splits the
        /// text into the street, city and other parts.
        /// </summary>
        public string BusinessAddress => JoinLines(BusinessAddressStreet, BusinessAddressCity, BusinessAddressState, BusinessAddressPostalCode, BusinessAddressCountry);
        public string BusinessAddressStreet { get; set; }
        public string BusinessAddressCity { get; set; }
        public string BusinessAddressState { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string BusinessAddressCountry { get; set; }
        public string MailingAddress => JoinLines(MailingAddressStreet, MailingAddressCity, MailingAddressState, MailingAddressPostalCode, MailingAddressCountry);
        public string MailingAddressStreet { get; set; }
        public string MailingAddressCity { get; set; }
        public string MailingAddressState { get; set; }
        public string MailingAddressPostalCode { get; set; }
        public string MailingAddressCountry { get; set; }
        public string OtherAddress => JoinLines(OtherAddressStreet, OtherAddressCity, OtherAddressState, OtherAddressPostalCode, OtherAddressCountry);
        public string OtherAddressStreet { get; set; }
        public string OtherAddressCity { get; set; }
        public string OtherAddressState { get; set; }
        public string OtherAddressPostalCode { get; set; }
        public string OtherAddressCountry { get; set; }

        public string HomeTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string HomeFaxNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string OtherFaxNumber { get; set; }
        public string PagerNumber { get; set; }
        public string RadioTelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }
        public string AssistantTelephoneNumber { get; set; }
        public string Email1DisplayName { get; set; }
        public string Email1Address { get; set; }
        public string Email2DisplayName { get; set; }
        public string Email2Address { get; set; }
        public string Email3DisplayName { get; set; }
        public string Email3Address { get; set; }
        public string PersonalHomePage { get; set; }
        public string WebPage { get; set; }
        public DateTime Birthday { get; set; } = new(4501, 1, 1);
        public DateTime Anniversary { get; set; } = new(4501, 1, 1);
        public string Spouse { get; set; }
        public string ManagerName { get; set; }
        public string AssistantName { get; set; }

        /// <summary>
        /// Names separated by commas.
        /// </summary>
        public string Children { get; set; }

        /// <summary>
        /// Each AddPicture call adds another attachment under this name and the lookup finds the
        /// first; Outlook's AddPicture overwrites a picture the contact already has.
        /// </summary>
        public bool HasPicture => Attachments[PictureName] != null;
        public Attachments Attachments { get; } = new();

        /// <summary>
        /// Attaches the image file as the contact's picture.
        /// </summary>
        public void AddPicture(string Path) => Attachments.Add(Path, DisplayName: PictureName);

        private static string JoinLines(params string[] parts) => string.Join("\r\n", parts.Where(p => !string.IsNullOrEmpty(p)));
    }

    // The values are those of Outlook's type library.
    public enum OlFlagIcon { olNoFlagIcon = 0, olRedFlagIcon = 6 }

    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }

    public enum OlBusyStatus { olFree = 0, olTentative = 1, olBusy = 2, olOutOfOffice = 3, olWorkingElsewhere = 4 }

    public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingCanceled = 5, olMeetingReceivedAndCanceled = 7 }

    public enum OlMeetingRecipientType { olOrganizer = 0, olRequired = 1, olOptional = 2, olResource = 3 }

    public enum OlResponseStatus { olResponseNone = 0, olResponseTentative = 2, olResponseAccepted = 3, olResponseDeclined = 4, olResponseNotResponded = 5 }

    public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursMonthNth = 3, olRecursYearly = 5, olRecursYearNth = 6 }

    [Flags]
    public enum OlDaysOfWeek { olSunday = 1, olMonday = 2, olTuesday = 4, olWednesday = 8, olThursday = 16, olFriday = 32, olSaturday = 64 }

    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
}

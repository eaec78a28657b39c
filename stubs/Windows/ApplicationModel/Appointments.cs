// Stands in for WinRT Windows.ApplicationModel.Appointments: the user's calendar store, kept in memory
// for this process, filled and read the way a Windows app does (CreateAppointmentCalendarAsync,
// SaveAppointmentAsync, GetAppointmentInstanceAsync, DeleteAppointmentInstanceAsync, Find*Async).
// Strings default to empty, as WinRT strings are never null.
using Windows.Foundation;

namespace Windows.ApplicationModel.Appointments
{
    public enum AppointmentStoreAccessType
    {
        AppCalendarsReadWrite = 0,
        AllCalendarsReadOnly = 1,
    }

    public static class AppointmentManager
    {
        private static readonly AppointmentStore Store = new();

        /// <summary>
        /// The access type is ignored and every caller shares one read-write store. The platform
        /// limits AppCalendarsReadWrite to the app's own calendars and makes AllCalendarsReadOnly
        /// read-only.
        /// </summary>
        public static IAsyncOperation<AppointmentStore> RequestStoreAsync(AppointmentStoreAccessType options) => AsyncInfo.Run(() => Store);
    }

    public sealed class AppointmentStore
    {
        private readonly List<AppointmentCalendar> _calendars = new();

        internal AppointmentStore()
        {
        }

        public IAsyncOperation<AppointmentCalendar> CreateAppointmentCalendarAsync(string name)
            => AsyncInfo.Run(() =>
            {
                var calendar = new AppointmentCalendar { DisplayName = name };
                lock (_calendars) _calendars.Add(calendar);
                return calendar;
            });

        public IAsyncOperation<IReadOnlyList<AppointmentCalendar>> FindAppointmentCalendarsAsync()
            => AsyncInfo.Run<IReadOnlyList<AppointmentCalendar>>(() => { lock (_calendars) return _calendars.ToList(); });
    }

    public sealed class AppointmentCalendar
    {
        private static int _lastLocalId;
        private readonly List<Appointment> _appointments = new();
        private readonly List<AppointmentException> _exceptions = new();

        internal AppointmentCalendar()
        {
        }

        public string DisplayName { get; set; } = "";

        /// <summary>
        /// A new appointment gets its local id here. An instance from GetAppointmentInstanceAsync is
        /// kept as an exception of its series.
        /// </summary>
        public IAsyncAction SaveAppointmentAsync(Appointment appointment)
            => AsyncInfo.Run(() =>
            {
                lock (_appointments)
                {
                    if (appointment.Master != null)
                    {
                        _exceptions.Add(new AppointmentException(appointment, false));
                    }
                    else if (!_appointments.Contains(appointment))
                    {
                        appointment.LocalId = Interlocked.Increment(ref _lastLocalId).ToString();
                        _appointments.Add(appointment);
                    }
                }
            });

        /// <summary>
        /// The occurrence of a series that starts at instanceStartTime, to change and save.
        /// </summary>
        public IAsyncOperation<Appointment> GetAppointmentInstanceAsync(string localId, DateTimeOffset instanceStartTime)
            => AsyncInfo.Run(() => Find(localId).CreateInstance(instanceStartTime));

        public IAsyncAction DeleteAppointmentInstanceAsync(string localId, DateTimeOffset instanceStartTime)
            => AsyncInfo.Run(() =>
            {
                var instance = Find(localId).CreateInstance(instanceStartTime);
                lock (_appointments) _exceptions.Add(new AppointmentException(instance, true));
            });

        /// <summary>
        /// Series come back once each, not expanded into their occurrences.
        /// </summary>
        public IAsyncOperation<IReadOnlyList<Appointment>> FindUnexpandedAppointmentsAsync()
            => AsyncInfo.Run<IReadOnlyList<Appointment>>(() => { lock (_appointments) return _appointments.ToList(); });

        public IAsyncOperation<Appointment> GetAppointmentAsync(string localId) => AsyncInfo.Run(() => Find(localId));

        public IAsyncOperation<IReadOnlyList<AppointmentException>> FindExceptionsFromMasterAsync(string masterLocalId)
            => AsyncInfo.Run<IReadOnlyList<AppointmentException>>(() =>
            {
                lock (_appointments) return _exceptions.Where(e => e.Appointment.Master.LocalId == masterLocalId).ToList();
            });

        private Appointment Find(string localId)
        {
            lock (_appointments) return _appointments.FirstOrDefault(a => a.LocalId == localId);
        }
    }

    public sealed class Appointment
    {
        public string LocalId { get; internal set; } = "";
        public string Subject { get; set; } = "";
        public string Location { get; set; } = "";
        public string Details { get; set; } = "";
        public Uri Uri { get; set; }
        public AppointmentBusyStatus BusyStatus { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public TimeSpan Duration { get; set; }
        public bool AllDay { get; set; }
        public bool IsCanceledMeeting { get; set; }
        public TimeSpan? Reminder { get; set; }
        public IList<AppointmentInvitee> Invitees { get; private set; } = new List<AppointmentInvitee>();
        public AppointmentRecurrence Recurrence { get; set; }

        /// <summary>
        /// Set on an instance of a series only: the start the occurrence had in the series.
        /// </summary>
        public DateTimeOffset? OriginalStartTime { get; private set; }

        internal Appointment Master { get; private set; }

        /// <summary>
        /// A copy of the series at one of its starts; it carries no recurrence of its own.
        /// </summary>
        internal Appointment CreateInstance(DateTimeOffset start)
        {
            var instance = (Appointment)MemberwiseClone();
            instance.Master = this;
            instance.OriginalStartTime = start;
            instance.StartTime = start;
            instance.Recurrence = null;
            instance.Invitees = new List<AppointmentInvitee>(Invitees);
            return instance;
        }
    }

    public sealed class AppointmentException
    {
        internal AppointmentException(Appointment appointment, bool isDeleted)
        {
            Appointment = appointment;
            IsDeleted = isDeleted;
        }

        public Appointment Appointment { get; }
        public bool IsDeleted { get; }
    }

    public sealed class AppointmentInvitee
    {
        public string DisplayName { get; set; } = "";
        public string Address { get; set; } = "";
        public AppointmentParticipantRole Role { get; set; }
        public AppointmentParticipantResponse Response { get; set; }
    }

    public sealed class AppointmentRecurrence
    {
        /// <summary>
        /// This is always Master here, while the platform's RecurrenceType also has Instance and
        /// ExceptionInstance values for the occurrences of a series.
        /// </summary>
        public RecurrenceType RecurrenceType { get; } = RecurrenceType.Master;
        public AppointmentRecurrenceUnit Unit { get; set; }
        public uint Interval { get; set; } = 1;
        public AppointmentDaysOfWeek DaysOfWeek { get; set; }
        public AppointmentWeekOfMonth WeekOfMonth { get; set; }
        public uint Day { get; set; } = 1;
        public uint Month { get; set; } = 1;
        public uint? Occurrences { get; set; }
        public DateTimeOffset? Until { get; set; }
    }

    // The values are the platform's.
    public enum AppointmentBusyStatus { Busy = 0, Tentative = 1, Free = 2, OutOfOffice = 3, WorkingElsewhere = 4 }

    public enum AppointmentParticipantRole { RequiredAttendee = 0, OptionalAttendee = 1, Resource = 2 }

    public enum AppointmentParticipantResponse { None = 0, Tentative = 1, Accepted = 2, Declined = 3 }

    public enum RecurrenceType { Master = 0 }

    public enum AppointmentRecurrenceUnit { Daily = 0, Weekly = 1, Monthly = 2, MonthlyOnDay = 3, Yearly = 4, YearlyOnDay = 5 }

    [Flags]
    public enum AppointmentDaysOfWeek { None = 0, Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64 }

    public enum AppointmentWeekOfMonth { First = 0, Second = 1, Third = 2, Fourth = 3, Last = 4 }
}

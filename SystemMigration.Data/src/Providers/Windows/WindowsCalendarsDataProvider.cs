/*
 * Lists each Windows calendar that holds at least one appointment, opening the store read-only
 * across all calendars. Both methods are iterators, so nothing is requested until enumeration
 * starts. Each Calendar's Events is itself deferred: it fetches appointments one by one only when
 * read, reusing the same cancellation token. Each unexpanded appointment is reloaded by its local
 * id, and its exceptions are gathered if it recurs. The pair then goes through the interface
 * wrappers to EventConverter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using Windows.ApplicationModel.Appointments;
using SystemMigration.Data.Extensions;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers.Windows.Abstractions;
using SystemMigration.SharedResources;
using DrasaZa;

namespace SystemMigration.Data.Providers.Windows
{
    [SupportedOSPlatform("windows10.0.10240.0")]
    public class WindowsCalendarsDataProvider : IDataProvider<Calendar>
    {
        public string Source => "Calendar";

        public string LocalizedSource => Strings.WINDOWS_CALENDAR;

        public IEnumerable<Calendar> EnumerateItems(CancellationToken cancellationToken)
        {
            var appointmentStore = AppointmentManager
                .RequestStoreAsync(AppointmentStoreAccessType.AllCalendarsReadOnly)
                .ExecuteSynchronously(cancellationToken);
            // A null store means access was refused, so the sequence ends empty instead of
            // failing.
            if (appointmentStore == null)
            {
                Logging.Log("Calendar store request was denied");
                yield break;
            }
            
            var calendars = appointmentStore
                .FindAppointmentCalendarsAsync()
                .ExecuteSynchronously(cancellationToken);
            foreach (var calendar in calendars)
            {
                var allUnexpandedAppointments = calendar
                    .FindUnexpandedAppointmentsAsync()
                    .ExecuteSynchronously(cancellationToken);

                // Empty calendars are skipped. EventCount is the unexpanded count, which matches
                // Events, since that yields exactly one event per unexpanded appointment.
                if (allUnexpandedAppointments.Count == 0)
                {
                    continue;
                }
                
                yield return new Calendar
                {
                    Name = calendar.DisplayName,
                    EventCount = allUnexpandedAppointments.Count,
                    Events = GetEventsFromCalendar(calendar, allUnexpandedAppointments, cancellationToken)
                };
            }
        }

        private static IEnumerable<Event> GetEventsFromCalendar(
            AppointmentCalendar calendar,
            IEnumerable<Appointment> allUnexpandedAppointments,
            CancellationToken cancellationToken)
        {
            foreach (var unexpandedAppointment in allUnexpandedAppointments)
            {
                // The unexpanded entry is used only for its LocalId. The appointment handed to the
                // converter is fetched again by that id.
                var appointment = calendar
                    .GetAppointmentAsync(unexpandedAppointment.LocalId)
                    .ExecuteSynchronously(cancellationToken);

                IReadOnlyList<AppointmentException> recurrenceExceptions = null;

                // Exceptions are requested only for recurring appointments, as the full record
                // shows them; otherwise null is passed through, which the converter accepts.
                if (appointment.Recurrence != null)
                {
                    recurrenceExceptions = calendar.FindExceptionsFromMasterAsync(unexpandedAppointment.LocalId)
                        .ExecuteSynchronously(cancellationToken);
                }

                yield return EventConverter.FromAppointment(
                    appointment.ToInterface(), recurrenceExceptions != null ? recurrenceExceptions
                    .Select(m => m.ToInterface()).ToList() :
                    null);
            }
        }
    }
}

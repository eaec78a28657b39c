/*
 * Turns a Windows appointment, read through wrapper interfaces, into the app's Event model,
 * including its alarm, attendees, recurrence rule and recurrence exceptions. FromAppointment is
 * the sole public entry. It fills the flat fields, then passes each nested part to a private
 * extension method that maps one Windows enum or object to its model counterpart. For a master
 * recurring appointment each exception is converted in turn, and a non-deleted exception is itself
 * built into an Event by calling FromAppointment again. Exceptions without an original start time
 * are logged and dropped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Windows.ApplicationModel.Appointments;
using SystemMigration.Data.Extensions;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers.Windows.Abstractions;
using DrasaZa;

namespace SystemMigration.Data.Providers.Windows
{
    [SupportedOSPlatform("windows10.0.10240.0")]
    internal static class EventConverter
    {
        /// <summary>
        /// recurrenceExceptions is only read when the recurrence is a master. Otherwise it may be
        /// null, as the calendar provider and ToEventRecurrenceException pass it.
        /// </summary>
        public static Event FromAppointment(IAppointment appointment, IReadOnlyList<IAppointmentException> recurrenceExceptions)
        {
            // The end is start plus duration, computed before conversion, so a 09:00 start with a
            // 1h30 duration ends at 10:30. A canceled meeting maps to Canceled and anything else
            // to Confirmed.
            var result = new Event
            {
                Title = appointment.Subject,
                Location = appointment.Location,
                Url = appointment.Uri?.AbsoluteUri,
                Notes = appointment.Details,
                Availability = appointment.BusyStatus.ToEventAvailability(),
                StartDate = appointment.StartTime.ToUniversalDateTime(),
                EndDate = appointment.StartTime.Add(appointment.Duration).ToUniversalDateTime(),
                IsAllDay = appointment.AllDay,
                Status = appointment.IsCanceledMeeting ? EventStatus.Canceled : EventStatus.Confirmed
            };

            // A reminder becomes one alarm placed before the start: the reminder span in seconds,
            // negated, so a 15-minute reminder gives -900. No reminder means no alarm.
            if (appointment.Reminder.HasValue)
            {
                result.Alarms.Add(new EventAlarm
                {
                    RelativeOffset = -appointment.Reminder.Value.TotalSeconds,
                    PlaySound = true
                });
            }

            // Each invitee becomes one attendee, in the order the appointment lists them.
            foreach (var invitee in appointment.Invitees)
            {
                result.Attendees.Add(invitee.ToEventParticipant());
            }

            // Only a series master carries the rule and the exceptions. The null-conditional gives
            // non-recurring appointments no rules and skips the exception list.
            if (appointment.Recurrence?.RecurrenceType == RecurrenceType.Master)
            {
                result.RecurrenceRules.Add(appointment.Recurrence.ToEventRecurrenceRule());

                foreach (var exception in recurrenceExceptions)
                {
                    // A null result means there was no original start time to match an occurrence.
                    // It is logged and left out rather than failing the whole event.
                    var convertedException = exception.ToEventRecurrenceException();
                    if (convertedException != null)
                    {
                        result.RecurrenceExceptions.Add(convertedException);
                    }
                    else
                    {
                        Logging.Log("Not adding exception for event; original start time is required but isn't set");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Out-of-office and working-elsewhere both collapse to Unavailable. Free and any unlisted
        /// value fall to Free.
        /// </summary>
        private static EventAvailability ToEventAvailability(this AppointmentBusyStatus busyStatus)
        {
            switch (busyStatus)
            {
                case AppointmentBusyStatus.Busy:
                    return EventAvailability.Busy;
                case AppointmentBusyStatus.Tentative:
                    return EventAvailability.Tentative;
                case AppointmentBusyStatus.OutOfOffice:
                case AppointmentBusyStatus.WorkingElsewhere:
                    return EventAvailability.Unavailable;
                case AppointmentBusyStatus.Free:
                default:
                    return EventAvailability.Free;
            }
        }

        private static EventParticipant ToEventParticipant(this IAppointmentInvitee invitee)
        {
            return new EventParticipant
            {
                Name = invitee.DisplayName,
                EmailAddress = invitee.Address,
                Role = invitee.Role.ToEventParticipantRole(),
                Type = invitee.Role.ToEventParticipantType(),
                Status = invitee.Response.ToEventParticipantStatus()
            };
        }

        /// <summary>
        /// Resource invitees map to NonParticipant. Any role other than required, optional or
        /// resource yields Unknown.
        /// </summary>
        private static EventParticipantRole ToEventParticipantRole(this AppointmentParticipantRole role)
        {
            switch (role)
            {
                case AppointmentParticipantRole.RequiredAttendee:
                    return EventParticipantRole.Required;
                case AppointmentParticipantRole.OptionalAttendee:
                    return EventParticipantRole.Optional;
                case AppointmentParticipantRole.Resource:
                    return EventParticipantRole.NonParticipant;
                default:
                    return EventParticipantRole.Unknown;
            }
        }

        /// <summary>
        /// Reads the same role as ToEventParticipantRole: only a resource becomes Resource, and
        /// every other role, unknown ones included, counts as Person.
        /// </summary>
        private static EventParticipantType ToEventParticipantType(this AppointmentParticipantRole role)
        {
            return role == AppointmentParticipantRole.Resource ?
                EventParticipantType.Resource :
                EventParticipantType.Person;
        }

        /// <summary>
        /// Responses other than tentative, accepted or declined map to Unknown.
        /// </summary>
        private static EventParticipantStatus ToEventParticipantStatus(this AppointmentParticipantResponse response)
        {
            switch (response)
            {
                case AppointmentParticipantResponse.Tentative:
                    return EventParticipantStatus.Tentative;
                case AppointmentParticipantResponse.Accepted:
                    return EventParticipantStatus.Accepted;
                case AppointmentParticipantResponse.Declined:
                    return EventParticipantStatus.Declined;
                default:
                    return EventParticipantStatus.Unknown;
            }
        }

        private static EventRecurrenceRule ToEventRecurrenceRule(this IAppointmentRecurrence recurrence)
        {
            var rule = new EventRecurrenceRule
            {
                Interval = (int)recurrence.Interval,
            };

            // Each unit sets the frequency and the by-parts it needs. The on-day units pair
            // weekdays with a set position, so the second Tuesday monthly becomes Monthly with
            // DaysOfTheWeek [Tuesday] and SetPositions [2]. An unlisted unit leaves Frequency as
            // the new rule had it.
            switch (recurrence.Unit)
            {
                case AppointmentRecurrenceUnit.Daily:
                    rule.Frequency = EventRecurrenceFrequency.Daily;
                    break;
                case AppointmentRecurrenceUnit.Weekly:
                    rule.Frequency = EventRecurrenceFrequency.Weekly;
                    rule.DaysOfTheWeek.AddRange(recurrence.DaysOfWeek.ToDaysOfWeek());
                    break;
                case AppointmentRecurrenceUnit.Monthly:
                    rule.Frequency = EventRecurrenceFrequency.Monthly;
                    rule.DaysOfTheMonth.Add((int)recurrence.Day);
                    break;
                case AppointmentRecurrenceUnit.MonthlyOnDay:
                    rule.Frequency = EventRecurrenceFrequency.Monthly;
                    rule.DaysOfTheWeek.AddRange(recurrence.DaysOfWeek.ToDaysOfWeek());
                    rule.SetPositions.Add(recurrence.WeekOfMonth.ToSetPosition());
                    break;
                case AppointmentRecurrenceUnit.Yearly:
                    rule.Frequency = EventRecurrenceFrequency.Yearly;
                    rule.DaysOfTheMonth.Add((int)recurrence.Day);
                    rule.MonthsOfTheYear.Add((int)recurrence.Month);
                    break;
                case AppointmentRecurrenceUnit.YearlyOnDay:
                    rule.Frequency = EventRecurrenceFrequency.Yearly;
                    rule.DaysOfTheWeek.AddRange(recurrence.DaysOfWeek.ToDaysOfWeek());
                    rule.MonthsOfTheYear.Add((int)recurrence.Month);
                    rule.SetPositions.Add(recurrence.WeekOfMonth.ToSetPosition());
                    break;
            }

            // An occurrence count wins over an until date when both are set. With neither, no End
            // is assigned here.
            if (recurrence.Occurrences.HasValue)
            {
                rule.End = new EventRecurrenceEnd
                {
                    RecurrenceCount = (int)recurrence.Occurrences.Value
                };
            }
            else if (recurrence.Until.HasValue)
            {
                rule.End = new EventRecurrenceEnd
                {
                    EndDate = recurrence.Until.Value.ToUniversalDateTime()
                };
            }

            return rule;
        }

        /// <summary>
        /// Adds one entry per set flag, always in Sunday-to-Saturday order. Monday|Wednesday gives
        /// [Monday, Wednesday], and no flags gives an empty list.
        /// </summary>
        private static List<EventRecurrenceDayOfWeek> ToDaysOfWeek(this AppointmentDaysOfWeek daysOfWeek)
        {
            var result = new List<EventRecurrenceDayOfWeek>();

            if (daysOfWeek.HasFlag(AppointmentDaysOfWeek.Sunday))
            {
                result.Add(new EventRecurrenceDayOfWeek
                {
                    DayOfWeek = EventWeekDay.Sunday
                });
            }

            if (daysOfWeek.HasFlag(AppointmentDaysOfWeek.Monday))
            {
                result.Add(new EventRecurrenceDayOfWeek
                {
                    DayOfWeek = EventWeekDay.Monday
                });
            }

            if (daysOfWeek.HasFlag(AppointmentDaysOfWeek.Tuesday))
            {
                result.Add(new EventRecurrenceDayOfWeek
                {
                    DayOfWeek = EventWeekDay.Tuesday
                });
            }

            if (daysOfWeek.HasFlag(AppointmentDaysOfWeek.Wednesday))
            {
                result.Add(new EventRecurrenceDayOfWeek
                {
                    DayOfWeek = EventWeekDay.Wednesday
                });
            }

            if (daysOfWeek.HasFlag(AppointmentDaysOfWeek.Thursday))
            {
                result.Add(new EventRecurrenceDayOfWeek
                {
                    DayOfWeek = EventWeekDay.Thursday
                });
            }

            if (daysOfWeek.HasFlag(AppointmentDaysOfWeek.Friday))
            {
                result.Add(new EventRecurrenceDayOfWeek
                {
                    DayOfWeek = EventWeekDay.Friday
                });
            }

            if (daysOfWeek.HasFlag(AppointmentDaysOfWeek.Saturday))
            {
                result.Add(new EventRecurrenceDayOfWeek
                {
                    DayOfWeek = EventWeekDay.Saturday
                });
            }

            return result;
        }

        /// <summary>
        /// Counts from the month's start, with Last as -1 counting from the end. Any other value
        /// throws, and nothing in FromAppointment catches it.
        /// </summary>
        private static int ToSetPosition(this AppointmentWeekOfMonth weekOfMonth)
        {
            switch (weekOfMonth)
            {
                case AppointmentWeekOfMonth.First:
                    return 1;
                case AppointmentWeekOfMonth.Second:
                    return 2;
                case AppointmentWeekOfMonth.Third:
                    return 3;
                case AppointmentWeekOfMonth.Fourth:
                    return 4;
                case AppointmentWeekOfMonth.Last:
                    return -1;
                default:
                    throw new ArgumentOutOfRangeException(nameof(weekOfMonth), weekOfMonth, null);
            }
        }

        /// <summary>
        /// A deleted occurrence keeps only its original date, while others also carry the changed
        /// occurrence as a full Event. The original start time identifies the replaced occurrence,
        /// so without it this returns null for the caller to skip.
        /// </summary>
        private static EventRecurrenceException ToEventRecurrenceException(this IAppointmentException exception)
        {
            if (!exception.Appointment.OriginalStartTime.HasValue)
            {
                return null;
            }

            var result = new EventRecurrenceException
            {
                IsDeleted = exception.IsDeleted,
                OriginalDate = exception.Appointment.OriginalStartTime.Value.ToUniversalDateTime()
            };

            if (!exception.IsDeleted)
            {
                result.UpdatedEvent = FromAppointment(exception.Appointment, null);
            }

            return result;
        }
    }
}

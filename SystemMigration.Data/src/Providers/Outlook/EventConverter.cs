/*
 * Maps an Outlook AppointmentItem to the app's Event model. FromAppointmentItem copies the core
 * fields and converts the start time zone, a reminder and the recipients. For a recurring series
 * it also converts the pattern and its exceptions, using private extension methods that translate
 * Outlook enums into the model's enums. Each exception that was changed rather than deleted is
 * converted by calling FromAppointmentItem again with recurrences turned off, so the recursion
 * stops after one level. Each switch has a default case for enum values it does not list.
 */
using System;
using SystemMigration.Data.Models;
using SystemMigration.Data.Extensions;

namespace SystemMigration.Data.Providers.Outlook;

using Outlook = Microsoft.Office.Interop.Outlook;

internal static class EventConverter
{
    /// <summary>
    /// includeRecurrences is false only when converting an exception occurrence. The default keeps
    /// the series rule and its exceptions.
    /// </summary>
    public static Event FromAppointmentItem(Outlook.AppointmentItem appointment, bool includeRecurrences = true)
    {
        var result = new Event
        {
            Title = appointment.Subject,
            Location = appointment.Location,
            Url = appointment.MeetingWorkspaceURL,
            Notes = appointment.Body,
            Availability = appointment.BusyStatus.ToEventAvailability(),
            StartDate = appointment.Start,
            EndDate = appointment.End,
            IsAllDay = appointment.AllDayEvent,
            Status = appointment.MeetingStatus.ToEventStatus()
        };
        
        // The Outlook time zone ID is resolved as a system time zone ID and then turned into an
        // IANA ID. FindSystemTimeZoneById throws if the ID is unknown, and that exception leaves
        // this method, so the whole event fails to convert.
        var startTimeZone = TimeZoneInfo.FindSystemTimeZoneById(appointment.StartTimeZone.ID);
        result.TimeZone = startTimeZone.GetIanaTimeZoneId();

        if (appointment.ReminderSet)
        {
            // The reminder becomes one alarm whose offset is negative seconds before the start.
            // For example, 15 minutes gives TotalSeconds 900 and a RelativeOffset of -900. With no
            // reminder set, Alarms is left as created.
            var timeSpan = TimeSpan.FromMinutes(appointment.ReminderMinutesBeforeStart);
            result.Alarms.Add(new EventAlarm
            {
                RelativeOffset = -timeSpan.TotalSeconds,
                PlaySound = appointment.ReminderPlaySound,
                
            });
        }

        // Every recipient becomes an attendee, in the order Outlook enumerates them.
        foreach (Outlook.Recipient recipient in appointment.Recipients)
            result.Attendees.Add(recipient.ToEventParticipant());

        if (appointment.IsRecurring && includeRecurrences)
        {
            // Only the single pattern Outlook exposes is converted, so RecurrenceRules gets one
            // entry per recurring event.
            var recurrencePattern = appointment.GetRecurrencePattern();
            result.RecurrenceRules.Add(RecurrenceRuleConverter.FromRecurrencePattern(recurrencePattern));

            // Exceptions are read from the pattern, and each keeps its original date so it can be
            // matched to the occurrence it replaces or removes.
            foreach (Outlook.Exception exception in recurrencePattern.Exceptions)
                result.RecurrenceExceptions.Add(exception.ToEventRecurrenceException());
        }
        
        return result;
    }

    /// <summary>
    /// Both out of office and working elsewhere map to Unavailable. Free and any unlisted value map
    /// to Free.
    /// </summary>
    static EventAvailability ToEventAvailability(this Outlook.OlBusyStatus busyStatus)
    {
        return busyStatus switch
        {
            Outlook.OlBusyStatus.olTentative => EventAvailability.Tentative,
            Outlook.OlBusyStatus.olBusy => EventAvailability.Busy,
            Outlook.OlBusyStatus.olOutOfOffice or Outlook.OlBusyStatus.olWorkingElsewhere => EventAvailability.Unavailable,
            _ => EventAvailability.Free,
        };
    }

    /// <summary>
    /// Only a meeting maps to Confirmed. Both cancel states map to Canceled, and every other status
    /// maps to None.
    /// </summary>
    static EventStatus ToEventStatus(this Outlook.OlMeetingStatus meetingStatus)
    {
        return meetingStatus switch
        {
            Outlook.OlMeetingStatus.olMeeting => EventStatus.Confirmed,
            Outlook.OlMeetingStatus.olMeetingCanceled or Outlook.OlMeetingStatus.olMeetingReceivedAndCanceled =>
                EventStatus.Canceled,
            _ => EventStatus.None
        };
    }
    
    static EventParticipant ToEventParticipant(this Outlook.Recipient recipient)
    {
        // Recipient.Type is a plain integer, cast here so the same value feeds both the role and
        // the type mappings.
        var olRecipientType = (Outlook.OlMeetingRecipientType)recipient.Type;
        
        return new EventParticipant
        {
            Name = recipient.Name,
            EmailAddress = recipient.Address,
            Role = olRecipientType.ToEventParticipantRole(),
            Type = olRecipientType.ToEventParticipantType(),
            Status = recipient.MeetingResponseStatus.ToEventParticipantStatus()
        };
    }

    static EventParticipantRole ToEventParticipantRole(this Outlook.OlMeetingRecipientType recipientType)
    {
        return recipientType switch
        {
            Outlook.OlMeetingRecipientType.olOrganizer => EventParticipantRole.Chair,
            Outlook.OlMeetingRecipientType.olRequired => EventParticipantRole.Required,
            Outlook.OlMeetingRecipientType.olOptional => EventParticipantRole.Optional,
            Outlook.OlMeetingRecipientType.olResource => EventParticipantRole.NonParticipant,
            _ => EventParticipantRole.Unknown
        };
    }

    /// <summary>
    /// Only a resource recipient counts as a Resource, matching its NonParticipant role. Every
    /// other type, including organizer, counts as a Person.
    /// </summary>
    static EventParticipantType ToEventParticipantType(this Outlook.OlMeetingRecipientType recipientType)
    {
        return recipientType == Outlook.OlMeetingRecipientType.olResource ? EventParticipantType.Resource : EventParticipantType.Person;
    }
    
    static EventParticipantStatus ToEventParticipantStatus(this Outlook.OlResponseStatus responseStatus)
    {
        // A recipient who has not responded is Pending. Any response status not listed here, such
        // as none or organized, maps to Unknown.
        return responseStatus switch
        {
            Outlook.OlResponseStatus.olResponseTentative => EventParticipantStatus.Tentative,
            Outlook.OlResponseStatus.olResponseAccepted => EventParticipantStatus.Accepted,
            Outlook.OlResponseStatus.olResponseDeclined => EventParticipantStatus.Declined,
            Outlook.OlResponseStatus.olResponseNotResponded => EventParticipantStatus.Pending,
            _ => EventParticipantStatus.Unknown
        };
    }

    static EventRecurrenceException ToEventRecurrenceException(this Outlook.Exception exception)
    {
        var result = new EventRecurrenceException
        {
            IsDeleted = exception.Deleted,
            OriginalDate = exception.OriginalDate
        };

        // A deleted occurrence keeps only its original date and the deleted flag, and UpdatedEvent
        // stays unset.
        if (!exception.Deleted)
        {
            result.UpdatedEvent = FromAppointmentItem(exception.AppointmentItem, includeRecurrences: false);
        }

        return result;
    }
}

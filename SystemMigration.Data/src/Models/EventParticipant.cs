/*
 * Holds one attendee of a meeting: a name, an address, and the person's role, kind and reply
 * status. The enum values are stored numbers, so their gaps must be kept.
 */
namespace SystemMigration.Data.Models
{
    public class EventParticipant
    {
        public string? Name { get; set; }
        public string? EmailAddress { get; set; }
        public EventParticipantRole Role { get; set; }
        public EventParticipantType Type { get; set; }
        public EventParticipantStatus Status { get; set; }
    }

    // Values as chosen in Event.cs.
    public enum EventParticipantRole
    {
        Unknown = 0,
        Required = 1,
        Optional = 2,
        Chair = 3,
        NonParticipant = 4
    }

    public enum EventParticipantType
    {
        /// <summary>
        /// No member is 2, so a raw 2 names no type.
        /// </summary>
        Person = 1,
        Resource = 3
    }

    public enum EventParticipantStatus
    {
        Unknown = 0,
        Pending = 1,
        Accepted = 2,
        Declined = 3,
        Tentative = 4
    }
}

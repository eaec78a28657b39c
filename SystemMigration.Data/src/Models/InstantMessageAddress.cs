/*
 * An instant-messaging handle of a contact: the service and the user name on it.
 */
namespace SystemMigration.Data.Models
{
    public partial class Contact
    {
        public class InstantMessageAddress
        {
            public string? Service { get; set; }
            public string? UserName { get; set; }
        }
    }
}

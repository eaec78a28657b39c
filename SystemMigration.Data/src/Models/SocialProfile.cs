/*
 * A contact's social network profile: service, user name, identifier and profile URL, all
 * optional.
 */
namespace SystemMigration.Data.Models
{
    public partial class Contact
    {
        public class SocialProfile
        {
            public string? UserName { get; set; }
            public string? Service { get; set; }
            public string? Url { get; set; }
            public string? UserIdentifier { get; set; }
        }
    }
}

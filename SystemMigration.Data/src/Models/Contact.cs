/*
 * A contact card for a person or an organization. It holds name parts with phonetic variants, work
 * details, a birthday, a note and an image. It also holds labeled collections of addresses,
 * emails, URLs, phones, social profiles, dates, relations and instant-message handles. The
 * collection properties are get-only and start as empty lists, so callers add to them instead of
 * replacing them and never read null. The image is stored only as a base64 string, and only the
 * two methods below set it.
 */
namespace SystemMigration.Data.Models
{
    public partial class Contact
    {
        public enum ContactType
        {
            Person,
            Organization
        }

        public ContactType Type { get; set; }
        public string? NamePrefix { get; set; }
        public string? GivenName { get; set; }
        public string? MiddleName { get; set; }
        public string? FamilyName { get; set; }
        public string? PreviousFamilyName { get; set; }
        public string? NameSuffix { get; set; }
        public string? Nickname { get; set; }
        public string? PhoneticGivenName { get; set; }
        public string? PhoneticMiddleName { get; set; }
        public string? PhoneticFamilyName { get; set; }
        public string? JobTitle { get; set; }
        public string? DepartmentName { get; set; }
        public string? OrganizationName { get; set; }
        public string? PhoneticOrganizationName { get; set; }
        public List<LabeledValue<Address>> PostalAddresses { get; } = new();
        public List<LabeledValue<string>> EmailAddresses { get; } = new();
        public List<LabeledValue<string>> UrlAddresses { get; } = new();
        public List<LabeledValue<string>> PhoneNumbers { get; } = new();
        public List<LabeledValue<SocialProfile>> SocialProfiles { get; } = new();
        public DateComponents? Birthday { get; set; }
        public List<LabeledValue<DateComponents>> Dates { get; } = new();
        public List<LabeledValue<string>> ContactRelations { get; } = new();
        public List<LabeledValue<InstantMessageAddress>> InstantMessageAddresses { get; } = new();
        public string? Note { get; set; }

        public string? ImageData { get; private set; }

        public void SetImageData(byte[] imageData)
        {
            // Encodes the raw bytes as base64 before storing them, so the bytes 1, 2, 3 are kept
            // as "AQID".
            SetImageBase64Data(Convert.ToBase64String(imageData));
        }

        public void SetImageBase64Data(string imageData)
        {
            ImageData = imageData;
        }
    }
}

/*
 * Postal address of a contact, nested in Contact, holding street, city, region, postal code,
 * country name and ISO country code, plus sub-area fields; every part is optional.
 */
namespace SystemMigration.Data.Models
{
    public partial class Contact
    {
        public class Address
        {
            public string? Street { get; set; }
            public string? City { get; set; }
            public string? State { get; set; }
            public string? PostalCode { get; set; }
            public string? Country { get; set; }
            public string? IsoCountryCode { get; set; }
            public string? SubAdministrativeArea { get; set; }
            public string? SubLocality { get; set; }
        }
    }
}

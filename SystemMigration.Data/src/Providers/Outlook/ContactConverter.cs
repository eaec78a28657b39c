/*
 * Converts an Outlook interop ContactItem into the app's Contact model in one pass.
 * FromContactItem copies the name, organization and note fields directly. It then fills each list
 * (postal addresses, phones, e-mails, web pages, dates and relations) through small Add helpers
 * that skip empty values, so the order of each list follows the call order below. When Outlook
 * reports a picture, it is read as raw bytes from a named attachment. The class holds no state, so
 * calls are independent of each other.
 */
using Microsoft.Office.Interop.Outlook;
using SystemMigration.Data.Models;
using SystemMigration.Data.Extensions;
using SystemMigration.SharedResources;

namespace SystemMigration.Data.Providers.Outlook;

internal static class ContactConverter
{
    /// <summary>
    /// Returns a new Contact each time. Values are passed through as Outlook gives them, with no
    /// trimming or normalization except for the children list below.
    /// </summary>
    public static Contact FromContactItem(ContactItem contact)
    {
        var result = new Contact
        {
            NamePrefix = contact.Title,
            GivenName = contact.FirstName,
            MiddleName = contact.MiddleName,
            FamilyName = contact.LastName,
            NameSuffix = contact.Suffix,
            Nickname = contact.NickName,

            OrganizationName = contact.CompanyName,
            DepartmentName = contact.Department,
            JobTitle = contact.JobTitle,

            Note = contact.Body,
        };

        // Each address block is added only when Outlook's combined address text is non-empty. The
        // stored Address is built from the separate street, city, state, postal code and country
        // fields, so the combined text itself is not kept.
        if (!string.IsNullOrEmpty(contact.HomeAddress))
            result.PostalAddresses.Add(new Contact.LabeledValue<Contact.Address>(Strings.CONTACT_LABEL_HOME, new Contact.Address
            {
                Street = contact.HomeAddressStreet,
                City = contact.HomeAddressCity,
                State = contact.HomeAddressState,
                PostalCode = contact.HomeAddressPostalCode,
                Country = contact.HomeAddressCountry
            }));
        
        if (!string.IsNullOrEmpty(contact.BusinessAddress))
            result.PostalAddresses.Add(new Contact.LabeledValue<Contact.Address>(Strings.CONTACT_LABEL_WORK, new Contact.Address
            {
                Street = contact.BusinessAddressStreet,
                City = contact.BusinessAddressCity,
                State = contact.BusinessAddressState,
                PostalCode = contact.BusinessAddressPostalCode,
                Country = contact.BusinessAddressCountry
            }));
        
        // The mailing address is stored under the primary label and follows the home and work
        // entries when those exist.
        if (!string.IsNullOrEmpty(contact.MailingAddress))
            result.PostalAddresses.Add(new Contact.LabeledValue<Contact.Address>(Strings.CONTACT_LABEL_PRIMARY, new Contact.Address
            {
                Street = contact.MailingAddressStreet,
                City = contact.MailingAddressCity,
                State = contact.MailingAddressState,
                PostalCode = contact.MailingAddressPostalCode,
                Country = contact.MailingAddressCountry
            }));
        
        if (!string.IsNullOrEmpty(contact.OtherAddress))
            result.PostalAddresses.Add(new Contact.LabeledValue<Contact.Address>(Strings.CONTACT_LABEL_OTHER, new Contact.Address
            {
                Street = contact.OtherAddressStreet,
                City = contact.OtherAddressCity,
                State = contact.OtherAddressState,
                PostalCode = contact.OtherAddressPostalCode,
                Country = contact.OtherAddressCountry
            }));
        
        // The second home and business numbers reuse the home and work labels, so PhoneNumbers can
        // hold two entries with the same label. Empty numbers are dropped, so positions in the
        // list do not map to fixed Outlook fields.
        AddPhoneNumber(result, Strings.CONTACT_LABEL_HOME, contact.HomeTelephoneNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_HOME, contact.Home2TelephoneNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_WORK, contact.BusinessTelephoneNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_WORK, contact.Business2TelephoneNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_MOBILE, contact.MobileTelephoneNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_PRIMARY, contact.PrimaryTelephoneNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_HOME_FAX, contact.HomeFaxNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_BUSINESS_FAX, contact.BusinessFaxNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_OTHER_FAX, contact.OtherFaxNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_PAGER, contact.PagerNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_RADIO, contact.RadioTelephoneNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_OTHER, contact.OtherTelephoneNumber);
        AddPhoneNumber(result, Strings.CONTACT_LABEL_ASSISTANT, contact.AssistantTelephoneNumber);
        
        // Each e-mail slot uses its Outlook display name as the label rather than a fixed label
        // string.
        AddEmailAddress(result, contact.Email1DisplayName, contact.Email1Address);
        AddEmailAddress(result, contact.Email2DisplayName, contact.Email2Address);
        AddEmailAddress(result, contact.Email3DisplayName, contact.Email3Address);
        
        AddUrlAddress(result, Strings.CONTACT_LABEL_PERSONAL, contact.PersonalHomePage);
        AddUrlAddress(result, Strings.CONTACT_LABEL_WEBSITE, contact.WebPage);
       
        AddDate(result, Strings.CONTACT_LABEL_BIRTHDAY, contact.Birthday);
        AddDate(result, Strings.CONTACT_LABEL_ANNIVERSARY, contact.Anniversary);
        
        AddRelatedPerson(result, Strings.CONTACT_LABEL_SPOUSE, contact.Spouse);
        AddRelatedPerson(result, Strings.CONTACT_LABEL_MANAGER, contact.ManagerName);
        AddRelatedPerson(result, Strings.CONTACT_LABEL_ASSISTANT, contact.AssistantName);

        // Children is one comma-separated string, so "Ann, Ben" becomes two child relations, "Ann"
        // and "Ben". Pieces that are empty after trimming, as from "Ann,,Ben" or a trailing comma,
        // are skipped by AddRelatedPerson.
        if (!string.IsNullOrEmpty(contact.Children))
            foreach (var child in contact.Children.Split(','))
                AddRelatedPerson(result, Strings.CONTACT_LABEL_CHILD, child.Trim());

        if (contact.HasPicture)
        {
            // The picture is looked up as the attachment named ContactPicture.jpg, and a null
            // result leaves the image unset even though HasPicture was true.
            var attachment = contact.Attachments["ContactPicture.jpg"];
            if (attachment != null)
            {
                // The bytes come from a binary property read through PropertyAccessor and are
                // handed to SetImageData as they are, with no format check.
                byte[]? pictureData = (byte[])attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102");
                result.SetImageData(pictureData);
            }
        }

        return result;
    }

    /// <summary>
    /// Adds the number under the label only when it is non-null and non-empty. A number made only
    /// of whitespace still passes.
    /// </summary>
    static void AddPhoneNumber(Contact contact, string label, string? phoneNumber)
    {
        if (!string.IsNullOrEmpty(phoneNumber))
            contact.PhoneNumbers.Add(new Contact.LabeledValue<string>(label, phoneNumber));
    }
    
    /// <summary>
    /// Uses the same empty check as AddPhoneNumber, but only the address is checked. The label
    /// comes from Outlook's display name and may itself be null or empty.
    /// </summary>
    static void AddEmailAddress(Contact contact, string label, string? emailAddress)
    {
        if (!string.IsNullOrEmpty(emailAddress))
            contact.EmailAddresses.Add(new Contact.LabeledValue<string>(label, emailAddress));
    }
    
    /// <summary>
    /// Adds to UrlAddresses under the same non-empty rule as the other helpers.
    /// </summary>
    static void AddUrlAddress(Contact contact, string label, string? website)
    {
        if (!string.IsNullOrEmpty(website))
            contact.UrlAddresses.Add(new Contact.LabeledValue<string>(label, website));
    }
    
    /// <summary>
    /// Skips the Dates.NotSet value and keeps only the year, month and day of any other date, so
    /// the time of day is dropped. For example, 1990-05-12 14:00 becomes Year 1990, Month 5, Day
    /// 12.
    /// </summary>
    static void AddDate(Contact contact, string label, DateTime date)
    {
        if (date != Dates.NotSet)
        {
            contact.Dates.Add(new Contact.LabeledValue<DateComponents>(label,
                new DateComponents { Year = date.Year, Month = date.Month, Day = date.Day }));
        }
    }
    
    /// <summary>
    /// Used for spouse, manager, assistant and each child. Names are stored as plain text, with no
    /// link to another contact.
    /// </summary>
    static void AddRelatedPerson(Contact contact, string label, string? name)
    {
        if (!string.IsNullOrEmpty(name))
            contact.ContactRelations.Add(new Contact.LabeledValue<string>(label, name));
    }
}

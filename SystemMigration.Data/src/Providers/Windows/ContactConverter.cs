/*
 * Copies a WinRT contact field by field into the Contact model in one synchronous pass: names and
 * notes, then job, then each labeled collection, then the picture. Every labeled list except
 * websites takes its label from a GetLabel overload chosen by the enum type of its kind, so a new
 * labeled collection needs its own overload. Dates are split so that a birthday fills Birthday and
 * the rest fill Dates. The picture is read by waiting on the WinRT stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using SystemMigration.Data.Models;
using SystemMigration.Data.Extensions;
using SystemMigration.SharedResources;
using WindowsContact = global::Windows.ApplicationModel.Contacts.Contact;

namespace SystemMigration.Data.Providers.Windows;

/// <summary>
/// Maps a WinRT contact into the program's Contact model, always as a person. Descriptions win over
/// kind-based labels.
/// </summary>
[SupportedOSPlatform("windows10.0.10240.0")]
internal static class ContactConverter
{
    /// <summary>
    /// Builds a new Contact and only reads the input. Each output list is appended in the source's
    /// order, so addresses, phones, emails, sites, dates and relations keep their order.
    /// </summary>
    public static Contact FromWindowsContact(WindowsContact contact)
    {
        // Name parts map one to one and are assigned as given, including null values.
        var result = new Contact
        {
            Type = Contact.ContactType.Person,
            NamePrefix = contact.HonorificNamePrefix,
            GivenName = contact.FirstName,
            MiddleName = contact.MiddleName,
            FamilyName = contact.LastName,
            NameSuffix = contact.HonorificNameSuffix,
            Nickname = contact.Nickname,
            Note = contact.Notes,
        };

        // Only the first job entry is kept; any others are dropped.
        var job = contact.JobInfo.FirstOrDefault();
        // With no job entry, the organization, department and title keep the model's defaults.
        if (job != null)
        {
            result.OrganizationName = job.CompanyName;
            result.DepartmentName = job.Department;
            result.JobTitle = job.Title;
        }

        foreach (var address in contact.Addresses)
        {
            // A non-empty description wins; for example, an address with a null Description and
            // Kind Work gets the Work label, while Description "Cottage" keeps "Cottage".
            string label = GetLabel(address.Description, address.Kind);
            // WinRT's Locality and Region map to City and State.
            result.PostalAddresses.Add(new Contact.LabeledValue<Contact.Address>(label, new Contact.Address
            {
                Street = address.StreetAddress,
                City = address.Locality,
                State = address.Region,
                PostalCode = address.PostalCode,
                Country = address.Country
            }));
        }

        foreach (var phone in contact.Phones)
        {
            string label = GetLabel(phone.Description, phone.Kind);
            // The number is stored as given, without formatting or validation.
            result.PhoneNumbers.Add(new Contact.LabeledValue<string>(label, phone.Number));
        }

        foreach (var email in contact.Emails)
        {
            string label = GetLabel(email.Description, email.Kind);
            result.EmailAddresses.Add(new Contact.LabeledValue<string>(label, email.Address));
        }

        foreach (var website in contact.Websites)
        {
            // Compared only with the empty string, so a null Description passes through as the
            // label.
            string label = website.Description != string.Empty ? website.Description : Strings.CONTACT_LABEL_WEBSITE;
            // RawValue is stored as the raw text, not parsed as a URI.
            result.UrlAddresses.Add(new Contact.LabeledValue<string>(label, website.RawValue));
        }

        // Only the first birthday is used. Any further birthdays stay in ImportantDates and go to
        // Dates.
        var birthday = contact.ImportantDates.FirstOrDefault(m => m.Kind == global::Windows.ApplicationModel.Contacts.ContactDateKind.Birthday);
        if (birthday != null)
        {
            // A missing month or day becomes 1, so a birthday that has only month 5 yields May 1.
            // Year is assigned as given.
            result.Birthday = new DateComponents
            {
                Year = birthday.Year,
                Month = (int)(birthday.Month ?? 1),
                Day = (int)(birthday.Day ?? 1)
            };
        }

        // Removes the chosen birthday object from the list. When there is no birthday, the
        // excluded item is null and nothing is removed.
        foreach (var date in contact.ImportantDates.Except(new[] { birthday }))
        {
            // Further birthdays reach this point without a description, so GetLabel gives them the
            // Birthday label.
            string label = GetLabel(date.Description, date.Kind);
            // A missing month or day defaults to 1 here, as it does for the birthday.
            result.Dates.Add(new Contact.LabeledValue<DateComponents>(label,
                new DateComponents
                {
                    Year = date.Year,
                    Month = (int)(date.Month ?? 1),
                    Day = (int)(date.Day ?? 1)
                }));
        }

        foreach (var relation in contact.SignificantOthers)
        {
            // The relationship enum serves as the kind; the value is only the related person's
            // name.
            string label = GetLabel(relation.Description, relation.Relationship);
            result.ContactRelations.Add(new Contact.LabeledValue<string>(label, relation.Name));
        }

        // A contact without a picture leaves the image unset. Otherwise SetImageData receives the
        // whole picture as one array.
        if (contact.SourceDisplayPicture != null)
        {
            // Blocks on the async open, and disposes the WinRT stream with its wrapper. This call
            // runs synchronously on the calling thread.
            using var data = contact.SourceDisplayPicture.OpenReadAsync().AsTask().GetAwaiter().GetResult().AsStream();
            // The picture is buffered in memory so that its full byte array can be handed over
            // once the read ends.
            using (var memory = new MemoryStream())
            {
                data.CopyTo(memory);
                result.SetImageData(memory.ToArray());
            }
        }

        return result;
    }

    /// <summary>
    /// Chosen for addresses by overload resolution on the enum type of the second argument.
    /// </summary>
    private static string GetLabel(string description, global::Windows.ApplicationModel.Contacts.ContactAddressKind addressKind)
    {
        if (!string.IsNullOrEmpty(description))
        {
            return description;
        }

        // Each GetLabel returns the non-empty description first, and otherwise a localized label
        // for the kind, falling back to Other.
        return addressKind switch
        {
            global::Windows.ApplicationModel.Contacts.ContactAddressKind.Home => Strings.CONTACT_LABEL_HOME,
            global::Windows.ApplicationModel.Contacts.ContactAddressKind.Work => Strings.CONTACT_LABEL_WORK,
            _ => Strings.CONTACT_LABEL_OTHER,
        };
    }

    /// <summary>
    /// Phone kinds have the most mapped labels; any kind without a case gets Other.
    /// </summary>
    private static string GetLabel(string description, global::Windows.ApplicationModel.Contacts.ContactPhoneKind phoneKind)
    {
        if (!string.IsNullOrEmpty(description))
        {
            return description;
        }

        return phoneKind switch
        {
            global::Windows.ApplicationModel.Contacts.ContactPhoneKind.Home => Strings.CONTACT_LABEL_HOME,
            global::Windows.ApplicationModel.Contacts.ContactPhoneKind.Mobile => Strings.CONTACT_LABEL_MOBILE,
            global::Windows.ApplicationModel.Contacts.ContactPhoneKind.Work => Strings.CONTACT_LABEL_WORK,
            global::Windows.ApplicationModel.Contacts.ContactPhoneKind.Pager => Strings.CONTACT_LABEL_PAGER,
            global::Windows.ApplicationModel.Contacts.ContactPhoneKind.BusinessFax => Strings.CONTACT_LABEL_BUSINESS_FAX,
            global::Windows.ApplicationModel.Contacts.ContactPhoneKind.HomeFax => Strings.CONTACT_LABEL_HOME_FAX,
            global::Windows.ApplicationModel.Contacts.ContactPhoneKind.Company => Strings.CONTACT_LABEL_COMPANY,
            global::Windows.ApplicationModel.Contacts.ContactPhoneKind.Assistant => Strings.CONTACT_LABEL_ASSISTANT,
            global::Windows.ApplicationModel.Contacts.ContactPhoneKind.Radio => Strings.CONTACT_LABEL_RADIO,
            _ => Strings.CONTACT_LABEL_OTHER,
        };
    }

    /// <summary>
    /// Email kinds map only Personal and Work; every other kind gets Other.
    /// </summary>
    private static string GetLabel(string description, global::Windows.ApplicationModel.Contacts.ContactEmailKind emailKind)
    {
        if (!string.IsNullOrEmpty(description))
        {
            return description;
        }

        return emailKind switch
        {
            global::Windows.ApplicationModel.Contacts.ContactEmailKind.Personal => Strings.CONTACT_LABEL_PERSONAL,
            global::Windows.ApplicationModel.Contacts.ContactEmailKind.Work => Strings.CONTACT_LABEL_WORK,
            _ => Strings.CONTACT_LABEL_OTHER,
        };
    }

    /// <summary>
    /// Called only for dates other than the chosen birthday, so its Birthday case labels the
    /// further birthdays.
    /// </summary>
    private static string GetLabel(string description, global::Windows.ApplicationModel.Contacts.ContactDateKind dateKind)
    {
        if (!string.IsNullOrEmpty(description))
        {
            return description;
        }

        return dateKind switch
        {
            global::Windows.ApplicationModel.Contacts.ContactDateKind.Birthday => Strings.CONTACT_LABEL_BIRTHDAY,
            global::Windows.ApplicationModel.Contacts.ContactDateKind.Anniversary => Strings.CONTACT_LABEL_ANNIVERSARY,
            _ => Strings.CONTACT_LABEL_OTHER,
        };
    }

    /// <summary>
    /// Relationships without a case get Other, as in the other overloads.
    /// </summary>
    private static string GetLabel(string description, global::Windows.ApplicationModel.Contacts.ContactRelationship relationship)
    {
        if (!string.IsNullOrEmpty(description))
        {
            return description;
        }

        return relationship switch
        {
            global::Windows.ApplicationModel.Contacts.ContactRelationship.Spouse => Strings.CONTACT_LABEL_SPOUSE,
            global::Windows.ApplicationModel.Contacts.ContactRelationship.Partner => Strings.CONTACT_LABEL_PARTNER,
            global::Windows.ApplicationModel.Contacts.ContactRelationship.Sibling => Strings.CONTACT_LABEL_SIBLING,
            global::Windows.ApplicationModel.Contacts.ContactRelationship.Parent => Strings.CONTACT_LABEL_PARENT,
            global::Windows.ApplicationModel.Contacts.ContactRelationship.Child => Strings.CONTACT_LABEL_CHILD,
            _ => Strings.CONTACT_LABEL_OTHER,
        };
    }
}

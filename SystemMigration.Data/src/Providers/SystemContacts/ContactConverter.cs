/*
 * Builds a Contact from the XML form of a Windows contact. FromContactXml checks the root element
 * and then hands each direct child to ProcessChildNode, which picks a handler by element name.
 * Most collection handlers read entries made of a value element and an optional LabelCollection
 * through GetLabeledValues, then turn the source labels into the shared localized labels. All
 * state lives in the Contact being filled, so a repeated element overwrites single fields and
 * appends to lists.
 */
using SystemMigration.Data.Models;
using SystemMigration.SharedResources;
using System.Xml;
using System.IO;
using System.Drawing;

namespace SystemMigration.Data.Providers.SystemContacts;

/// <summary>
/// Only static methods; nothing is kept between calls.
/// </summary>
internal class ContactConverter
{
   
    public static Contact FromContactXml(string xml)
    {
        var doc = new XmlDocument();
        // Malformed XML throws XmlException here, before any contact exists.
        doc.LoadXml(xml);

        if (doc.DocumentElement == null)
            throw new Exception("Invalid XML document");

        var nsmgr = new XmlNamespaceManager(doc.NameTable);
        // The prefix is bound to this namespace, so a contact root in any other namespace is not
        // found and throws below.
        nsmgr.AddNamespace("c", "http://schemas.microsoft.com/Contact");

        var contactNode = doc.SelectSingleNode("c:contact", nsmgr);
        if (contactNode == null)
            throw new Exception("Invalid contact XML");

        var contact = new Contact();
		
        // Itterate through the first level child nodes
        foreach (XmlNode node in contactNode.ChildNodes)
            ProcessChildNode(node, contact);

        return contact;
    }

    static void ProcessChildNode(XmlNode node, Contact contact)
    {
        // Matching is by local name, ignoring namespace, and is case-sensitive; unlisted names are
        // dropped. Name, position and photo are read from the first entry only, while the other
        // collections pass every entry.
        switch (node.LocalName)
        {
            case "NameCollection":
                ProcessNameNode(node.FirstChild, contact);
                break;
            case "PositionCollection":
                ProcessPositionNode(node.FirstChild, contact);
                break;
            case "PhysicalAddressCollection":
                ProcessPhysicalAddressCollectionNode(node.ChildNodes, contact);
                break;
            case "EmailAddressCollection":
                ProcessEmailAddressCollectionNode(node.ChildNodes, contact);
                break;
            case "UrlCollection":
                ProcessUrlCollectionNode(node.ChildNodes, contact);
                break;
            case "PhoneNumberCollection":
                ProcessPhoneNumberCollectionNode(node.ChildNodes, contact);
                break;
            case "DateCollection":
                ProcessDateCollectionNode(node.ChildNodes, contact);
                break;
            case "PersonCollection":
                ProcessPersonCollectionNode(node.ChildNodes, contact);
                break;
            case "PhotoCollection":
                ProcessPhotoNode(node.FirstChild, contact);
                break;
            case "Notes":
                ProcessNotesNode(node, contact);
                break;
        }
    }

    static void ProcessNameNode(XmlNode node, Contact contact)
    {
        // An empty collection has no first child, so nothing is set.
        if (node == null)
            return;
		
        // Iterate through the name componant nodes
        foreach (XmlNode child in node.ChildNodes)
        {
            var value = child.InnerText;
            switch (child.LocalName)
            {
                // The name's Title becomes the prefix; the job title comes from PositionCollection
                // instead.
                case "Title":
                    contact.NamePrefix = value;
                    break;
                case "GivenName":
                    contact.GivenName = value;
                    break;
                case "MiddleName":
                    contact.MiddleName = value;
                    break;
                case "FamilyName":
                    contact.FamilyName = value;
                    break;
                case "NickName":
                    contact.Nickname = value;
                    break;
            }
        }
    }

    static void ProcessPositionNode(XmlNode node, Contact contact)
    {
        if (node == null)
            return;
		
        // Iterate through the position componant nodes
        foreach (XmlNode child in node.ChildNodes)
        {
            var value = child.InnerText;
            switch (child.LocalName)
            {
                case "JobTitle":
                    contact.JobTitle = value;
                    break;
                case "Department":
                    contact.DepartmentName = value;
                    break;
                case "Company":
                    contact.OrganizationName = value;
                    break;
            }
        }
    }

    /// <summary>
    /// Each child is one address, and each one is added, even with no known parts.
    /// </summary>
    static void ProcessPhysicalAddressCollectionNode(XmlNodeList nodes, Contact contact)
    {
        // There a multiple physical address nodes (1 per address)
        foreach (XmlNode child in nodes)
        {
            string? label = null;
            var address = new Contact.Address();

            // Iterate through the address value componant nodes
            foreach (XmlNode node in child.ChildNodes)
            {
                var value = node.InnerText;
                switch (node.LocalName)
                {
                    case "Street":
                        address.Street = value;
                        break;
                    case "Locality":
                        address.City = value;
                        break;
                    case "Region":
                        address.State = value;
                        break;
                    case "PostalCode":
                        address.PostalCode = value;
                        break;
                    case "Country":
                        address.Country = value;
                        break;
                    case "LabelCollection":
                      // Only the first label counts: Personal then Business gives home.
                      label = GetLabelsFromCollection(node.ChildNodes).FirstOrDefault();
                      break;
                }
            }

            // Any label but Personal, or no LabelCollection at all, is filed as work.
            var labelString = label == "Personal"
                ? Strings.CONTACT_LABEL_HOME
                : Strings.CONTACT_LABEL_WORK;

            contact.PostalAddresses.Add(new Contact.LabeledValue<Contact.Address>(labelString, address));
        }
    }

    static void ProcessEmailAddressCollectionNode(XmlNodeList nodes, Contact contact)
    {
        foreach (var (value, labels) in GetLabeledValues(nodes, "Address"))
        {
            // With no LabelCollection, labels is null, which gives the other label, as an empty
            // one does.
            var label =  labels?.FirstOrDefault() == "Preferred"
                ? Strings.CONTACT_LABEL_PRIMARY
                : Strings.CONTACT_LABEL_OTHER;

            contact.EmailAddresses.Add(new Contact.LabeledValue<string>(label, value));
        }
    }

    static void ProcessUrlCollectionNode(XmlNodeList nodes, Contact contact)
    {
        foreach (var (value, labels) in GetLabeledValues(nodes, "Value"))
        {
            var label = labels?.FirstOrDefault() == "Personal"
                ? Strings.CONTACT_LABEL_PERSONAL
                : Strings.CONTACT_LABEL_WORK;
            
            contact.UrlAddresses.Add(new Contact.LabeledValue<string>(label, value));
        }
    }

    static void ProcessPhoneNumberCollectionNode(XmlNodeList nodes, Contact contact)
    {
        foreach (var (value, labels) in GetLabeledValues(nodes, "Number"))
        {
            var label = GetLocalizedLabelForPhoneNumberLabels(labels);
            
            contact.PhoneNumbers.Add(new Contact.LabeledValue<string>(label, value));
        }
    }

    /// <summary>
    /// Labels are joined in order, so order matters. Voice then Personal gives "Voice/Personal" and
    /// the home label, while Personal then Voice falls to other. Null labels join to an empty
    /// string, which is also other.
    /// </summary>
    static string GetLocalizedLabelForPhoneNumberLabels(string[]? labels)
    {
        var labelsString = string.Join("/", labels ?? Array.Empty<string>());
        switch (labelsString)
        {
            case "Cellular":
                return Strings.CONTACT_LABEL_MOBILE;
            case "Pager":
                return Strings.CONTACT_LABEL_PAGER;
            case "Voice/Personal":
                return Strings.CONTACT_LABEL_HOME;
            case "Fax/Personal":
                return Strings.CONTACT_LABEL_HOME_FAX;
            case "Voice/Business":
                return Strings.CONTACT_LABEL_WORK;
            case "Fax/Business":
                return Strings.CONTACT_LABEL_BUSINESS_FAX;
            default:
                return Strings.CONTACT_LABEL_OTHER;
        }
    }

    static void ProcessDateCollectionNode(XmlNodeList nodes, Contact contact)
    {
        foreach (var (value, labels) in GetLabeledValues(nodes, "Value"))
        {
            // The text is parsed in invariant culture and shifted to UTC before its parts are
            // taken. So 1990-05-06T23:00:00-02:00 gives 7 May. Text that is not a date throws
            // FormatException and ends the whole conversion.
            var date = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
            // The year is always set here, so a birthday read this way never lacks one.
            var dateComponents = new DateComponents { Year = date.Year, Month = date.Month, Day = date.Day };
            var label = labels?.FirstOrDefault();
            // Only the first label is checked. A later birthday replaces an earlier one, and dates
            // with other labels are dropped.
            if (label == "wab:Birthday")
            {
                contact.Birthday = dateComponents;
            } 
            else if (label == "wab:Anniversary")
            {
                contact.Dates.Add(new Contact.LabeledValue<DateComponents>(Strings.CONTACT_LABEL_ANNIVERSARY,
                    dateComponents));
            }
        }
    }
    
    static void ProcessPersonCollectionNode(XmlNodeList nodes, Contact contact)
    {
        // Relations come from FormattedName, and only spouse and child are kept.
        foreach (var (value, labels) in GetLabeledValues(nodes, "FormattedName"))
        {
            var label = labels?.FirstOrDefault();
            if (label == "wab:Spouse")
            {
                contact.ContactRelations.Add(new Contact.LabeledValue<string>(Strings.CONTACT_LABEL_SPOUSE, value));
            } 
            else if (label == "wab:Child")
            {
                contact.ContactRelations.Add(new Contact.LabeledValue<string>(Strings.CONTACT_LABEL_CHILD, value));
            }
        }
    }

    static void ProcessPhotoNode(XmlNode node, Contact contact)
    {
        if (node == null)
            return;

        // Iterate through the photo componant nodes
        foreach (XmlNode child in node.ChildNodes)
        {
            // First check if a URL is set pointing to the image data; a file that can't be read
            // leaves the contact without its picture.
            if (child.LocalName == "Url")
            {
                // Url holds a file path read from disk. Only I/O and access errors are caught and
                // logged; other exceptions propagate.
                try
                {
                    using var fileStream = File.OpenRead(child.InnerText);
                    using var stream = new MemoryStream();
                    fileStream.CopyTo(stream);

                    // Url and Value children are both passed to the contact in document order, so
                    // one entry can set image data twice.
                    contact.SetImageData(stream.ToArray());
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    DrasaZa.Logging.Log("Failed to read contact photo: " + e.Message);
                }
            }

            // Or check if the image data is Base64 encoded in a Value node
            if (child.LocalName == "Value")
                contact.SetImageBase64Data(child.InnerText);
        }
    }

    static void ProcessNotesNode(XmlNode node, Contact contact)
    {
        // The text of the whole node becomes the note, and an empty element gives an empty string.
        contact.Note = node.InnerText;
    }

    /// <summary>
    /// A lazy iterator over the entries. If the value element repeats, the last one wins; labels
    /// stays null without a LabelCollection, so callers test it with ?.
    /// </summary>
    static IEnumerable<(string, string[]?)> GetLabeledValues(XmlNodeList nodes, string valueNodeName)
    {
        foreach (XmlNode child in nodes)
        {
            string? value = null;
            string[]? labels = null;
            
            foreach (XmlNode node in child.ChildNodes)
            {
                if (node.LocalName == valueNodeName)
                {
                    value = node.InnerText;
                }
                else if (node.LocalName == "LabelCollection")
                {
                    labels = GetLabelsFromCollection(node.ChildNodes);
                }
            }
			
            // Entries with no value element are skipped, even when they have labels.
            if(value != null)
                yield return (value, labels!);
        }
    }

    static string[] GetLabelsFromCollection(XmlNodeList nodes)
    {
       // Gives each label child's text in document order; an empty collection gives an empty
       // array.
       return nodes.Cast<XmlNode>().Select(m => m.InnerText).ToArray();
    }
}

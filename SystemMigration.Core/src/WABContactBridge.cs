/*
 * Adapts a Windows Address Book contact to the shared Contact type by copying its single-value,
 * multi-value and label dictionaries and marking it WindowsAddressBook.
 */
using SMWABContacts;

namespace SystemMigration.Core
{
    public class WABContactBridge : Contact
    {
        public WABContactBridge(SMWABContact wabContact)
            : base()
        {
            this.singleValueDictionary = wabContact.GetSingleValueDictionary();
            this.multiValueDictionary = wabContact.GetMultipleValueDictionary();
            this.multiLabelDictionary = wabContact.GetMultipleValueLabelDictionary();
            this.contactType = ContactType.WindowsAddressBook;
        }
    }
}

/*
 * Adapts an Outlook contact to the shared Contact type by taking over its three value
 * dictionaries.
 */
namespace SystemMigration.Core
{
    public class OutlookContactBridge : Contact
    {
        public OutlookContactBridge(SMOutlookSupport.OutlookContact contact)
            : base()
        {
            this.singleValueDictionary = contact.singleValueDictionary;
            this.multiValueDictionary = contact.multiValueDictionary;
            this.multiLabelDictionary = contact.multiLabelDictionary;
        }
    }
}

/*
 * Gathers mail messages that belong to no known account, from Outlook Express and from Outlook,
 * into one shared pseudo-account so they can be archived as .emlx files. A single instance is
 * created lazily and reused. PopulateFiles fills its file list once, wrapping each message in a
 * file adapter and an EmlxFile whose archive URL sits under mail, the account source and the
 * account name. Once any message is added, the account reports that it cannot be transferred
 * across sessions, and CleanUp closes MAPI for the Outlook side.
 */
using System.Collections.Generic;
using DrasaZa;
using Resources = SystemMigration.Core.Resources;
using SystemMigration.Core.Archives;
using SMOutlookSupport;
using SMOESupport;

namespace SystemMigration.Core
{
    class MailOrphanage : MailAccount
    {
        private static MailOrphanage sOrphanAccount;
        /// <summary>
        /// Set as soon as any message file is added, after which CanBeTransferredCrossSession
        /// returns false.
        /// </summary>
        private bool currentSessionOnly = false;

        private MailOrphanage(string shortname) : base(shortname)
        {
        }

        /// <summary>
        /// Returns the shared instance, creating it on the first call. The shortname matters only
        /// then, so a call with "y" after a call with "x" still returns the account built for "x".
        /// </summary>
        public static MailOrphanage OrphanedMessageAccount(string shortname)
        {
            if (sOrphanAccount != null)
            {
                return sOrphanAccount;
            }
            else
            {
                sOrphanAccount = new MailOrphanage(shortname);
                sOrphanAccount.accountSource = MailAccountSource.Orphanage;
                sOrphanAccount.accountName = Resources.Localizable.OTHER_MESSAGES;
                sOrphanAccount.displayName = Resources.Localizable.OTHER_MESSAGES;
                sOrphanAccount.emailAddress = "<<orphanage>>";
                sOrphanAccount.accountType = MailAccountType.POP3;
                return sOrphanAccount;
            }
        }

        public override string DisplayName()
        {
            return Resources.Localizable.OTHER_MESSAGES;
        }

        public override string GetSourceMailClientName()
        {
            return "Orphaned Mailboxes";
        }

        public override void PopulateFiles(ref System.Boolean cancel)
        {
            // A non-null list means the files were already gathered, so repeated calls reuse it
            // and do not query the mail stores again.
            if (_files != null)
            {
                return;
            }
            _files = new LinkedList<File>();

            // Get the orphaned OE messages.
            OEManager oe = OEManager.SharedManager();
            if (oe != null)
            {
                // Builds the OE map from the addresses in sVendedOLOEAddresses before orphaned
                // messages are requested, passing cancel through so the caller can stop it.
                oe.CreateMap(sVendedOLOEAddresses, ref cancel);
                LinkedList<OEMessage> oeMessages = oe.OrphanedMessages();
                if (oeMessages != null)
                {
                    Logging.Log("Retrieved {0} orphaned Outlook Express messages", oeMessages.Count);
                    string[] baseURLElements = { "mail", accountSource.ToString(), accountName };
                    foreach (OEMessage oeMessage in oeMessages)
                    {
                        OEFile oeFile = new OEFile(oeMessage);
                        // Each OE message is wrapped as an OEFile, then a WindowsTextFile, then an
                        // EmlxFile that adds the attributes, remote ID and archive URL.
                        WindowsTextFile textFile = new WindowsTextFile(oeFile);
                        // For a parent folder path of Inbox this gives Inbox/ followed by the text
                        // file's name and .emlx, relative to the account's base URL elements.
                        string relativePath = oeMessage.GetParentFolderPath() + "/" + textFile.GetName() + ".emlx";
                        string oeArchiveURL = File.EncodedArchiveURLString(ownerShortname, baseURLElements, relativePath);
                        _files.AddLast(new EmlxFile(textFile, oeMessage.GetAttributes(), oeMessage.GetRemoteID(), oeArchiveURL));
                        currentSessionOnly = true;
                    }
                    if (SystemProfile.HasSupportedOutlookInstalled())
                    {
                        // The Outlook map is built here only after OE messages were found. If it
                        // fails, the method returns with just the OE files, skipping the Outlook
                        // orphans below.
                        if (!OutlookMessageCache.MapAllMessages(sVendedOLOEAddresses, ref cancel)) {
                            Logging.Log("*** Failed to initialize Outlook message map");
                            return;
                        };
                    }
                }
            }
            else
            {
                Logging.Log("Omitting orphaned OE messages because OE is inaccessible");
            }

            // This runs whether or not OE was reachable, using the Outlook cache as it stands at
            // this point.
            LinkedList<OutlookMapiMessage> orphanedOutlook = OutlookMessageCache.GetAllOrphanedMessages();
            if (orphanedOutlook != null)
            {
                Logging.Log("Retrieved {0} orphaned Outlook messages", orphanedOutlook.Count);
                string[] baseURLElements2 = { "mail", accountSource.ToString(), accountName };
                foreach (OutlookMapiMessage orphanedOutlookMessage in orphanedOutlook)
                {
                    MapiFile mapiFile = new MapiFile(orphanedOutlookMessage);
                    // A message path of Store/Inbox/msg7 in folder Inbox yields the relative path
                    // Inbox/msg7.emlx.
                    string name = Strings.LastComponentWithDelimiter(orphanedOutlookMessage.path, "/");
                    string relativePath = orphanedOutlookMessage.folderName + "/" + name + ".emlx";
                    string outlookArchiveURL = File.EncodedArchiveURLString(ownerShortname, baseURLElements2, relativePath);
                    _files.AddLast(new EmlxFile(mapiFile, orphanedOutlookMessage.attributes, orphanedOutlookMessage.remoteID, outlookArchiveURL));
                    currentSessionOnly = true;
                }
            }
        }

        public override void CleanUp()
        {
            OutlookMessageCache.CloseMAPI();
        }

        public override bool CanBeTransferredCrossSession()
        {
            return !currentSessionOnly;
        }
    }
}

/*
 * Finds a user's mail accounts across several Windows mail clients and exposes each account's
 * settings as archive attributes. MailAccountsForUser picks a loader order by OS major version and
 * gathers accounts from the Windows Mail, Windows Live Mail, Outlook Express 5 and Outlook
 * loaders. It appends an orphaned-message account when any were found. Each account keeps its
 * settings in protected fields that derived account types fill in, and Attributes turns them into
 * a cached dictionary with a RootURL under the owner's shortname. The conflict methods collect
 * names per client, and GetMessageAttributesForAccount reads POP3 UIDLs per account file from an
 * MSMessageStore, caching them per store for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SMNativeUtils;
using DrasaZa;
using SystemMigration.Core.Archives;
using SystemMigration.Core.Resources;

namespace SystemMigration.Core
{
    public class MailAccount : IBackingObject
    {
        protected static List<string> sVendedOLOEAddresses = null;

        /// <summary>
        /// Gathers the critical conflict name from each client class that applies to this OS and
        /// skips nulls. Outlook and Windows Live Mail are always asked. Outlook Express is asked
        /// only on major version 5 and Windows Mail only on major version 6, so any other major
        /// version asks neither of those two.
        /// </summary>
        public static List<string> CriticalConflicts()
        {
            List<string> conflicts = new List<string>();
            string name = OutlookMailAccount.CriticalConflictName();
            if (name != null)
            {
                conflicts.Add(name);
            }
            if (System.Environment.OSVersion.Version.Major == 5)
            {
                name = OutlookExpressAccount.CriticalConflictName();
                if (name != null)
                {
                    conflicts.Add(name);
                }
            }
            else if (System.Environment.OSVersion.Version.Major == 6)
            {
                name = WindowsMailAccount.CriticalConflictName();
                if (name != null)
                {
                    conflicts.Add(name);
                }
            }
            name = WindowsLiveMailAccount.CriticalConflictName();
            if (name != null)
            {
                conflicts.Add(name);
            }
            return conflicts;
        }

        /// <summary>
        /// Uses the same per-version selection as CriticalConflicts, but collects each client's
        /// recommended conflict name instead.
        /// </summary>
        public static List<string> NoncriticalConflicts()
        {
            List<string> conflicts = new List<string>();
            string name = OutlookMailAccount.RecommendedConflictName();
            if (name != null)
            {
                conflicts.Add(name);
            }
            if (System.Environment.OSVersion.Version.Major == 5)
            {
                name = OutlookExpressAccount.RecommendedConflictName();
                if (name != null)
                {
                    conflicts.Add(name);
                }
            }
            else if (System.Environment.OSVersion.Version.Major == 6)
            {
                name = WindowsMailAccount.RecommendedConflictName();
                if (name != null)
                {
                    conflicts.Add(name);
                }
            }
            name = WindowsLiveMailAccount.RecommendedConflictName();
            if (name != null)
            {
                conflicts.Add(name);
            }
            return conflicts;
        }

        /// <summary>
        /// Only IMAP accounts qualify here; derived types may override this.
        /// </summary>
        public virtual bool CanBeTransferredCrossSession()
        {
            return (accountType == MailAccountType.IMAP);
        }

        /// <summary>
        /// Builds the full account list for one user. On major version 5 the order is Outlook
        /// Express 5, Windows Live Mail, then Outlook. On every other version it is Windows Mail,
        /// Windows Live Mail, Outlook, then Outlook Express 5. Loaders that return null are
        /// skipped, and Outlook is consulted only when SystemProfile reports a supported install.
        /// </summary>
        public static LinkedList<MailAccount> MailAccountsForUser(string shortname, string sid)
        {
            LinkedList<MailAccount> accounts = new LinkedList<MailAccount>();
            if (System.Environment.OSVersion.Version.Major == 5)
            {
                LinkedList<MailAccount> sources = LoadOutlookExpress5AccountsForUser(shortname, sid);
                if (sources != null)
                {
                    foreach (MailAccount source in sources)
                    {
                        accounts.AddLast(source);
                    }
                }
                sources = LoadWindowsLiveMailAccountsForUser(shortname, sid);
                if (sources != null)
                {
                    foreach (MailAccount source in sources)
                    {
                        accounts.AddLast(source);
                    }
                }
                if (SystemProfile.HasSupportedOutlookInstalled())
                {
                    sources = OutlookMailAccount.MailAccountsWithSID(shortname, sid);
                    if (sources != null)
                    {
                        foreach (MailAccount source in sources)
                        {
                            accounts.AddLast(source);
                        }
                    }
                }
            }
            else
            {
                // Every major version other than 5 takes this branch, including 6 and later, and
                // Outlook Express 5 accounts are still gathered last here.
                LinkedList<MailAccount> sources = LoadWindowsMailAccountsForUser(shortname, sid);
                if (sources != null)
                {
                    foreach (MailAccount source in sources)
                    {
                        accounts.AddLast(source);
                    }
                }
                sources = LoadWindowsLiveMailAccountsForUser(shortname, sid);
                if (sources != null)
                {
                    foreach (MailAccount source in sources)
                    {
                        accounts.AddLast(source);
                    }
                }
                if (SystemProfile.HasSupportedOutlookInstalled())
                {
                    sources = OutlookMailAccount.MailAccountsWithSID(shortname, sid);
                    if (sources != null)
                    {
                        foreach (MailAccount source in sources)
                        {
                            accounts.AddLast(source);
                        }
                    }
                }
                sources = LoadOutlookExpress5AccountsForUser(shortname, sid);
                if (sources != null)
                {
                    foreach (MailAccount source in sources)
                    {
                        accounts.AddLast(source);
                    }
                }
            }
            // The orphaned-message account is appended last, and only when at least one real
            // account was found. A user with no accounts therefore gets an empty list rather than
            // a lone orphan entry.
            if (accounts.Count > 0)
            {
                accounts.AddLast(MailOrphanage.OrphanedMessageAccount(shortname));
            }
            return accounts;
        }

        /// <summary>
        /// Account settings default to null, false, -1 or an Error/None enum value. Nothing in this
        /// class assigns them, so they keep those defaults unless a derived account type fills them
        /// in. ToString and Attributes pass them through unchanged, so an unset port appears as -1.
        /// </summary>
        protected string accountName = null;
        protected MailAccountType accountType = MailAccountType.Error;
        protected MailAccountSource accountSource = MailAccountSource.Error;
        protected string emailAddress = null;
        protected string displayName = null;
        protected string incomingMailServer = null;
        protected string incomingUsername = null;
        protected bool incomingUseSSL = false;
        protected int incomingPort = -1;
        protected bool incomingUseTLS = false;
        protected bool incomingUseSPA = false;
        protected bool checkForNewMail = false;
        protected string rootIMAPFolder = null;
        protected bool leaveMailOnServer = false;
        protected bool expireMail = false;
        protected int daysUntilExpiration = 0;
        protected string outgoingMailServer = null;
        protected string outgoingMailUsername = null;
        protected bool outgoingUseSSL = false;
        protected int outgoingPort = -1;
        protected bool outgoingUseTLS = false;

        /// <summary>
        /// Default mailbox paths are optional; Attributes writes a key for each one only when it is
        /// non-null.
        /// </summary>
        protected string defaultInboxPath = null;
        protected string defaultDraftboxPath = null;
        protected string defaultOutboxPath = null;
        protected string defaultSentboxPath = null;
        protected string defaultJunkboxPath = null;
        protected string defaultTrashboxPath = null;

        protected MailAuthenticationMethod incomingAuthentication = MailAuthenticationMethod.None;

        protected MailAuthenticationMethod outgoingAuthentication = MailAuthenticationMethod.None;

        /// <summary>
        /// Set by the constructor and used by Attributes as the owner part of RootURL.
        /// </summary>
        protected string ownerShortname = null;

        /// <summary>
        /// Files returns this field as is, so it stays null unless a derived type assigns a list.
        /// </summary>
        protected LinkedList<File> _files = null;
        protected bool _populated = false;
        /// <summary>
        /// Lazily built cache for Attributes; once set, it is returned without rereading the
        /// fields.
        /// </summary>
        private Dictionary<string, object> _attributes;

        #region Account Info Getters

        public MailAccount(string shortName)
        {
            ownerShortname = shortName;
        }

        /// <summary>
        /// Scans each subdirectory of the Windows Mail base path for top-level .oea files, skipping
        /// Backup, Local Folders, Microsoft Communities and Stationery. It returns null, not an
        /// empty list, when the base path is missing, and MailAccountsForUser treats both the same
        /// way.
        /// </summary>
        private static LinkedList<MailAccount> LoadWindowsMailAccountsForUser(string shortname, string sid)
        {
            string basePath = WindowsMailAccount.GetBasepathForShortnameAndSid(shortname, sid);
            LinkedList<MailAccount> accounts = new LinkedList<MailAccount>();
            if (!System.IO.Directory.Exists(basePath))
            {
                return null;
            }
            foreach (string directory in System.IO.Directory.GetDirectories(basePath))
            {
                // The suffix checks include the backslash, so a folder named "My Backup" is not
                // skipped. "Local Folders" is held back for the separate pass below.
                if (directory.EndsWith("\\Backup") || directory.EndsWith("\\Local Folders") ||
                    directory.EndsWith("\\Microsoft Communities") || directory.EndsWith("\\Stationery"))
                {
                    continue;
                }
                foreach (string accountPath in System.IO.Directory.GetFiles(directory, "*.oea"))
                {
                    WindowsMailAccount account = new WindowsMailAccount(shortname);
                    // An account whose file fails InitWithAccountPath is dropped without notice.
                    if (account.InitWithAccountPath(accountPath))
                    {
                        accounts.AddLast(account);
                    }
                }
            }
            // Local Folders is read after all other directories, so its accounts always come last
            // in the returned list.
            string localFoldersPath = basePath + "\\Local Folders";
            if (System.IO.Directory.Exists(localFoldersPath))
            {
                foreach (string accountPath in System.IO.Directory.GetFiles(localFoldersPath, "*.oea"))
                {
                    WindowsMailAccount account = new WindowsMailAccount(shortname);
                    if (account.InitWithAccountPath(accountPath))
                    {
                        accounts.AddLast(account);
                    }
                }
            }
            return accounts;
        }

        /// <summary>
        /// Reads accounts from HKEY_USERS under the given SID. It returns an empty list, not null,
        /// when the Accounts key is absent. It keeps only subkeys whose names start with "000000"
        /// and whose account initializes successfully.
        /// </summary>
        private static LinkedList<MailAccount> LoadOutlookExpress5AccountsForUser(string shortname, string sid)
        {
            RegistryKey users = Registry.Users;
            LinkedList<MailAccount> accounts = new LinkedList<MailAccount>();
            RegistryKey accountsKey = users.OpenSubKey(sid + "\\Software\\Microsoft\\Internet Account Manager\\Accounts");
            if (accountsKey == null)
            {
                return accounts;
            }
            foreach (string accountNumber in accountsKey.GetSubKeyNames())
            {
                if (accountNumber.StartsWith("000000"))
                {
                    OutlookExpressAccount account = new OutlookExpressAccount(shortname);
                    if (account.InitWithSIDAndAccountNumber(sid, accountNumber))
                    {
                        accounts.AddLast(account);
                    }
                }
            }
            // The key is closed only on the path that reaches this line; the early return above
            // has no key to close.
            accountsKey.Close();
            return accounts;
        }

        /// <summary>
        /// Joins the path from UserProfile._HomeDirectoryForUser with
        /// SystemProfile.AppSupportDirectoryForPlatform and \Microsoft\Windows Live Mail, and
        /// returns null when that folder does not exist. Each subfolder not in excludedFolders is
        /// searched for top-level .oeaccount files.
        /// </summary>
        private static LinkedList<MailAccount> LoadWindowsLiveMailAccountsForUser(string shortname, string sid)
        {
            string homeDirectory = UserProfile._HomeDirectoryForUser(shortname, sid);
            string liveMailSubpath = SystemProfile.AppSupportDirectoryForPlatform() + "\\Microsoft\\Windows Live Mail";
            string liveMailPath = homeDirectory + liveMailSubpath;
            LinkedList<MailAccount> accounts = new LinkedList<MailAccount>();
            if (!System.IO.Directory.Exists(liveMailPath))
            {
                return null;
            }
            string[] excludedFolders = { "Backup", "Calendars", "Microsoft Communities", "Outbox", "Proof", "Sentinel", "Storage Folders", "Your Feeds" };
            foreach (string directory in System.IO.Directory.GetDirectories(liveMailPath))
            {
                // The folder's own name is the last path component, so the exclusion list is
                // matched against names like "Backup" rather than against full paths.
                string[] components = directory.Split(new char[] { '\\' });
                string folderName = components[components.Length - 1];
                if (Others.ArrayContains(excludedFolders, folderName))
                {
                    continue;
                }
                foreach (string accountPath in System.IO.Directory.GetFiles(directory, "*.oeaccount"))
                {
                    WindowsLiveMailAccount account = new WindowsLiveMailAccount(shortname);
                    if (account.InitWithAccountPath(accountPath))
                    {
                        accounts.AddLast(account);
                    }
                }
            }
            return accounts;
        }

        public string AccountName()
        {
            return accountName;
        }

        public string EmailAddress()
        {
            return emailAddress;
        }

        public string GetDisplayName()
        {
            return displayName;
        }

        public MailAccountSource GetAccountSource()
        {
            return accountSource;
        }

        /// <summary>
        /// Derived types override this, and Attributes stores the result under SourceMailClient.
        /// </summary>
        public virtual string GetSourceMailClientName()
        {
            return "Generic Mail Accounts";
        }

        public MailAccountType GetMailAccountType()
        {
            return accountType;
        }

        public string GetIncomingMailServerUserName()
        {
            return incomingUsername;
        }

        public string GetIncomingMailServer()
        {
            return incomingMailServer;
        }

        public MailAuthenticationMethod GetIncomingMailAuthenticationMethod()
        {
            return incomingAuthentication;
        }

        /// <summary>
        /// Returns the shared Localizable.MAIL_ACCOUNT string for every account of the base type.
        /// This differs from GetDisplayName, which returns the account's own displayName field.
        /// </summary>
        public virtual string DisplayName()
        {
            return Localizable.MAIL_ACCOUNT;
        }

        #endregion

        #region Outgoing Account Details

        public string GetOutgoingMailServerUserName()
        {
            return outgoingMailUsername;
        }

        public string GetOutgoingMailServer()
        {
            return outgoingMailServer;
        }

        public MailAuthenticationMethod GetOutgoingMailAuthenticationMethod()
        {
            return outgoingAuthentication;
        }

        #endregion

        #region Incoming IMAP Account Info

        public bool ShouldAutomaticallyCheckForMail()
        {
            return checkForNewMail;
        }

        public string RootIMAPFolder()
        {
            return rootIMAPFolder;
        }

        #endregion

        #region Incoming POP Account Info

        public bool LeaveMailOnServer()
        {
            return leaveMailOnServer;
        }

        public bool MailExpires()
        {
            return expireMail;
        }

        /// <summary>
        /// Meaningful only when MailExpires is true; the default is 0.
        /// </summary>
        public int MailExpirationInDays()
        {
            return daysUntilExpiration;
        }

        #endregion

        public List<File> EMLFilesForAccount()
        {
            return new List<File>();
        }

        #region System.Object Methods

        /// <summary>
        /// Produces a multi-line dump with CRLF line endings and the same conditional layout as
        /// Attributes. IMAP adds the check-mail flag and root folder. POP3 adds the leave-on-server
        /// flag and, only when expireMail is set, the expiry days. Other types add neither.
        /// </summary>
        public override string ToString()
        {
            string str = "";
            str += "================================================\r\n";
            str += "Account Name: " + accountName + "\r\n";
            str += "Display Name: " + displayName + "\r\n";
            str += "Email Address: " + emailAddress + "\r\n";
            str += "Account Source: " + accountSource.ToString() + "\r\n";
            str += "------------------------------------------------\r\n";
            str += "Incoming Account Type: " + accountType.ToString() + "\r\n";
            str += "Incoming Mail Srv: " + incomingMailServer + "\r\n";
            str += "Incoming Mail UN: " + incomingUsername + "\r\n";
            str += "Incoming Mail Port: " + incomingPort.ToString() +
                          "\r\n";
            str += "Incoming Mail Use SSL: " + incomingUseSSL.ToString() +
                          "\r\n";
            str += "Incoming Mail Use TLS: " + incomingUseTLS.ToString() +
                          "\r\n";
            if (accountType == MailAccountType.IMAP)
            {
                str += "Check For Incoming Mail: " +
                       checkForNewMail.ToString() + "\r\n";
                str += "Root IMAP Folder: " + rootIMAPFolder + "\r\n";
            }
            else if (accountType == MailAccountType.POP3)
            {
                str += "Leave Mail On Server: " +
                       leaveMailOnServer.ToString() + "\r\n";
                if (expireMail)
                {
                    str += "Expires In " +
                           daysUntilExpiration.ToString() +
                           " Days.\r\n";
                }
            }
            str += "Incoming Mail Auth Method: " +
                          incomingAuthentication.ToString() + "\r\n";
            str += "------------------------------------------------\r\n";
            str += "Outgoing Mail Srv: " + outgoingMailServer + "\r\n";
            str += "Outgoing Mail UN: " + outgoingMailUsername + "\r\n";
            str += "Outgoing Mail Port: " + outgoingPort.ToString() +
                          "\r\n";
            str += "Outgoing Mail Use SSL: " + outgoingUseSSL.ToString() +
                          "\r\n";
            str += "Outgoing Mail Use TLS: " + outgoingUseTLS.ToString() +
                          "\r\n";
            str += "Outgoing Mail Auth Method: " +
                          outgoingAuthentication.ToString() + "\r\n";
            str += "================================================\r\n";
            return str;
        }

        #endregion

        public virtual bool MessageAreAggregated()
        {
            return true;
        }

        /// <summary>
        /// By default only POP3 accounts report messages; derived types may override this.
        /// </summary>
        public virtual bool HasMessages()
        {
            return accountType == MailAccountType.POP3;
        }

        #region IBackingObject Interface
        

        public virtual void PopulateFiles(ref bool cancel)
        {
        }
        public LinkedList<File> Files()
        {
            return _files;
        }

        /// <summary>
        /// Builds the attribute dictionary on the first call and returns the same instance
        /// afterwards, so field changes made after that first call never appear. Enum values are
        /// stored as their names, and ports and flags as raw values.
        /// </summary>
        public Dictionary<string, object> Attributes()
        {
            if (_attributes != null)
            {
                return _attributes;
            }
            _attributes = new Dictionary<string, object>();
            _attributes["AccountName"] = accountName;
            _attributes["DisplayName"] = displayName;
            _attributes["EmailAddress"] = emailAddress;
            _attributes["AccountSource"] = accountSource.ToString();
            _attributes["AccountType"] = accountType.ToString();
            _attributes["IncomingServer"] = incomingMailServer;
            _attributes["IncomingUsername"] = incomingUsername;
            _attributes["IncomingPort"] = incomingPort;
            _attributes["IncomingUseSSL"] = incomingUseSSL;
            _attributes["IncomingUseTLS"] = incomingUseTLS;
            _attributes["IncomingAuthMethod"] = incomingAuthentication.ToString();
            // Example: an IMAP account gets CheckForNewMail and RootIMAPFolder but no
            // LeaveMailOnServer. A POP3 account with expireMail false gets LeaveMailOnServer but
            // no DaysUntilExpiration. An Error-type account gets none of these keys.
            if (accountType == MailAccountType.IMAP)
            {
                _attributes["CheckForNewMail"] = checkForNewMail;
                _attributes["RootIMAPFolder"] = rootIMAPFolder;
            }
            else if (accountType == MailAccountType.POP3)
            {
                _attributes["LeaveMailOnServer"] = leaveMailOnServer;
                if (expireMail)
                {
                    _attributes["DaysUntilExpiration"] = daysUntilExpiration;
                }
            }

            _attributes["OutgoingServer"] = outgoingMailServer;
            _attributes["OutgoingUsername"] = outgoingMailUsername;
            _attributes["OutgoingPort"] = outgoingPort;
            _attributes["OutgoingUseSSL"] = outgoingUseSSL;
            _attributes["OutgoingUseTLS"] = outgoingUseTLS;
            _attributes["OutgoingAuthMethod"] = outgoingAuthentication.ToString();
            if (defaultInboxPath != null)
            {
                _attributes["DefaultInboxPath"] = defaultInboxPath;
            }
            if (defaultDraftboxPath != null)
            {
                _attributes["DefaultDraftboxPath"] = defaultDraftboxPath;
            }
            if (defaultOutboxPath != null)
            {
                _attributes["DefaultOutboxPath"] = defaultOutboxPath;
            }
            if (defaultSentboxPath != null)
            {
                _attributes["DefaultSentboxPath"] = defaultSentboxPath;
            }
            if (defaultJunkboxPath != null)
            {
                _attributes["DefaultJunkboxPath"] = defaultJunkboxPath;
            }
            if (defaultTrashboxPath != null)
            {
                _attributes["DefaultTrashboxPath"] = defaultTrashboxPath;
            }

            // Called through the virtual method so that a derived client type supplies its own
            // name.
            _attributes["SourceMailClient"] = GetSourceMailClientName();
            // The root URL is keyed by the owner shortname and the domains mail, the source enum
            // name and the account name. A null accountName is passed through as is.
            string[] domains = { "mail", accountSource.ToString(), accountName };
            string url = File.EncodedArchiveURLString(ownerShortname, domains, null);
            _attributes["RootURL"] = url;
            return _attributes;
        }

        public virtual void CleanUp() {
            
        }
        #endregion
        
        /// <summary>
        /// Passed to ESEWrapper.Initialize when a message store is opened.
        /// </summary>
        const int MAIL_READ_PAGE_SIZE = 8192;

        // static Dictionary for iterating MSMessageStore tables by name
        private static readonly Dictionary<String, Dictionary<int, object[]>> sMessagestoreTableNameToColumnInfo = new Dictionary<string, Dictionary<int, object[]>> {
            {
                "Messages", new Dictionary<int, object[]> {
                    {267, new object[] { "POP3 UIDL", "wide" }},
                    {272, new object[] { "Account File", "char" }}
                }
            }
        };
        // static Dictionary to track loaded MSMessageStore attributes; keyed on "File Path" -> "Account File" -> "POP3 UIDL"
        private static readonly Dictionary<String, Dictionary<string, LinkedList<string>>> 
            sMessageAttributesByFilePath =
                new Dictionary<string, Dictionary<string, LinkedList<string>>>();
        /// <summary>
        /// Returns the POP3 UIDLs recorded for one account file, or false when no message store is
        /// found or the store cannot be opened. The store is looked up two folders above the
        /// account file. All of its rows are read once and cached for every account file they name.
        /// </summary>
        static public bool GetMessageAttributesForAccount(string accountFileName, ref LinkedList<string> outUidls)
        {
            // Example: for X\Store\Acct\a.oea the account key is "a.oea", accountDirectory is
            // X\Store\Acct, and the store is searched for in X\Store. The name needs at least two
            // backslashes, otherwise LastIndexOf yields -1 and Substring throws.
            var accountBasePath = accountFileName.Split(new[] {'\\'}).Last();
            // Get the mail store path by stripping the account file name and its folder off the original:
            var accountDirectory = accountFileName.Substring(
                0, accountFileName.LastIndexOf("\\", StringComparison.Ordinal));
            var mailStorePath = new System.IO.DirectoryInfo(
                accountDirectory.Substring(
                    0, accountDirectory.LastIndexOf("\\", StringComparison.Ordinal))
            );
            // The search is not recursive; only *.MSMessageStore files directly in that folder are
            // considered.
            var msMessageStores = mailStorePath.GetFiles("*.MSMessageStore");
            if (msMessageStores.Length == 0)
            {
                Logging.Log("No MSMessageStores found in '{0}'", new object[] { mailStorePath.FullName });
                return false;
            }
            // When several stores are present, only the first match is used.
            var msMessageStore = msMessageStores[0].FullName;
            // On a cache hit the stored list instance itself is returned, not a copy. An account
            // file with no rows gets a fresh empty list that is not stored.
            if (sMessageAttributesByFilePath.ContainsKey(msMessageStore))
            {
                // already cached attributes for this message store, retrieve and return
                outUidls = sMessageAttributesByFilePath[msMessageStore].ContainsKey(accountBasePath) 
                    ? sMessageAttributesByFilePath[msMessageStore][accountBasePath] 
                    : new LinkedList<string>();
                return true;
            }
            // Otherwise, grab new attributes using ESE
            var eseWrapper = new ESEWrapper(msMessageStore);
            // Fails when the store file is missing or Initialize returns false. Nothing is cached
            // in that case, so a later call tries again.
            if (!System.IO.File.Exists(msMessageStore) || !eseWrapper.Initialize(MAIL_READ_PAGE_SIZE))
            {
                Logging.Log("Unable to load '{0}', message attributes will be unavailable", new object[] { msMessageStore });
                return false;
            }

            // The entry is created before any table is read. Even if every table fails to open,
            // later calls for this store take the cache path and return true.
            sMessageAttributesByFilePath[msMessageStore] = new Dictionary<string, LinkedList<string>>();
            // iterate across each table
            foreach (var tableName in sMessagestoreTableNameToColumnInfo.Keys) {
                // A table that fails to open is logged and skipped, and the remaining tables are
                // still read.
                if (!eseWrapper.OpenTable(tableName))
                {
                    Logging.Log("Unable to load {0} table from '{1}', message attributes will be unavailable", new object[] { tableName, msMessageStore });
                    continue;
                }

                // iterate over each row
                LinkedList<ESEValue> currentRow = null;
                // ValuesAtCurrent receives this table's column map and fills currentRow for the
                // current row, and a null row is skipped. The loop ends when it returns false or
                // when AdvanceColumn does.
                while (eseWrapper.ValuesAtCurrent(ref currentRow, sMessagestoreTableNameToColumnInfo[tableName])) 
                {
                    if (currentRow != null)
                    {
                        string rowMessageUidl = null; string rowAccountFileName = null;
                        // iterate over each property
                        foreach (var propertyValue in currentRow)
                        {
                            if (propertyValue.ColumnID == 267 && propertyValue.String != null)
                            {
                                rowMessageUidl = propertyValue.String;
                            } else if (propertyValue.ColumnID == 272 && propertyValue.String != null)
                            {
                                rowAccountFileName = propertyValue.String;
                            }
                        }
                        // A row with an account file but no UIDL still creates an empty list for
                        // that account, so a later lookup returns true with an empty list. A UIDL
                        // without an account file is dropped. Duplicate UIDLs are appended as they
                        // come.
                        if (rowAccountFileName != null && !sMessageAttributesByFilePath[msMessageStore].ContainsKey(rowAccountFileName))
                        {
                            sMessageAttributesByFilePath[msMessageStore].Add(rowAccountFileName, new LinkedList<string>());
                        }
                        if (rowMessageUidl != null && rowAccountFileName != null)
                        {
                            sMessageAttributesByFilePath[msMessageStore][rowAccountFileName].AddLast(rowMessageUidl);
                        }
                    }
                    if (!eseWrapper.AdvanceColumn())
                    {
                        break;
                    }
                    // Cleared before the next read so that the null check above applies to each
                    // row on its own.
                    currentRow = null;
                }

                eseWrapper.CloseTable();
            }                         

            // Reached only after a successful Initialize; the failure return above happens before
            // any table is opened.
            eseWrapper.Uninitialize();

            outUidls = sMessageAttributesByFilePath[msMessageStore].ContainsKey(accountBasePath) 
                ? sMessageAttributesByFilePath[msMessageStore][accountBasePath] 
                : new LinkedList<string>();
            return true;
        }        
    }
}

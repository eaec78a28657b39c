/*
 * Reads mail account settings from two Windows mail clients, turning them into MailAccount objects
 * whose messages can be archived. WindowsMailAccount parses the MessageAccount element of an
 * .oeaccount XML file, and OutlookExpressAccount reads the account's registry key under
 * HKEY_USERS\<sid>. Both fill the same base fields: servers, user names, SSL flags, authentication
 * and nonstandard ports. Both also add the account's email address to the shared
 * sVendedOLOEAddresses list and, for POP3 accounts, take default folder paths from the shared
 * OEManager. The init method must run before PopulateFiles, which later reads accountType,
 * EmailAddress() and that list, calls CreateMap over every registered address, and wraps each
 * message as an .emlx archive file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;

using SMOESupport;

using SM = DrasaZa;
using Analytics;
using SystemMigration.Analytics;

using SystemMigration.Core.Resources;

namespace SystemMigration.Core
{
    /// <summary>
    /// A Windows Mail account.
    /// </summary>
    internal class WindowsMailAccount : MailAccount
    {
        /// <summary>
        /// Holds the path last passed to InitWithAccountPathInternal. It is set before the file is
        /// opened, so it keeps the path even when opening or parsing fails.
        /// </summary>
        protected string accountPath = null;

        public WindowsMailAccount(string shortname) : base(shortname) {}
        

        /// <summary>
        /// Returns the Windows Mail conflict name if the mail store is inaccessible, null otherwise.
        /// </summary>
        public static string CriticalConflictName()
        {
            // A null shared manager means the Windows Mail store can't be opened. That is reported
            // as a blocking conflict under the localized Windows Mail name.
            OEManager shared = OEManager.SharedManager();
            if(null == shared)
                return Localizable.WINDOWS_MAIL;
            
            return null;        
        }

        /// <summary>
        /// Always returns null; there is no recommended conflict for Windows Mail.
        /// </summary>
        public static string RecommendedConflictName()
        {
            return null;
        }

        /// <summary>
        /// Loads the account at given path. 
        /// </summary>
        ///
        /// <param name="pathToAccount">The path to account.</param>
        ///
        /// <returns>True if successful.</returns>
        public virtual bool InitWithAccountPath(string pathToAccount)
        {
            // Public entry point for a directly found account, so inherited is false. Any
            // exception that escapes the internal parse is sent as an analytics event, logged with
            // the path, and turned into a false return.
            try
            {
                return InitWithAccountPathInternal(pathToAccount, false);
            }
            catch (Exception e)
            {
                Client.SendEvents(Event.ForException(e));
                SM.Logging.Log($"Failed to initialize Windows Mail account from path '{pathToAccount}': {e}");
                return false;
            }
        }

        //
        // pathToAccount        Path to the .oeaccount file.
        // inherited        Whether or note this account is created by Windows Vista from an legacy path.
        //
        protected bool InitWithAccountPathInternal(string pathToAccount, bool inherited)
        {
            // Starts a fresh file list on every init. Only the POP3 UIDL collection file and,
            // later, the messages from PopulateFiles go into it.
            _files = new LinkedList<Archives.File>();

            bool success = true;
            StreamReader input = null;
            XmlReader reader = null;

            accountPath = pathToAccount;

            try
            {
                // A file that can't be opened returns false straight away. It is only written to
                // the console, with no analytics event and no change to the vended address list.
                input = new StreamReader(pathToAccount);
            }
            catch
            {
                Console.Out.WriteLine("Could not open account file.");
                return false;
            }

            try
            {
                reader = XmlReader.Create(input);

                // Parsing happens in two steps on one reader. The first step moves to the
                // MessageAccount start element, and the second consumes its children, so the
                // second runs only when the first found the element.
                if (!ReadUntilMessageAccount(reader))
                {
                    success = false;
                }
                
                if (success && !ReadMessageAccount(reader))
                {
                    success = false;
                }
            }
            catch (Exception e)
            {
                Client.SendEvents(Event.ForException(e));
                
                Console.Out.WriteLine("Could not parse account XML. Exception: {0}", e);
                success = false;
            }

            // Closing the StreamReader also ends the input the XmlReader was created over. This
            // runs whether parsing succeeded or threw.
            input.Close();

            // A parse that reported success still fails if no server element set a usable account
            // type or if no SMTP_Email_Address was found. Both values are needed for the
            // address-based message lookup later.
            if (success && (MailAccountType.Error == accountType || null == emailAddress))
            {
                return false;
            }
            
            // The vended address list is created lazily by whichever account initializes first. An
            // address is added only once, so two accounts with the same email address share one
            // entry.
            if (null == sVendedOLOEAddresses)
            {
                sVendedOLOEAddresses = new List<string>();
            }
            if (success && !sVendedOLOEAddresses.Contains(EmailAddress())) 
            {
                sVendedOLOEAddresses.Add(EmailAddress());
            }

            // Only accounts read directly from Windows Mail set their source and scrape the store.
            // An account built from a legacy path (inherited true) keeps whatever source and
            // folder paths its caller sets.
            if (!inherited)
            {
                accountSource = MailAccountSource.WindowsMail;
                if (MailAccountType.POP3 == accountType)
                {
                    OEManager oeMgr = OEManager.SharedManager();
                    // Maps the store's default folder names before reading them, so that the six
                    // default paths below come from that mapping.
                    oeMgr.MapDefaultFolderNames();
                    defaultInboxPath = oeMgr.InboxPath();
                    defaultDraftboxPath = oeMgr.DraftboxPath();
                    defaultJunkboxPath = oeMgr.JunkboxPath();
                    defaultOutboxPath = oeMgr.OutboxPath();
                    defaultSentboxPath = oeMgr.SentboxPath();
                    defaultTrashboxPath = oeMgr.TrashboxPath();
                    
                    LinkedList<string> uidls = null;

                    // UIDL scraping runs only when the OS major version is 6. On any other
                    // version, uidls stays null and no AccountUIDLs file is added.
                    if (6 == System.Environment.OSVersion.Version.Major)
                    {
                        // The manager's connection is dropped while GetMessageAttributesForAccount
                        // reads the account's message store. It is restored at the Connect call
                        // below whether scraping succeeded, was retried, or failed.
                        oeMgr.Disconnect();
                        
                        if (GetMessageAttributesForAccount(pathToAccount, ref uidls))
                        {
                            SM.Logging.Log("Scraped {0} uidls for {1} account '{2}'", uidls.Count, accountSource, accountName);
                        }
                        else 
                        { 
                            // On a first failed scrape, every running WinMail process is killed
                            // and scraping is tried exactly once more. Errors from listing or
                            // killing processes are ignored so that the retry still happens.
                            try
                            {
                                // Sometimes there are two instances of WinMail.exe,
                                // so resource locking happens and abnormal program termination happens.
                                Process[] processes = Process.GetProcessesByName("WinMail");
                                foreach(Process proc in processes)
                                {
                                    try { proc.Kill(); }
                                    catch {}
                                }
                            }
                            catch {} 

                            if (GetMessageAttributesForAccount(pathToAccount, ref uidls))
                            { 
                                SM.Logging.Log("Scraped {0} uidls for {1} account '{2}'", uidls.Count, accountSource, accountName);
                            }
                            else
                            { 
                                // When the retry also fails, the failure is only logged.
                                // Initialization still continues and may return true, just without
                                // a UIDL file.
                                SM.Logging.Log("Failed to read MSMessageStore vs. WinMail.exe");
                            }
                        }

                        if (null != uidls)
                        {
                            // The UIDLs are stored as one newline-separated UTF-8 file named
                            // AccountUIDLs under mail/<source>/<account name>, the same folder
                            // PopulateFiles uses for this account's messages.
                            string[] directories = {"mail", accountSource.ToString(), accountName};
                            string filesUrl = Archives.File.EncodedArchiveURLString(
                                ownerShortname, directories, "AccountUIDLs");
                            Archives.CollectionFile acctUidls = 
                                new Archives.CollectionFile(uidls, 
                                    Archives.CollectionFile.CollectionFileStyle.NewLineSeparated, 
                                    Encoding.UTF8, 
                                    filesUrl);
                            _files.AddLast(acctUidls);
                        }
                        oeMgr.Connect();
                    }

                    // We used to call OEManager.CreateMap() here, but that call would unload
                    // the corresponding 'vended' v4 store, if it was loaded. Instead we cache
                    // 'vended' addresses and will call CreateMap() just before scanning for
                    // messages in PopulateFiles().
                }
            }

            return success;
        }

        /// <summary>
        /// Fixed client label for this account type; DisplayName below gives the per-account,
        /// localized text.
        /// </summary>
        public override string GetSourceMailClientName()
        {
            return "Windows Mail Accounts";
        }

        public override string DisplayName()
        {
            // Adds the account type's enum name in parentheses to the localized text; for example,
            // a POP3 account named Home gets that text followed by " (POP3)".
            return string.Format(Localizable.FROM_WINDOWS_MAIL, accountName) + string.Format(" ({0})", accountType);
        }

        //
        // XML parsing is kinda screwy.
        // After Read, XmlReader silently exhausts the top of the document, while Read simply returns false
        // in this case.  Here we're assuming that the stream started fresh, in which case Read should return
        // true until there is no more markup.  When we hit then end we'll exhaust the document silently so in
        // both cases a simple IsStartElement returning is sufficient.
        //
        private bool ReadUntilMessageAccount(XmlReader reader)
        {
            // ReadToFollowing skips every node up to the first MessageAccount element, at any
            // depth. False means the document has no such element, and the caller then skips
            // ReadMessageAccount.
            if (!(reader.ReadToFollowing("MessageAccount") &&
                    reader.NodeType == XmlNodeType.Element))
            {
                return false;
            }
            return true;;
        }

        //
        // It is assumed that we've already called ReadUntilMessageAccount.
        //
        private bool ReadMessageAccount(XmlReader reader)
        {
            bool success = true;
            // Steps from the MessageAccount start tag to its first child node. If the document
            // ends here the loop is skipped, and only the authentication fallbacks below run.
            bool exhausted = !reader.Read();

            // Ends at the MessageAccount end tag or at the end of the document. Values are taken
            // in document order, so a later element of the same name overwrites an earlier one.
            while (!exhausted)
            {
                string elementName = reader.LocalName;
                if (XmlNodeType.EndElement == reader.NodeType && 
                    elementName.Equals("MessageAccount")) 
                {
                    break;
                }
                
                // Whitespace, text and other end tags are stepped over one node at a time, so only
                // element start nodes are matched by name.
                if (XmlNodeType.Element != reader.NodeType) 
                {
                    exhausted = !reader.Read();
                    continue;
                }
               
                // Each matched branch reads its value with ReadElementContentAsString, which
                // consumes the whole element and leaves the reader on the next node. That is why
                // these branches don't call Read themselves.
                if (elementName.Equals("Account_Name")) 
                {
                    accountName = reader.ReadElementContentAsString();
                }
                else if (elementName.Equals("Connection_Type"))
                {
                    // Any connection type other than 3 rejects the account, and so does an
                    // HTTPMail_Server element just below. The false return makes
                    // InitWithAccountPathInternal report failure.
                    if(HexStringToInt64(reader.ReadElementContentAsString()) != 3)
                        return false;
                }
                else if (elementName.Equals("HTTPMail_Server"))
                {
                    return false;
                }
                else if (elementName.Equals("IMAP_Server"))
                {
                    incomingMailServer = reader.ReadElementContentAsString();
                    accountType = MailAccountType.IMAP; 
                }
                else if (elementName.Equals("IMAP_User_Name"))
                {
                    incomingUsername = reader.ReadElementContentAsString();
                } 
                else if (elementName.Equals("IMAP_Use_Sicily")) 
                {
                    // The hex flag is converted so that any nonzero value is true. A true flag
                    // selects NTLM and a false one selects password authentication.
                    bool useSicily = Convert.ToBoolean(HexStringToInt64(reader.ReadElementContentAsString()));
                    incomingAuthentication = (useSicily)? MailAuthenticationMethod.NTLM : MailAuthenticationMethod.Password;
                }
                else if (elementName.Equals("IMAP_Secure_Connection")) 
                {
                    incomingUseSSL = Convert.ToBoolean(HexStringToInt64(reader.ReadElementContentAsString()));
                }
                else if (elementName.Equals("IMAP_Port"))
                {
                    // Ports are stored as hex text, and the default IMAP ports 143 and 993 are not
                    // stored. For example, "3e1" is 993 and is dropped, while "1f90" is 8080 and
                    // is kept in incomingPort.
                    int port = (int)HexStringToInt64(reader.ReadElementContentAsString());
                    if (143 != port && 993 != port) 
                    {
                        incomingPort = port;
                    }
                }
                else if (elementName.Equals("IMAP_Polling"))
                {
                    checkForNewMail = Convert.ToBoolean(HexStringToInt64(reader.ReadElementContentAsString()));
                } 
                else if (elementName.Equals("IMAP_Root_Folder")) 
                {
                    rootIMAPFolder = reader.ReadElementContentAsString();
                }
                else if (elementName.Equals("POP3_Server"))
                {
                    // A POP3_Server element sets the account type to POP3, just as IMAP_Server
                    // sets IMAP. If a file had both, the one that comes later in the document
                    // decides the type.
                    incomingMailServer = reader.ReadElementContentAsString();
                    accountType = MailAccountType.POP3; 
                }
                else if (elementName.Equals("POP3_User_Name"))
                {
                    incomingUsername = reader.ReadElementContentAsString();
                } 
                else if (elementName.Equals("POP3_Secure_Connection")) 
                {
                    incomingUseSSL = Convert.ToBoolean(HexStringToInt64(reader.ReadElementContentAsString()));
                }
                else if (elementName.Equals("POP3_Port"))
                {
                    // Same filter for POP3. "6e" is 110 and is dropped; any port other than 110 or
                    // 995 is stored.
                    int port = (int)HexStringToInt64(reader.ReadElementContentAsString());
                    if (110 != port && 995 != port) 
                    {
                        incomingPort = port;
                    }
                }
                else if (elementName.Equals("POP3_Use_Sicily")) 
                {
                    bool useSicily = Convert.ToBoolean(HexStringToInt64(reader.ReadElementContentAsString()));
                    incomingAuthentication = (useSicily)? MailAuthenticationMethod.NTLM : MailAuthenticationMethod.Password;
                }
                else if (elementName.Equals("Leave_Mail_On_Server"))
                {
                    leaveMailOnServer = Convert.ToBoolean(HexStringToInt64(reader.ReadElementContentAsString()));
                }
                else if (elementName.Equals("Remove_When_Expired"))
                {
                    expireMail = Convert.ToBoolean(HexStringToInt64(reader.ReadElementContentAsString()));
                }
                else if (elementName.Equals("Expire_Days"))
                {
                    // The expiry day count is read as hex, so "1e" becomes 30 days.
                    daysUntilExpiration = (int)HexStringToInt64(reader.ReadElementContentAsString());
                }
                else if (elementName.Equals("SMTP_Server"))
                {
                    outgoingMailServer = reader.ReadElementContentAsString();
                } 
                else if (elementName.Equals("SMTP_User_Name"))
                {
                    outgoingMailUsername = reader.ReadElementContentAsString();
                }
                else if (elementName.Equals("SMTP_Email_Address"))
                {
                    emailAddress = reader.ReadElementContentAsString();
                }
                else if (elementName.Equals("SMTP_Display_Name")) 
                {
                    displayName = reader.ReadElementContentAsString();
                }
                else if (elementName.Equals("SMTP_Secure_Connection"))
                {
                    outgoingUseSSL = Convert.ToBoolean(HexStringToInt64(reader.ReadElementContentAsString()));
                }
                else if (elementName.Equals("SMTP_Port"))
                {
                    // SMTP ports 25, 465 and 587 (hex "19", "1d1", "24b") leave outgoingPort
                    // unchanged; any other port is stored.
                    int port = (int)HexStringToInt64(reader.ReadElementContentAsString());
                    switch (port) {
                        case 25 :   // SMTP
                        case 465 :  // SMTP over SSL
                        case 587 :  // SMTP over TLS
                            break;
                        default :
                            outgoingPort = port;
                            break;
                    }
                }
                else if (elementName.Equals("SMTP_Use_Sicily"))
                {
                    // The hex value is cast straight to SicilySetting. Values that are not named
                    // in the switch take the default case and clear outgoing authentication.
                    SicilySetting sicily = (SicilySetting)(int)HexStringToInt64(reader.ReadElementContentAsString());
                    switch (sicily) {
                        case SicilySetting.Sicily:
                            outgoingAuthentication = MailAuthenticationMethod.NTLM;
                            break;
                        case SicilySetting.UseIMAPOrPopSettings:
                            // Copies the incoming user name and authentication as they stand at
                            // this point in the document. So it depends on the IMAP or POP3
                            // elements coming before SMTP_Use_Sicily in the file.
                            outgoingMailUsername = incomingUsername;
                            outgoingAuthentication = incomingAuthentication;
                            break;
                        case SicilySetting.None:
                        case SicilySetting.UseSMTPSetting:
                        default:
                            outgoingAuthentication = MailAuthenticationMethod.None;
                            break;
                    }
                }
                else
                {
                    // An unrecognized element is only stepped into, not skipped. Its children are
                    // then visited by the loop, and any child that has a recognized name is read
                    // as well.
                    exhausted = !reader.Read();
                }
            }
            
            // In cases where we don't detect a mail server of a particular
            // type, we are free to assume password-based authentication.
            if (outgoingMailUsername != null && outgoingAuthentication == MailAuthenticationMethod.None)
            {
                outgoingAuthentication = MailAuthenticationMethod.Password;
            }
            
            // Same fallback for the incoming side. For example, a POP3_User_Name with no
            // POP3_Use_Sicily element leaves authentication at None, so it becomes Password here.
            if (incomingUsername != null && incomingAuthentication == MailAuthenticationMethod.None)
            {
                incomingAuthentication = MailAuthenticationMethod.Password;
            }
                
            return success;
        }

        private long HexStringToInt64(string hexStr)
        {
            // Builds the value one digit at a time, multiplying by 16 each step. For example, "2A"
            // gives 2, then 2*16+10 = 42. An empty string gives 0.
            long ret = 0;
            char[] chars = hexStr.ToCharArray();

            foreach (char c in chars)
            {
                int value = c;
                if (value >= '0' && value <= '9')
                {
                    value = value - '0';
                }
                else if (value >= 'a' && value <= 'f')
                {
                    value = 10 + (value - 'a');
                }
                else if (value >= 'A' && value <= 'F')
                {
                    value = 10 + (value - 'A');
                }
                else
                {
                    // Any character that is not a hex digit, including a "0x" prefix or
                    // whitespace, throws. Inside ReadMessageAccount this reaches the catch in
                    // InitWithAccountPathInternal and fails the whole account.
                    throw new Exception("Invalid Value in Hex field"); 
                }

                ret *= 16;
                ret += value;
            }
            return ret;
        }

        /// <summary>
        /// Get the base path for the given shortname and SID.
        /// </summary>
        ///
        public static string GetBasepathForShortnameAndSid(string shortname, string sid)
        {
            // Adds the per-user Windows Mail folder to the home directory found for this shortname
            // and SID. The result ends with a backslash so that file names can be appended
            // directly.
            string home = UserProfile._HomeDirectoryForUser(shortname, sid);
            return home + @"\AppData\Local\Microsoft\Windows Mail\";
        }

        public override void PopulateFiles(ref bool cancel)
        {
            // Runs at most once per account. The flag is set before any work, so a call that
            // returned early because the store was inaccessible is not retried.
            if (_populated) 
            {
                return;
            }

            _populated = true;
            if (MailAccountType.POP3 == accountType)
            {
                OEManager oeMgr = OEManager.SharedManager();
                if (null == oeMgr) {
                    SM.Logging.Log("Omitting Windows Mail messages due to inaccessibility");
                    return;
                }
               
                // Builds the message map for every address in the shared vended list, not only
                // this account's address, and then asks for the messages that belong to this
                // account's EmailAddress().
                oeMgr.CreateMap(sVendedOLOEAddresses, ref cancel);
                LinkedList<OEMessage> messages = oeMgr.AllMessagesForEmail(EmailAddress());
                if (null != messages) 
                {
                    string[] directories = {"mail", accountSource.ToString(), accountName};
                    foreach(OEMessage message in messages) {
                        OEFile oeFile = new OEFile(message);
                        Archives.WindowsTextFile textFile = new Archives.WindowsTextFile(oeFile);
                        // Each message becomes <parent folder path>/<text file name>.emlx under
                        // mail/<source>/<account name>. The remote ID is passed as null because
                        // the UIDLs for this account go into the separate AccountUIDLs file
                        // instead.
                        string name = message.GetParentFolderPath() + '/' + textFile.GetName() + ".emlx";
                        string filesUrl = Archives.File.EncodedArchiveURLString(ownerShortname, directories, name);
                        _files.AddLast(new Archives.EmlxFile(textFile, message.GetAttributes(), null, filesUrl));
                    }
                }
            }
        }
    }

    /// <summary>
    /// An Outlook Express account.
    /// </summary>
    public class OutlookExpressAccount : MailAccount
    {
        public OutlookExpressAccount(string shortname) : base(shortname) {}

        /// <summary>
        /// Returns the Outlook Express conflict name if Outlook Express is running or its
        /// mail store is inaccessible, null otherwise.
        /// </summary>
        ///
        public static string CriticalConflictName()
        {
            // it's actually sufficient to just open a mailstore
            // (which has a mutex) but we'll check process conflict first (which is safer and faster)

            foreach (var proc in Process.GetProcesses())
            {
                // The process name is lowercased before comparing, so any casing of msimn counts
                // as Outlook Express running and gives a blocking conflict.
                if (proc.ProcessName.ToLower().Equals("msimn"))
                {
                    return Localizable.OUTLOOK_EXPRESS;
                }
            }

            // With no process found, an inaccessible store gives the same conflict name. Null is
            // returned only when both checks pass.
            OEManager oeMgr = OEManager.SharedManager();
            if (null == oeMgr)
                return Localizable.OUTLOOK_EXPRESS;

            return null;
        }

        // This should just defer to the critical test. It should also have no side effects, 
        // otherwise it seems that we're not able to discover Outlook Express accounts!
        public static string RecommendedConflictName()
        {
            return null;
        }

        /// <summary>
        /// Loads one Outlook Express account from HKEY_USERS\&lt;sid&gt;. IMAP or POP3 settings are
        /// read first and SMTP settings second, because the SMTP "use incoming settings" case
        /// copies incomingAuthentication. It returns true only when the connection type, account
        /// type and both settings groups all load.
        /// </summary>
        public bool InitWithSIDAndAccountNumber(string sid, string accountNumber)
        {
            _files = new LinkedList<Archives.File>();

            Microsoft.Win32.RegistryKey hkey = Microsoft.Win32.Registry.Users;
            Microsoft.Win32.RegistryKey subkey = null;

            try
            {
                string subKeyString = sid + @"\Software\Microsoft\Internet Account Manager\Accounts\" + accountNumber;
                // The account key lives under HKEY_USERS\<sid>; OpenSubKey returns null for a
                // missing key, and that null fails in the next try block, which returns false.
                subkey = hkey.OpenSubKey(subKeyString);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Could not read account key: {0}", e);
                return false;
            }

            try
            {
                accountSource = MailAccountSource.OutlookExpress5;

                // A missing Connection Type value reads as 0 and fails the check below. A value
                // that is not a DWORD makes the int cast throw, which is caught at the end of this
                // block.
                int connectionType = (int)subkey.GetValue("Connection Type", 
                                                          0, 
                                                          Microsoft.Win32.RegistryValueOptions.None);
                bool success = true;
                if (3 != connectionType)
                {
                    Console.Out.WriteLine("Invalid Connection Type");
                    subkey.Close();
                    return false;
                }
                accountName =(string)subkey.GetValue("Account Name", null);
                // Which settings loader runs depends on the registry value names. A key with
                // neither IMAP nor POP3 values returns false here.
                accountType = AccountTypeFromKey(subkey);
                switch (accountType) {
                    case MailAccountType.IMAP :
                        success = LoadIMAPSettings(subkey);
                        break;
                    case MailAccountType.POP3 :
                        success = LoadPOP3Settings(subkey);
                        break;
                    default :
                        Console.Out.WriteLine("Exception: e");
                        subkey.Close();
                        return false;
                }
                if (!success)
                {
                    subkey.Close();
                    return false;
                }
                
                // The SMTP step runs only after incoming settings loaded, so incomingUsername and
                // incomingAuthentication are already set when LoadSMTPSettings copies them.
                success = LoadSMTPSettings(subkey);
                if (!success) 
                {
                    subkey.Close();
                    return false;
                }
            } 
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception: {0}", e);
                // The null-conditional close covers a missing account key, where subkey is null
                // and the first GetValue call threw.
                subkey?.Close();
                return false;
            }

            subkey.Close();

            if (null == sVendedOLOEAddresses)
            {
                sVendedOLOEAddresses = new List<string>();
            }
            // Adds this account's address to the shared list that CreateMap receives in
            // PopulateFiles; an address that is already there is not added again.
            if (!sVendedOLOEAddresses.Contains(EmailAddress())) 
            {
                sVendedOLOEAddresses.Add(EmailAddress());
            }

            if (MailAccountType.POP3 == accountType)
            {
                OEManager oeMgr = OEManager.SharedManager();
                // An inaccessible store leaves the default folders unset; PopulateFiles then
                // omits the messages.
                if (null == oeMgr)
                    return true;
                // Maps default folder names and copies the six default folder paths, as the
                // Windows Mail POP3 path does. Unlike that path, there is no UIDL scraping here;
                // UIDLs come from the remote IDs in PopulateFiles.
                oeMgr.MapDefaultFolderNames();
                defaultInboxPath = oeMgr.InboxPath();
                defaultDraftboxPath = oeMgr.DraftboxPath();
                defaultJunkboxPath = oeMgr.JunkboxPath();
                defaultOutboxPath = oeMgr.OutboxPath();
                defaultSentboxPath = oeMgr.SentboxPath(); 
                defaultTrashboxPath = oeMgr.TrashboxPath(); 

                // We used to call OEManager.CreateMap() here, but that call would unload
                // the corresponding 'vended' v4 store, if it was loaded. Instead we cache
                // 'vended' addresses and will call CreateMap() just before scanning for
                // messages in PopulateFiles().
            }

            return true;
        }

        public override string GetSourceMailClientName()
        {
            return "Outlook Express Accounts";
        }

        public override string DisplayName()
        {
            // Formats the account name into the localized Outlook Express text and adds the
            // account type in parentheses.
            return string.Format(Localizable.FROM_OUTLOOK_EXPRESS, accountName) + string.Format(" ({0})", accountType);
        }

        private MailAccountType AccountTypeFromKey(Microsoft.Win32.RegistryKey key)
        {
            // Scans value names in the order the registry returns them, and the first name
            // containing IMAP or POP3 decides the type. A key with only SMTP values gives Error.
            string[] valueNames = key.GetValueNames();
            MailAccountType retVal = MailAccountType.Error;
            foreach (string valueName in valueNames) {
                if (valueName.Contains("IMAP"))
                {
                    retVal = MailAccountType.IMAP;
                    break;
                }
                else if (valueName.Contains("POP3"))
                {
                    retVal = MailAccountType.POP3;
                    break;
                }
            }
            return retVal;
        }      

        private bool LoadPOP3Settings(Microsoft.Win32.RegistryKey key)
        {
            try
            {
                incomingMailServer = (string)key.GetValue("POP3 Server", null, 
                                                          Microsoft.Win32.RegistryValueOptions.None);
                incomingUsername = (string)key.GetValue("POP3 User Name", null, 
                                                        Microsoft.Win32.RegistryValueOptions.None);
                // Registry flags are DWORDs where any nonzero value turns SSL on. A missing value
                // reads as 0 and leaves incomingUseSSL as it was.
                int secureConnection = (int)key.GetValue("POP3 Secure Connection", 0, 
                                                        Microsoft.Win32.RegistryValueOptions.None);
                if (0 != secureConnection)
                {
                    incomingUseSSL = true;
                }
                // Convert.ToBoolean on the boxed DWORD treats any nonzero value as true, and a
                // missing value as false.
                leaveMailOnServer = Convert.ToBoolean(key.GetValue("Leave Mail On Server", 0, 
                                                                 Microsoft.Win32.RegistryValueOptions.None));
                expireMail = Convert.ToBoolean(key.GetValue("Remove When Expired", 0, 
                                                            Microsoft.Win32.RegistryValueOptions.None));
                daysUntilExpiration = (int)key.GetValue("Expire Days", 0, 
                                                        Microsoft.Win32.RegistryValueOptions.None);
                // A missing port value reads as -1 and is ignored, like the default POP3 ports 110
                // and 995. For example, 1110 is stored.
                int port = (int)key.GetValue("POP3 Port", -1, 
                                             Microsoft.Win32.RegistryValueOptions.None);
                if (-1 != port && 110 != port && 995 != port) 
                {
                    incomingPort = port;
                }

                SicilySetting sicily = (SicilySetting)key.GetValue("POP3 Use Sicily", 0, 
                                                                   Microsoft.Win32.RegistryValueOptions.None);
                // POP3 has no case for using another protocol's settings. Any value other than
                // Sicily clears authentication, which the check below then turns into Password
                // when a user name exists.
                switch (sicily) {
                    case SicilySetting.Sicily:
                        incomingAuthentication = MailAuthenticationMethod.NTLM;
                        break;
                    case SicilySetting.None:
                    case SicilySetting.UseSMTPSetting:
                    default:
                        incomingAuthentication = MailAuthenticationMethod.None;
                        break;
                }
                
                if (incomingUsername != null && incomingAuthentication == MailAuthenticationMethod.None)
                {
                    incomingAuthentication = MailAuthenticationMethod.Password;
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception Thrown POP3 Settings {0}", e);
                return false;
            }
            return true;
        }

        private bool LoadIMAPSettings(Microsoft.Win32.RegistryKey key)
        {
            try
            {
                incomingMailServer = (string)key.GetValue("IMAP Server", null, 
                                                          Microsoft.Win32.RegistryValueOptions.None);
                incomingUsername = (string)key.GetValue("IMAP User Name", null, 
                                                        Microsoft.Win32.RegistryValueOptions.None);
                int secureConnection = (int)key.GetValue("IMAP Secure Connection", 0, 
                                                        Microsoft.Win32.RegistryValueOptions.None);
                if (0 != secureConnection)
                {
                    incomingUseSSL = true;
                }
                // Same port rule for IMAP: -1 (missing), 143 and 993 are ignored, and any other
                // value is stored.
                int port = (int)key.GetValue("IMAP Port", -1, 
                                             Microsoft.Win32.RegistryValueOptions.None);
                if (-1 != port && 143 != port && 993 != port) 
                {
                    incomingPort = port;
                }
                int polling = (int)key.GetValue("IMAP Polling", 0, 
                                                Microsoft.Win32.RegistryValueOptions.None);
                if (0 != polling)
                {
                    checkForNewMail = true;
                }
                
                // A missing root folder value sets rootIMAPFolder to null.
                rootIMAPFolder = (string)key.GetValue("IMAP Root Folder", null, 
                                                      Microsoft.Win32.RegistryValueOptions.None);

                SicilySetting sicily = (SicilySetting)key.GetValue("IMAP Use Sicily", 0, 
                                                                   Microsoft.Win32.RegistryValueOptions.None);
                switch (sicily) {
                    case SicilySetting.Sicily:
                        incomingAuthentication = MailAuthenticationMethod.NTLM;
                        break;
                    case SicilySetting.None:
                    case SicilySetting.UseSMTPSetting:
                    default:
                        incomingAuthentication = MailAuthenticationMethod.None;
                        break;
                }
                
                if (incomingUsername != null && incomingAuthentication == MailAuthenticationMethod.None)
                {
                    incomingAuthentication = MailAuthenticationMethod.Password;
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Exception Thrown IMAP Settings {0}", e);
                return false;
            }
            return true;
        }

        private bool LoadSMTPSettings(Microsoft.Win32.RegistryKey key)
        {
            try
            {
                emailAddress = (string)key.GetValue("SMTP Email Address", null, 
                                                          Microsoft.Win32.RegistryValueOptions.None);
                displayName = (string)key.GetValue("SMTP Display Name", null,
                                                          Microsoft.Win32.RegistryValueOptions.None);
                outgoingMailServer = (string)key.GetValue("SMTP Server", null,
                                                          Microsoft.Win32.RegistryValueOptions.None);
                outgoingMailUsername = (string)key.GetValue("SMTP User Name", null, 
                                                        Microsoft.Win32.RegistryValueOptions.None);
                // SMTP SSL follows the same nonzero DWORD rule as the incoming side.
                int secureConnection = (int)key.GetValue("SMTP Secure Connection", 0, 
                                                        Microsoft.Win32.RegistryValueOptions.None);
                if (0 != secureConnection)
                {
                    outgoingUseSSL = true;
                }
                int port = (int)key.GetValue("SMTP Port", -1, 
                                             Microsoft.Win32.RegistryValueOptions.None);
                // Missing (-1) and the standard SMTP ports 25, 465 and 587 are ignored; any other
                // port is stored.
                if (-1 != port && 25 != port && 465 != port && 587 != port) 
                {
                    outgoingPort = port;
                }

                SicilySetting sicily = (SicilySetting)key.GetValue("SMTP Use Sicily", 0, 
                                                                   Microsoft.Win32.RegistryValueOptions.None);
                switch (sicily) {
                    case SicilySetting.Sicily:
                        outgoingAuthentication = MailAuthenticationMethod.NTLM;
                        break;
                    case SicilySetting.UseIMAPOrPopSettings:
                        // Copies the incoming authentication that LoadIMAPSettings or
                        // LoadPOP3Settings has already set, so this method must run after them.
                        outgoingAuthentication = incomingAuthentication;
                        break;
                    case SicilySetting.None:
                    case SicilySetting.UseSMTPSetting:
                    default:
                        outgoingAuthentication = MailAuthenticationMethod.None;
                        break;
                }
                
                // An empty SMTP user name is replaced by the incoming one, while a missing one
                // stays null. For example, "" with IMAP user "bob" gives "bob", and the check
                // below then sets Password if authentication is still None.
                if (outgoingMailUsername != null && outgoingMailUsername.Equals(""))
                {
                    outgoingMailUsername = incomingUsername;
                }
                
                if (outgoingMailUsername != null && outgoingAuthentication == MailAuthenticationMethod.None)
                {
                    outgoingAuthentication = MailAuthenticationMethod.Password;
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("SMTP Read Failure: {0}", e);
                return false;
            }

            return true;
        }

        public override void PopulateFiles(ref bool cancel)
        {
            if (_populated)
                return;
            // Set before the POP3 check, so IMAP accounts are also marked populated and never
            // scanned for messages.
            _populated = true;

            // only return collected messages for POP accounts
            if (MailAccountType.POP3 == accountType)
            {
                OEManager oe = OEManager.SharedManager();
                if (null == oe) {
                    SM.Logging.Log("Omitting Outlook Express messages due to inaccessibility");
                    return;
                }

                // UIDL scraping is turned on before CreateMap builds the map. Each message's
                // GetRemoteID is then stored in its EmlxFile, in place of the separate UIDL file
                // that Windows Mail accounts use.
                oe.SetScrapeUIDL(true);
                oe.CreateMap(sVendedOLOEAddresses, ref cancel);
                LinkedList<OEMessage> messages = oe.AllMessagesForEmail(EmailAddress());

                if (messages != null) 
                {
                    string[] directories = {"mail", accountSource.ToString(), accountName};

                    foreach(OEMessage message in messages) 
                    {
                        OEFile oeFile = new OEFile(message);
                        Archives.WindowsTextFile textFile = new Archives.WindowsTextFile(oeFile);
                        // Uses the same archive layout as Windows Mail: mail/<source>/<account
                        // name>/<parent folder path>/<name>.emlx.
                        string name = message.GetParentFolderPath() + '/' + textFile.GetName() + ".emlx";
                        string filesUrl = Archives.File.EncodedArchiveURLString(ownerShortname, directories, name);
                        _files.AddLast(new Archives.EmlxFile(textFile, message.GetAttributes(), 
                                                             message.GetRemoteID(), filesUrl));
                    }
                }
            }
        }
    }
}

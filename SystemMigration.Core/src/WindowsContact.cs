/*
 * Gathers a user's contacts from the sources available on the running Windows version. Each one is
 * exposed as a Contact holding three dictionaries: single values by key, plus parallel lists of
 * multi values and their labels by key. On major version 5 it reads the address-book file named in
 * the user's registry hive; otherwise it parses each .contact XML file in the user's Contacts
 * folder through WindowsContact. In both cases Outlook contacts are appended when a supported
 * Outlook is installed and the process runs as that user. WindowsContact walks the XML in nested
 * passes (top level, collection, entry, field) and turns tag names into keys through the static
 * WindowsContactMap tables.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using DrasaZa;

namespace SystemMigration.Core
{
    public enum ContactEntryType
    {
        SingleValue,
        MultiValue
    }

    /// <summary>
    /// Error is the value a Contact keeps until a loader or subclass sets another one.
    /// </summary>
    public enum ContactType
    {
        Error,
        WindowsAddressBook,
        WindowsContact,
        Outlook,
    }

    /// <summary>
    /// Base contact record. Loaders and bridge subclasses fill the protected dictionaries, and the
    /// getters read them without null checks, so a Contact made with the bare constructor must have
    /// its dictionaries set before any getter is used.
    /// </summary>
    public class Contact
    {
        /// <summary>
        /// Major version 5 takes the address-book path and any other major version takes the
        /// Contacts-folder path, with Outlook contacts appended after either. Loaders that return
        /// null are skipped, so the result can be empty but is not null.
        /// </summary>
        public static Contact[] ContactsForSIDAndShortname(string sid, string shortName)
        {
            List<Contact> contacts = new List<Contact>();

			if (System.Environment.OSVersion.Version.Major == 5) {
				List<Contact> xpContacts = LoadWABContactsForSID(sid);
				if (xpContacts != null)
					contacts.AddRange(xpContacts);
				
				// LoadOutlookContacts takes no user argument, so Outlook contacts are tied to the
				// requested user only by requiring the process owner to match sid.
				if (SystemProfile.HasSupportedOutlookInstalled () && SystemProfiler.IsProcessOwner (sid)) {
					xpContacts = Contact.LoadOutlookContacts ();
					if (xpContacts != null)
						contacts.AddRange(xpContacts);
				}
				
				return contacts.ToArray();
			} else {
				List<Contact> vistaContacts = LoadVistaContactsForSIDAndShortname (sid, shortName);
				if (vistaContacts != null)
					contacts.AddRange(vistaContacts);
				
				if (SystemProfile.HasSupportedOutlookInstalled () && SystemProfiler.IsProcessOwner (sid)) {
					vistaContacts = Contact.LoadOutlookContacts ();
					if (vistaContacts != null)
						contacts.AddRange(vistaContacts);
				}				
			}
			
			return contacts.ToArray();
        }

		/// <summary>
		/// Finds the address-book file from the default value of the WAB4 "Wab File Name" key in
		/// the user's HKEY_USERS hive, opens it through SMWABContactDatabase and wraps each contact
		/// in a WABContactBridge. It returns null when the key or value is missing, when opening
		/// the key throws, or when the database fails to initialize. An empty list means the
		/// database opened but held no contacts.
		/// </summary>
		static List<Contact> LoadWABContactsForSID (string sid)
		{
			List<Contact> xpContacts = new List<Contact>();
			
			Microsoft.Win32.RegistryKey usersKey = Microsoft.Win32.Registry.Users;
            Microsoft.Win32.RegistryKey wabArchiveKey;
            
			string mdbPath = null;
			try {
				// A failure to open the key is written to the console and then treated like a
				// missing key.
				wabArchiveKey = usersKey.OpenSubKey(sid + @"\Software\Microsoft\WAB\WAB4\Wab File Name");
			} catch (Exception ex) {
				Console.Out.WriteLine ("Error opening key: " + ex);
				wabArchiveKey = null;
			}

            // The empty name reads the key's default value.
            if (wabArchiveKey != null)
                mdbPath = (string)wabArchiveKey.GetValue("");
            
			SMWABContacts.SMWABContactDatabase sourceContactDB = new SMWABContacts.SMWABContactDatabase();
			// The null test comes first so InitWithDatabaseAtPath is never called with a null
			// path.
			if ((mdbPath == null) || !sourceContactDB.InitWithDatabaseAtPath(mdbPath)) {
				if (wabArchiveKey != null)
					wabArchiveKey.Close();
				
				return null;
			}
            
			List<SMWABContacts.SMWABContact> wabContacts = sourceContactDB.getContactList();
			
			foreach (SMWABContacts.SMWABContact contact in wabContacts)
				xpContacts.Add(new WABContactBridge (contact));

			return xpContacts;
		}
		
		/// <summary>
		/// Parses every .contact file directly under the user's Contacts folder. A file that fails
		/// to parse or throws is logged and skipped, so one bad file does not stop the rest.
		/// Directory.GetFiles throws when the folder does not exist, and that exception is not
		/// caught here.
		/// </summary>
		static List<Contact> LoadVistaContactsForSIDAndShortname (string sid, string shortName)
		{
			List<Contact> windowsContacts = new List<Contact>();
			
			string baseDir = UserProfile._HomeDirectoryForUser(shortName, sid);
			string contactDirectory = baseDir + @"\Contacts";

			string[] contacts = System.IO.Directory.GetFiles(contactDirectory, "*.contact");
			foreach (string contactPath in contacts) {
				WindowsContact thisContact = new WindowsContact ();
				try {
					if (thisContact.InitWithContatAtPath(contactPath)) {
						//Certainly not a perfect heuristic but it's Ok
						//If there's no first name or company name but there is a display name
						//reparse the display name and make it a person
						if (thisContact.GetSingleValueForKey("First Name") == null && thisContact.GetSingleValueForKey("Company Name") == null)
						{
							// If Display Name is also missing, displayName is null and Split
							// throws; the catch below logs it and the contact is dropped.
							string displayName = thisContact.GetSingleValueForKey("Display Name");
							// Example: "First Middle Last" splits into three parts, giving First
							// Name "First" and Last Name "Middle"; the third part is not stored.
							string[] splitName = displayName.Split(' ');
							
							if(splitName.Length == 0) {
								Logging.Log("Skipping contact because it is empty: {0}\n", contactPath);
								continue;
							}
							
							if(splitName.Length >= 1)
								thisContact.singleValueDictionary["First Name"] = splitName[0];

							// A one-word display name sets only First Name.
							if(splitName.Length >= 2)
								thisContact.singleValueDictionary["Last Name"] = splitName[1];

							windowsContacts.Add(thisContact);
						}
						else
						{
							// This branch keeps the contact as parsed, because it already has a
							// First Name or a Company Name.
							if(thisContact.GetSingleValueForKey("Display Name") == null)
								thisContact.singleValueDictionary.Remove("Display Name");
							
							windowsContacts.Add(thisContact);
						}
					}
					else
						Logging.Log("Failed to load contact: {0}\n", contactPath);
				} catch (Exception ex) {
					// Any exception while reading or parsing, such as an unreadable file,
					// malformed XML or a duplicate key, is logged with the path and the contact is
					// dropped.
					Logging.Log("Exception: Loading Contact: {0}\n Reason:{1}", contactPath, ex);
				}
			}
			return windowsContacts;
		}
        
        /// <summary>
        /// Wraps each contact returned by SMOutlookSupport in an OutlookContactBridge, keeping
        /// their order. It reads no user or SID.
        /// </summary>
        public static List<Contact> LoadOutlookContacts()
        {
            List<SMOutlookSupport.OutlookContact> nativeContacts = SMOutlookSupport.OutlookContact.AllOutlookContacts();
            
            List<Contact> migrationContacts = new List<Contact>();
            foreach (SMOutlookSupport.OutlookContact contact in nativeContacts) {
                migrationContacts.Add(new OutlookContactBridge(contact));
            }
            
            return migrationContacts;
        } 
		
		/// <summary>
		/// Single-valued fields by key, for example "First Name" or "Company Name".
		/// </summary>
		protected Dictionary<string, string> singleValueDictionary = null;
		/// <summary>
		/// For each key, the value list here and the label list in multiLabelDictionary are meant
		/// to pair by index. WindowsContact keeps them the same length through
		/// PushMultvalueForLabelList.
		/// </summary>
		protected Dictionary<string, List<string>> multiValueDictionary = null;
		protected Dictionary<string, List<string>> multiLabelDictionary = null;

		/// <summary>
		/// WABContactBridge and WindowsContact each assign their own type here; otherwise it stays
		/// Error.
		/// </summary>
		protected ContactType contactType = ContactType.Error;

		/// <summary>
		/// Copies the keys into a new array, so later changes to the contact do not affect the
		/// returned array.
		/// </summary>
		public string[] GetSingleValueKeys()
		{
			Dictionary<string, string>.KeyCollection keyCollection = singleValueDictionary.Keys;
			
			string[] keyArray = new string[keyCollection.Count];
			keyCollection.CopyTo(keyArray, 0);
			
			return keyArray;
		}
		
		public string[] GetMultiValueKeys()
		{
			Dictionary<string, List<string>>.KeyCollection keyCollection = multiValueDictionary.Keys;
			
			string[] keyArray = new string[keyCollection.Count];
			keyCollection.CopyTo(keyArray, 0);
			
			return keyArray;
		}

        /// <summary>
        /// Returns null for a missing key instead of throwing, which the display-name heuristic in
        /// LoadVistaContactsForSIDAndShortname relies on to test for absent fields.
        /// </summary>
        public string GetSingleValueForKey(string key)
        {
            if (!singleValueDictionary.ContainsKey(key))
                return null;
            
            return(singleValueDictionary[key]);
        }

        /// <summary>
        /// Unlike the single-value lookup, a missing key throws KeyNotFoundException, so take keys
        /// from GetMultiValueKeys first. GetMultipleLabelsForKey behaves the same way and uses the
        /// same keys.
        /// </summary>
        public string[] GetMultipleValuesForKey(string key)
        {
            return multiValueDictionary[key].ToArray();
        }

        public string[] GetMultipleLabelsForKey(string key)
        {
            return multiLabelDictionary[key].ToArray();
        }

        /// <summary>
        /// Bundles the three dictionaries under fixed names. It stores the live dictionaries, not
        /// copies, so later changes to the contact show through, and a dictionary that was never
        /// set appears as a null value.
        /// </summary>
        public Dictionary<string, object> GetMasterDictionary()
        {
            Dictionary<string, object> rootDictionary = new Dictionary<string, object>();
            rootDictionary.Add("Single Value Dictionary", singleValueDictionary);
            rootDictionary.Add("Multi Value Dictionary", multiValueDictionary);
            rootDictionary.Add("Multi Label Dictionary", multiLabelDictionary);

            return rootDictionary;
        }

		public Contact()
		{
			
		}
	}

	/// <summary>
	/// Parses one Windows Contacts XML file. InitWithContatAtPath must run before any getter,
	/// because it creates the three dictionaries. Top-level elements are routed to the note, the
	/// name collection or a mapped collection, and unmapped elements are ignored.
	/// </summary>
	class WindowsContact : Contact
	{
		public bool InitWithContatAtPath(string path)
		{
            StreamReader rawReader = new StreamReader(path);

            XmlReaderSettings contactReaderSettings = new XmlReaderSettings();
            // Fresh dictionaries on every call, so calling this again discards data from an
            // earlier file.
            singleValueDictionary = new Dictionary<string, string>();
            multiValueDictionary = new Dictionary<string, List<string>>();
            multiLabelDictionary = new Dictionary<string, List<string>>();
            
            //We disable resolution of external references to xml schema, this is a huge gain
            //in terms of performance when parsing Contacts.  We will use the normal reader to 
        	//determine properties and class of the contact 
			contactReaderSettings.XmlResolver = null;
			contactType = ContactType.WindowsContact;
            
            XmlReader contactReader = XmlReader.Create(rawReader, contactReaderSettings);
            if (contactReader == null)
                return false;

            // At this level only element starts matter; text, whitespace and end tags are passed
            // over.
            while (contactReader.Read()) {
                if (contactReader.NodeType != XmlNodeType.Element)
                    continue;

                string localName = contactReader.LocalName;
                // Notes goes to the single key "Note". Because Dictionary.Add is used, a second
                // Notes element throws, and in LoadVistaContactsForSIDAndShortname that drops the
                // contact.
                if (localName.Equals("Notes")) {
                    string noteData = contactReader.ReadElementContentAsString();
                    singleValueDictionary.Add("Note", noteData);
                    continue;
                } else if (localName.Equals("NameCollection")) {
                    PraseNameCollection(contactReader);
                    continue;
                } else if (localName.Equals("contact"))
                    continue;
                
                // Every other element is offered as a collection. A name with no map returns
                // without moving the reader, so its children are then visited by this loop one by
                // one.
                ParseL2Collection(contactReader, localName);
            }

            return true;
        }
        
        /// <summary>
        /// Reads up to the NameCollection end tag and sends every Name element to ParseL3Element
        /// with the name map in single-value mode. Name fields therefore go straight into
        /// singleValueDictionary, and a second Name carrying the same field throws on the duplicate
        /// key. Any labels on a Name are read but not stored.
        /// </summary>
        bool PraseNameCollection(XmlReader reader)
        {
            while (reader.Read()) {
                string localName = reader.LocalName;

                if ((reader.NodeType == XmlNodeType.EndElement) && (localName.Equals("NameCollection")))
                    break;

                if ((reader.NodeType == XmlNodeType.Element) && localName.Equals("Name")) {
                    ParseL3Element(reader, "Name", WindowsContactMap.contactNameEntryMap, singleValueDictionary, false);
                }
            }
            return true;
        }
        
        /// <summary>
        /// Returns at once, without moving the reader, when the collection has no map. Otherwise it
        /// steps through the children until the collection's end tag. Each non-empty child element,
        /// such as one EmailAddress, goes to ParseL3Element in multi-value mode with the same
        /// scratch dictionary, which relies on ParseL3Element to clear it after each entry. Both
        /// paths return true.
        /// </summary>
        bool ParseL2Collection(XmlReader reader, string collectionName)
        {
            Dictionary<string, string> valueDictionary = new Dictionary<string, string>();
            
            WindowsContactMapEntry[] map = MapForCollectionType(collectionName);
            if (map == null)
                return true;
            
            bool failedToRead = false;
            reader.Read(); //Need to skip the initial tag start
            while (!failedToRead) {
                string localName = reader.LocalName;
                if ((reader.NodeType == XmlNodeType.EndElement) && (localName.Equals(collectionName)))
                    break;
                
                if ((reader.NodeType == XmlNodeType.Element) && !reader.IsEmptyElement) {
                    // ParseL3Element leaves the reader on this child's end tag. That node matches
                    // neither test above, so the else branch reads past it.
                    ParseL3Element(reader, localName, map, valueDictionary, true);
                } else //We have a empty element and need to advance to the next node
                    failedToRead = !reader.Read();
            }
            return true;
        }

        /// <summary>
        /// Collects one entry, such as a single Name or EmailAddress. ParseElement maps child
        /// fields into valueDictionary, and a LabelCollection supplies the labels. At the entry's
        /// end tag, a multi-value entry is pushed once per label and the scratch dictionary is
        /// cleared, while a single-value entry has already written into the dictionary it was
        /// given. The reader is left on the entry's end tag.
        /// </summary>
        bool ParseL3Element(XmlReader reader, string elementName, WindowsContactMapEntry[] entryMap, Dictionary<string, string> valueDictionary, bool multiValue)
        {
            List<string> labels = new List<string>();
            
            bool complete = false;
            // Steps off the entry's start tag so the loop begins at its first child.
            reader.Read();
            while (!complete) {
                string localName = reader.LocalName;
                if ((reader.NodeType == XmlNodeType.EndElement) && (localName.Equals(elementName))) {
                    //Special case position collections because they are not a multi-value thing
                    //but need to set the single value dictionary
                    if (elementName.Equals("Position")) {
                        foreach (string label in labels) {
                            // Only a Position labelled Business copies Company and Department into
                            // singleValueDictionary, and a second Business position throws on the
                            // duplicate key. Any other position is discarded when the scratch
                            // dictionary is cleared.
                            if (label.Equals("Business")) {
                                foreach (string key in valueDictionary.Keys) {
                                    singleValueDictionary.Add(key, valueDictionary[key]);
                                }
                            }
                        }
                        
                        valueDictionary.Clear();
                        break;
                    }
                    
                    if (multiValue) {
                        PushMultvalueForLabelList(valueDictionary, labels);
                        valueDictionary.Clear();
                    }
                    
                    break;
                }
                
                // Other nodes, such as text, whitespace and inner end tags, are passed with Read.
                // ParseElement and GetLabels move the reader themselves, so no Read follows them.
                // A second LabelCollection in one entry replaces the earlier labels rather than
                // adding to them.
                if (reader.NodeType == XmlNodeType.Element) {
                    if (localName.Equals("LabelCollection"))
                        labels = GetLabels(reader);
                    else
                        ParseElement(reader, localName, entryMap, valueDictionary);
                } else
                    complete = !reader.Read();
            }
            return true;
        }
        
        /// <summary>
        /// Searches collectionMap linearly by exact, case-sensitive name and returns the first
        /// match's field map. Any element name not listed, including "contact" or a field name,
        /// gives null.
        /// </summary>
        WindowsContactMapEntry[] MapForCollectionType(string collectionName)
        {
            WindowsContactMapEntry[] rv = null;
            foreach (WindowsCollectionMap map in WindowsContactMap.collectionMap) {
                if (map.collectionName.Equals(collectionName)) {
                    rv = map.map;
                    break;
                }
            }
            return rv;
        }
        
        /// <summary>
        /// Returns an empty list for a self-closing LabelCollection, after moving past it.
        /// Otherwise it reads each Label's text with the wab: prefix mapped to a plain name.
        /// </summary>
        List<string> GetLabels(XmlReader reader)
        {
            List<string> labelArray = new List<string>();
            if (reader.IsEmptyElement) {
                reader.Read();
                return labelArray;
            }

            while (reader.Read()) {
                string localName = reader.LocalName;
                
                if ((reader.NodeType == XmlNodeType.Element) && localName.Equals("Label")) {
                    // After this call the reader already sits on the node after the Label, which
                    // may be the LabelCollection end tag. The test below catches that node before
                    // the loop's next Read would step past it.
                    string label = reader.ReadElementContentAsString();
                    labelArray.Add(UnmangleLabel(label));
                }
                
                localName = reader.LocalName; //Evaluate other test
                if ((reader.NodeType == XmlNodeType.EndElement) && (localName.Equals("LabelCollection")))
                    break;
            }
            
            return labelArray;
        }
        
        /// <summary>
        /// Appends every field of the entry once per label, so the value list and label list for
        /// each key grow together. Example: an entry with Phone Number V and labels L1 and L2 adds
        /// V twice to the Phone Number list, paired with "L1" and "L2".
        /// </summary>
        void PushMultvalueForLabelList(Dictionary<string, string> valueDictionary, List<string> labelArray)
        {
            // An unlabelled entry gets one empty-string label, so its values are still stored.
            // This changes the caller's list, which ParseL3Element discards after the entry.
            if (labelArray.Count == 0)
                labelArray.Add("");
            
            foreach (string label in labelArray) {
                foreach (string key in valueDictionary.Keys) {
                    string value = valueDictionary[key];

                    List<string> valueList;
                    List<string> labelList;
                    
                    // A key is created in both dictionaries together, so in WindowsContact they
                    // always share the same key set.
                    if (!multiValueDictionary.ContainsKey(key)) {
                        valueList = new List<string>();
                        labelList = new List<string>();
                        multiValueDictionary.Add(key, valueList);
                        multiLabelDictionary.Add(key, (labelList));
                    } else {
                        valueList = multiValueDictionary[key];
                        labelList = multiLabelDictionary[key];
                    }
                    
                    valueList.Add(valueDictionary[key]);
                    labelList.Add(label);
                }
            }
        }
        
        /// <summary>
        /// Stores the element's text under the first mapped key whose XML name matches, consuming
        /// the element. An unmapped element is skipped whole with Skip. Because Dictionary.Add is
        /// used, a second field with the same mapped key in one entry throws.
        /// </summary>
        void ParseElement(XmlReader reader, string nodeName, WindowsContactMapEntry[] mapping, Dictionary<string, string> valueDictionary)
        {
            bool found = false;
            foreach (WindowsContactMapEntry entry in mapping) {
                if (entry.xmlPropertyName.Equals(nodeName)) {
                    valueDictionary.Add(entry.rockKey, reader.ReadElementContentAsString());
                    found = true;
                    break;
                }
            }
            
            if (!found)
                reader.Skip();
        }
        
        /// <summary>
        /// Only the six listed wab: labels are renamed, with Anniversary becoming "Wedding
        /// Anniversary". Any other label, prefixed or not, is returned unchanged.
        /// </summary>
        string UnmangleLabel(string label)
        {
            if(label.Equals("wab:Spouse"))
                return "Spouse";
            else if(label.Equals("wab:Child"))
                return "Child";
            else if(label.Equals("wab:Assistant"))
                return "Assistant";
            else if(label.Equals("wab:Manager"))
                return "Manager";
            else if(label.Equals("wab:Anniversary"))
                return "Wedding Anniversary";
            else if(label.Equals("wab:Birthday"))
                return "Birthday";
            
            return label;
        }
		
        void SkipToEndElement(XmlReader reader)
        {
            string entryTag = reader.LocalName;
            
            do {
                reader.Read();
            } while ((reader.NodeType != XmlNodeType.EndElement) && !reader.LocalName.Equals(entryTag));
        }

        XmlReader ChildReader(XmlReader reader)
        {
            XmlReader returnReader = reader.ReadSubtree();
            returnReader.Read();
            
            return returnReader;
        }
	}

    /// <summary>
    /// Pairs an XML field name with the dictionary key it is stored under, for example GivenName
    /// with "First Name".
    /// </summary>
    public class WindowsContactMapEntry
    {
        public string xmlPropertyName;
        public string rockKey;
        
        public WindowsContactMapEntry(string xmlPropertyName, string rockKey)
        {
            this.xmlPropertyName = xmlPropertyName;
            this.rockKey = rockKey;
        }
    }

    /// <summary>
    /// Binds a collection element name to the field map used for each entry inside it.
    /// </summary>
    public class WindowsCollectionMap
    {
        public string collectionName;
        public WindowsContactMapEntry[] map;

        public WindowsCollectionMap(string collectionName, WindowsContactMapEntry[] map)
        {
            this.collectionName = collectionName;
            this.map = map;
        }
    }

    /// <summary>
    /// Static translation tables shared by every WindowsContact, so changing an entry changes
    /// parsing for all contacts.
    /// </summary>
    public class WindowsContactMap
    {
        /// <summary>
        /// Used only through PraseNameCollection for NameCollection, so these keys land in the
        /// single-value dictionary.
        /// </summary>
        public static WindowsContactMapEntry[] contactNameEntryMap = 
                {
                    new WindowsContactMapEntry("Prefix", "Name Prefix"),
                    new WindowsContactMapEntry("Title", "Job Title"),
                    new WindowsContactMapEntry("GivenName", "First Name"),
                    new WindowsContactMapEntry("FamilyName", "Last Name"),
                    new WindowsContactMapEntry("MiddleName", "Middle Name"),
                    new WindowsContactMapEntry("Generation", "Name Generation"),
                    new WindowsContactMapEntry("Suffix", "Name Suffix"),
                    new WindowsContactMapEntry("NickName", "Nickname"),
                    new WindowsContactMapEntry("FormattedName", "Display Name")
                };

        /// <summary>
        /// These keys become single values only for a Position labelled Business; see
        /// ParseL3Element.
        /// </summary>
        public static WindowsContactMapEntry[] contactPostionEntryMap =
                {
                    new WindowsContactMapEntry("Company", "Company Name"),
                    new WindowsContactMapEntry("Department", "Department Name")
                };

        public static WindowsContactMapEntry[] contactPersonEntryMap =
                {
                    //Relationship is skipped as it is expressed thrugh WAB Labels
                    new WindowsContactMapEntry("FormattedName", "Related Person")
                };
					
	    /// <summary>
	    /// Every date goes under the one key "Date", and its labels, such as "Birthday" from
	    /// UnmangleLabel, are what tell the dates apart.
	    /// </summary>
	    public static WindowsContactMapEntry[] contactDateEntryMap =
                {
                    new WindowsContactMapEntry("Value", "Date")
                };

        public static WindowsContactMapEntry[] contactEmailEntryMap =
                {
                    new WindowsContactMapEntry("Address", "Email Addresses")
                };
        
        public static WindowsContactMapEntry[] contactPhoneEntryMap =
                {
                    new WindowsContactMapEntry("Number", "Phone Number"),
                    new WindowsContactMapEntry("Alternate", "Alt Phone Number")
                };

        /// <summary>
        /// Each address field is its own multi-value key, so one address is spread across up to six
        /// keys that share its labels.
        /// </summary>
        public static WindowsContactMapEntry[] contactAddressEntryMap =
                {
                    new WindowsContactMapEntry("Street", "Street"),
                    new WindowsContactMapEntry("Region", "State"),
                    new WindowsContactMapEntry("Locality", "City"),
                    new WindowsContactMapEntry("PostalCode", "Zip Code"),
                    new WindowsContactMapEntry("Country", "Country"),
                    new WindowsContactMapEntry("POBox", "PO Box"),
                };

        public static WindowsContactMapEntry[] contactIMEntryMap =
                {
                    new WindowsContactMapEntry("Value", "IM Username"),
                    new WindowsContactMapEntry("Protocol", "IM Protocol")
                };

        public static WindowsContactMapEntry[] contactURLEntryMap =
                {
                    new WindowsContactMapEntry("Value", "URL")
                };


        /// <summary>
        /// Collection element names must match exactly; any element not listed here is ignored by
        /// ParseL2Collection.
        /// </summary>
        public static WindowsCollectionMap[] collectionMap = 
                 {
                    new WindowsCollectionMap("PositionCollection", contactPostionEntryMap),
                    new WindowsCollectionMap("PersonCollection", contactPersonEntryMap),
					new WindowsCollectionMap("DateCollection", contactDateEntryMap),
                    new WindowsCollectionMap("EmailAddressCollection", contactEmailEntryMap),    
                    new WindowsCollectionMap("PhoneNumberCollection", contactPhoneEntryMap),
                    new WindowsCollectionMap("PhysicalAddressCollection", contactAddressEntryMap),
                    new WindowsCollectionMap("IMAddressCollection", contactIMEntryMap),
                    new WindowsCollectionMap("UrlCollection", contactURLEntryMap)
                 };
    }
}

/*
 * Turns an object graph into property-list XML text or UTF-8 bytes. SerializeToString places the
 * output of _Serialize between an XML declaration, a <plist> start tag and its end tag; _Serialize
 * dispatches on runtime type and recurses through arrays and dictionaries. One indent level
 * travels down the recursion. At -1 the output is compact, with no tabs or line breaks. At 0 or
 * more each piece gets one tab per level and a trailing CRLF, and children sit one level deeper.
 * Unmappable values are logged and add nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DrasaZa
{
    public class PListSerialization
    {

        private static readonly string xmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        private static readonly string plistHeader = "<plist version=\"1.0\">";
        private static readonly string trailer = "</plist>";

        /// <summary>
        /// format defaults to false, which gives compact single-line output.
        /// </summary>
        public static byte[] SerializeToBytes(object objectToSerialize, bool format = false)
        {
            return Encoding.UTF8.GetBytes(SerializeToString(objectToSerialize, format));
        }

        public static string SerializeToString(object objectToSerialize, bool format)
        {
            // With format true the header and root value start at level 0, so they have no tabs.
            // With false, the -1 sentinel tells every helper to leave out line breaks and
            // indentation.
            var level = format ? 0 : -1;

            return _FormatStringWithLevel(xmlHeader, null, level) +
                   _FormatStringWithLevel(plistHeader, null, level) +
                   _Serialize(objectToSerialize, level) +
                   _FormatStringWithLevel(trailer, null, level);
        }


        /// <summary>
        /// Serializes an object to its plist XML representation. Objects that
        /// are not supported are logged and produce no output.
        /// </summary>
        /// <param name="objectToSerialize">Object to serialize.</param>
        /// <param name="indentLevel">Minimum level to indent the serialized output</param>
        public static string _Serialize(object objectToSerialize, int indentLevel)
        {
            // The order of the type tests matters. DateTime and byte[] are tested before the
            // collection cases, and the list test comes before the dictionary test. A null or
            // unsupported value returns "", so the surrounding array or dictionary simply lacks
            // that item.
            string inXML = "";
            if (objectToSerialize is DateTime)
            {
                inXML = inXML + _SerializeDateTime((DateTime)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is byte[])
            {
                // this has to be before ICollection - byte arrays are collections
                inXML = inXML + _SerializeData((byte[])objectToSerialize, indentLevel);
            }
            else if ((objectToSerialize is IList) && (objectToSerialize is ICollection))
            {
                // The list is copied into an object[] so _SerializeArray can walk any IList. For
                // example, a List<int> holding 1 and 2 becomes an <array> of two <integer>
                // elements.
                var listObject = (objectToSerialize as IList);
                Object[] objectArray = new Object[listObject.Count];
                listObject.CopyTo(objectArray, 0);

                inXML += _SerializeArray(objectArray, indentLevel);
            }
            else if (objectToSerialize is Array)
            {
                inXML = inXML + _SerializeArray((Array)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is String)
            {
                inXML = inXML + _SerializeString((string)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is Double)
            {
                inXML = inXML + _SerializeReal((double)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is long)
            {
                inXML = inXML + _SerializeLong((long)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is ulong)
            {
                inXML = inXML + _SerializeULong((ulong)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is short)
            {
                inXML = inXML + _SerializeShort((short)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is ushort)
            {
                inXML = inXML + _SerializeUShort((ushort)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is UInt32 || objectToSerialize is uint)
            {
                inXML = inXML + _SerializeUInt((uint)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is int)
            {
                // An int is widened to long so it shares the Int64 <integer> output.
                long l = (int)objectToSerialize;
                inXML = inXML + _SerializeLong(l, indentLevel);
            }
            else if (objectToSerialize is Boolean)
            {
                inXML = inXML + _SerializeBool((bool)objectToSerialize, indentLevel);
            }
            else if ((objectToSerialize is IDictionary) && (objectToSerialize is ICollection))
            {
                // A Dictionary<TKey,TValue> also implements the non-generic IDictionary and lands
                // here. The IDictionary overload is chosen because of the cast, and it throws on
                // any non-string key.
                inXML = inXML + _SerializeDictionary((IDictionary)objectToSerialize, indentLevel);
            }
            else if (objectToSerialize is ICollection)
            {
                // Any other collection with the non-generic ICollection is copied out in CopyTo
                // order and written as an <array>.
                var collectionObject = (objectToSerialize as ICollection);
                Object[] objectArray = new Object[collectionObject.Count];
                collectionObject.CopyTo(objectArray, 0);

                inXML = inXML + _SerializeArray(objectArray, indentLevel);
            }
            else if(objectToSerialize != null)
            {
                Logging.Log("PListSerialization: Could not serialize object of type: {0}", objectToSerialize.GetType().ToString());
            }
            else
            {
                Logging.Log("PListSerialization: Could not serialize NULL object!");
            }
            return inXML;
        }

        /// <summary>
        /// Opens and closes &lt;array&gt; at indentLevel and serializes each element one level
        /// deeper; -1 stays -1 so compact output remains compact.
        /// </summary>
        private static string _SerializeArray(Array theArray, int indentLevel)
        {
            int childLevel = indentLevel == -1 ? -1 : indentLevel + 1;

            var arrayString = _FormatStringWithLevel("<array>", null, indentLevel);
            foreach (object arrayElement in theArray)
            {
                arrayString += _Serialize(arrayElement, childLevel);
            }
            arrayString += _FormatStringWithLevel("</array>", null, indentLevel);

            return arrayString;
        }

        /// <summary>
        /// ToUniversalTime treats Unspecified as local time. The value is written to whole seconds
        /// with a Z suffix in the invariant culture, so fractional seconds are dropped.
        /// </summary>
        private static string _SerializeDateTime(DateTime dateTime, int indentLevel)
        {
            //
            // Check the kind; make sure it's UTC
            //
            if (dateTime.Kind != DateTimeKind.Utc) { dateTime = dateTime.ToUniversalTime(); }

            var dateTimeString = dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            return _FormatStringWithLevel("<date>{0}</date>", dateTimeString, indentLevel);
        }

        /// <summary>
        /// In compact mode the base64 sits inline between the tags. Formatted output puts the
        /// base64 on lines of up to 60 characters at the same indent as the tags. For example, 100
        /// bytes encode to 136 characters: segments start at 0, 60 and 120, and the last is cut to
        /// 136 - 120 = 16.
        /// </summary>
        private static string _SerializeData(byte[] data, int indentLevel)
        {
            var dataString = _FormatStringWithLevel("<data>", null, indentLevel);
            var encodedString = Convert.ToBase64String(data);

            if (indentLevel == -1)
            {
                dataString += encodedString;
            }
            else
            {
                //
                // Line-wrap the base64 on 60 character boundaries
                //
                var wrapWidth = 60;
                var characterCount = encodedString.Length;
                var currentLocation = 0;
                while (currentLocation < characterCount)
                {
                    var segmentLength = wrapWidth;
                    if (segmentLength + currentLocation > characterCount)
                    {
                        segmentLength = characterCount - currentLocation;
                    }
                    dataString += _FormatStringWithLevel("{0}", encodedString.Substring(currentLocation, segmentLength), indentLevel);
                    // Stepping by the full width is enough, because only the last segment can be
                    // shorter and the loop ends right after it.
                    currentLocation = currentLocation + wrapWidth;
                }
            }

            dataString = dataString + _FormatStringWithLevel("</data>", null, indentLevel);

            return dataString;
        }

        private static string _SerializeLong(Int64 theLong, int indentLevel)
        {
            return _FormatStringWithLevel("<integer>{0}</integer>", theLong, indentLevel);
        }

        /// <summary>
        /// The ulong overload keeps values above long.MaxValue exact; 18446744073709551615 is
        /// written as those digits.
        /// </summary>
        private static string _SerializeULong(UInt64 theLong, int indentLevel)
        {
            return _FormatStringWithLevel("<integer>{0}</integer>", theLong, indentLevel);
        }
 
        private static string _SerializeShort(Int16 theShort, int indentLevel)
        {
            return _FormatStringWithLevel("<integer>{0}</integer>", theShort, indentLevel);
        }

        private static string _SerializeUShort(UInt16 theShort, int indentLevel)
        {
            return _FormatStringWithLevel("<integer>{0}</integer>", theShort, indentLevel);
        }

        private static string _SerializeUInt(UInt32 theInt, int indentLevel)
        {
            return _FormatStringWithLevel("<integer>{0}</integer>", theInt, indentLevel);
        }

        private static string _SerializeReal(double theDouble, int indentLevel)
        {
            // The "r" round-trip format with the invariant culture always uses '.' as the decimal
            // point and writes 0.1 as 0.1, which ReadContentAsDouble parses back to the same
            // double.
            var numberString = theDouble.ToString("r", CultureInfo.InvariantCulture);
            return _FormatStringWithLevel("<real>{0}</real>", numberString, indentLevel);
        }

        private static string _SerializeBool(bool theBool, int indentLevel)
        {
            var boolString = (theBool) ? "true" : "false";
            // Writes <true /> or <false />, the self-closing forms that the reader side treats as
            // complete values.
            return _FormatStringWithLevel("<{0} />", boolString, indentLevel);
        }

        private static string _SerializeString(string theString, int indentLevel)
        {
            // The text is entity-escaped before insertion, so "a<b" becomes
            // <string>a&lt;b</string>.
            return _FormatStringWithLevel("<string>{0}</string>", _EntityReferencedString(theString), indentLevel);
        }

        /// <summary>
        /// Walks the entries through the non-generic enumerator. A non-string key throws and
        /// abandons the whole result. A null value skips both the key and the value, so no
        /// &lt;key&gt; is left without a value.
        /// </summary>
        private static string _SerializeDictionary(IDictionary iDictionary, int indentLevel)
        {
            int childLevel = indentLevel == -1 ? -1 : indentLevel + 1;

            var dictString = _FormatStringWithLevel("<dict>", null, indentLevel);
            var dictEnumerator = iDictionary.GetEnumerator();
            while (dictEnumerator.MoveNext())
            {
                var kvPair = dictEnumerator.Entry;
                if (!(kvPair.Key is string)) { throw new Exception("Invalid Key Type!"); }
                if (kvPair.Value != null)
                {
                    dictString += _FormatStringWithLevel("<key>{0}</key>", _EntityReferencedString((string)kvPair.Key), childLevel);
                    dictString += _Serialize(kvPair.Value, childLevel);
                }
            }
            dictString += _FormatStringWithLevel("</dict>", null, indentLevel);
            return dictString;
        }

        /// <summary>
        /// Uses the same layout and null-value skipping as the IDictionary overload, for a
        /// statically typed dictionary; the keys need no type check.
        /// </summary>
        private static string _SerializeDictionary(Dictionary<string, object> dict, int indentLevel)
        {
            int childLevel = indentLevel == -1 ? -1 : indentLevel + 1;
            var dictString = _FormatStringWithLevel("<dict>", null, indentLevel);
            foreach (var kvPair in dict)
            {
                if (kvPair.Value != null)
                {
                    dictString += _FormatStringWithLevel("<key>{0}</key>", _EntityReferencedString(kvPair.Key), childLevel);
                    dictString += _Serialize(kvPair.Value, childLevel);
                }
            }
            dictString += _FormatStringWithLevel("</dict>", null, indentLevel);
            return dictString;
        }

        private static string _SerializeDictionary(Dictionary<string, Array> dict, int indentLevel)
        {
            int childLevel = indentLevel == -1 ? -1 : indentLevel + 1;
            var dictString = _FormatStringWithLevel("<dict>", null, indentLevel);
            foreach (var kvPair in dict)
            {
                if (kvPair.Value != null)
                {
                    dictString += _FormatStringWithLevel("<key>{0}</key>", _EntityReferencedString(kvPair.Key), childLevel);
                    dictString += _Serialize(kvPair.Value, childLevel);
                }
            }
            dictString += _FormatStringWithLevel("</dict>", null, indentLevel);
            return dictString;
        }

        private static string _SerializeDictionary(Dictionary<string, string> dict, int indentLevel)
        {
            int childLevel = indentLevel == -1 ? -1 : indentLevel + 1;
            var dictString = _FormatStringWithLevel("<dict>", null, indentLevel);
            foreach (var kvPair in dict)
            {
                if (kvPair.Value != null)
                {
                    dictString += _FormatStringWithLevel("<key>{0}</key>", _EntityReferencedString(kvPair.Key), childLevel);
                    dictString += _Serialize(kvPair.Value, childLevel);
                }
            }
            dictString += _FormatStringWithLevel("</dict>", null, indentLevel);
            return dictString;
        }

        /// <summary>
        /// Fills {0} with arg through string.Format. For levels 0 and above it appends CRLF and
        /// prepends that many tabs; at -1 the prefix is empty. For example,
        /// ("&lt;key&gt;{0}&lt;/key&gt;", "name", 2) gives two tabs, &lt;key&gt;name&lt;/key&gt;
        /// and CRLF. Values always arrive as arg, never as the template, so braces in data are
        /// written literally.
        /// </summary>
        private static string _FormatStringWithLevel(string theString, object arg, int indentLevel)
        {
            theString = string.Format(theString, arg);
            if (indentLevel != -1)
            {
                theString += "\r\n";
            }
            return StringUtil.StringByPrependingString(theString, "\t", indentLevel);
        }

        /// <summary>
        /// For example, "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c" and "it's" becomes
        /// "it&amp;apos;s".
        /// </summary>
        private static string _EntityReferencedString(string theString)
        {
            // & must go first, or it would re-escape the & of &gt; and &lt; and turn "<" into
            // "&amp;lt;". Double quotes need no escaping in element text.
            return theString.Replace("&", "&amp;")
                  .Replace(">", "&gt;")
                  .Replace("<", "&lt;")
                  .Replace("'", "&apos;");
        }

    }
}

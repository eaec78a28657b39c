/*
 * Parses property-list bytes into plain .NET objects: string-keyed dictionaries, object arrays,
 * strings, booleans, byte arrays, DateTime, double and integers. Deserialize first decodes the
 * bytes as UTF-8 and passes the text to DeserializeXML. If that yields null or throws, it falls
 * back to BPlist over the same bytes, and it returns null when both attempts fail. The XML path is
 * a recursive descent over one shared XmlReader. Each helper expects the reader to sit on the node
 * it handles and, on success, leaves it past that node's end tag, so the next caller finds its own
 * element under the cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
namespace DrasaZa
{
    public class PListDeserialization
    {
        /// <summary>
        /// Exceptions from both attempts are swallowed, so callers see null rather than an error
        /// for unreadable input. Whatever BPlist.RootObject returns is passed through unchanged.
        /// </summary>
        public static object Deserialize(byte[] plistBytes)
        {
            //
            // First try deserializing as XML dict, then fall back on binary plist.
            //
            object plistObject = null;
            string plistString = null;
           
            try
            {
                plistString = Encoding.UTF8.GetString(plistBytes);
                if (plistString != null)
                {
                    // DeserializeXML returns null for text that starts with bplist, so binary
                    // input reaches the second attempt without relying on an exception.
                    plistObject = DeserializeXML(plistString);
                    if (plistObject != null)
                    {
                        return plistObject;
                    }
                }
            }
            catch { }

            try
            {
                BPlist bpList = new BPlist(plistBytes);
                if (bpList != null)
                {
                    return bpList.RootObject();
                }
            }
            catch { }

            return null;

        }

        /// <summary>
        /// Returns null instead of throwing. This happens on a bplist prefix (matched
        /// case-insensitively), on input without &lt;plist, since IndexOf gives -1 and Substring
        /// then throws, and on any parse error. Each caught error is logged together with the full
        /// input text.
        /// </summary>
        public static object DeserializeXML(string plistString)
        {
            object plistObject = null;
            var settings = new XmlReaderSettings();
            // Cutting the text at <plist also drops the XML declaration and any DOCTYPE, so the
            // reader's default DTD handling never sees them.
            settings.XmlResolver = null;
            // Whitespace nodes are kept so leading and trailing spaces inside <string> and <key>
            // text survive; AdvanceReader skips them everywhere else.
            settings.IgnoreWhitespace = false;
            try
            {
                if (plistString.StartsWith("bplist", true, null)) { return null; }
                //
                // Trim everything before <plist> to ignore DOCTYPE, etc.
                //
                plistString = plistString.Substring(plistString.IndexOf("<plist"));

                XmlReader reader = XmlReader.Create(new StringReader(plistString), settings);

                // _DeserializeHeader leaves the reader on <plist>, and _DeserializePlistElement
                // steps to the root value's start tag. _DeserializeCurrentNode then reads that
                // value recursively.
                if (!_DeserializeHeader(reader)) { return null; }
                if (!_DeserializePlistElement(reader)) { return null; }

                plistObject = _DeserializeCurrentNode(reader);
            }
            catch (Exception exc)
            {
                Logging.Log("Error deserializing {0}: {1}", plistString, exc);
            }

            return plistObject;
        }

        /// <summary>
        /// Reads forward until the reader is on an element start, an end tag or a text node, or
        /// also a whitespace node when ignoreWhitespace is false. It returns false only when the
        /// input ends. Comments and processing instructions are passed over. The loop condition
        /// also stops on an XML declaration, returning true with the reader left there.
        /// </summary>
        static private bool AdvanceReader(XmlReader reader, bool ignoreWhitespace)
        {
            do
            {
                // Get next element
                if (reader.Read() == false) { return false; }

                if (reader.NodeType == XmlNodeType.Element ||
                    (reader.NodeType == XmlNodeType.EndElement) ||
                    (reader.NodeType == XmlNodeType.Text) ||
                    (!ignoreWhitespace && reader.NodeType == XmlNodeType.Whitespace))
                {
                    break;
                }
            }
            while (reader.NodeType != XmlNodeType.XmlDeclaration);
            return true;
        }

        static private bool _DeserializeHeader(XmlReader reader)
        {
            // Skips nodes until one named plist appears, returning false if the input runs out
            // first.
            while (PListDeserialization.AdvanceReader(reader, true) == true)
            {
                //
                // Look for <plist>. This may skip over preceding
                // DOCTYPE elements. 
                //
                if (reader.Name.Equals("plist")) { return true; }
            }
            return false;

        }

        /// <summary>
        /// Requires the reader to be on plist and moves it to the next content node, normally the
        /// root value's start tag.
        /// </summary>
        static private bool _DeserializePlistElement(XmlReader reader)
        {
            if (!reader.Name.Equals("plist")) { return false; }
            if (!AdvanceReader(reader, true)) { return false; }
            return true;
        }

        /// <summary>
        /// Reads the value whose start tag is under the reader and leaves the reader past its end
        /// tag. The name and empty flag are captured first because the reader leaves the start tag
        /// immediately. Empty elements get defaults: a new dictionary, object[0], "", byte[0],
        /// default DateTime, 0.0 and a boxed int 0. A non-empty integer yields a long. Unknown
        /// names throw, and a null return means the input ended, which the callers treat as an
        /// error.
        /// </summary>
        static private object _DeserializeCurrentNode(XmlReader reader)
        {
            string theName = reader.LocalName;
            object currentObject = null;


            // If it's an element with no text content, move forward.
            var isEmpty = reader.IsEmptyElement;

            //
            // Move to value, ignoring leading whitespace except for <string></string>
            //
            var ignoreWhitespace = isEmpty || !theName.Equals("string");
            // For a non-empty <string>, whitespace stays visible, so <string>  </string> stops on
            // a whitespace node and yields two spaces instead of skipping to the end tag.
            if (AdvanceReader(reader, ignoreWhitespace) == false) { return null; }

            if (theName.Equals("dict"))
            {
                if (isEmpty)
                {
                    currentObject = new Dictionary<string, object>();
                }
                else
                {
                    currentObject = _DeserializeDictionary(reader);
                }
            }
            else if (theName.Equals("array"))
            {
                if (isEmpty)
                {
                    currentObject = new object[0];
                }
                else
                {
                    currentObject = _DeserializeArray(reader);
                }
            }
            else if (theName.Equals("string"))
            {
                if (isEmpty)
                {
                    currentObject = "";
                }
                else
                {
                    // A following end tag means <string></string> and gives "". Otherwise
                    // ReadContentAsString joins the text and whitespace and stops on the end tag,
                    // which is then checked.
                    currentObject = (reader.NodeType == XmlNodeType.EndElement) ? "" : reader.ReadContentAsString();
                    if (_CloseNodeWithType(reader, theName) == false) { throw new Exception("bad closure for type: " + theName); }
                }

            }
            else if ((theName.Equals("true")))
            {
                // The advance above already moved past the self-closing <true/> or <false/>, so
                // nothing more is consumed here.
                currentObject = true;
            }
            else if ((theName.Equals("false")))
            {
                currentObject = false;
            }
            else if ((theName.Equals("data")))
            {
                if (isEmpty)
                {
                    currentObject = new byte[0];
                }
                else
                {
                    currentObject = _DeserializeData(reader);
                }

            }
            else if (theName.Equals("date"))
            {
                if (isEmpty)
                {
                    currentObject = new DateTime();
                }
                else
                {
                    currentObject = _ReadContentAsDate(reader);
                    if (_CloseNodeWithType(reader, theName) == false) { throw new Exception("bad closure for type: " + theName); }
                }
            }
            else if ((theName.Equals("real")))
            {
                if (isEmpty)
                {
                    currentObject = 0.0;
                }
                else
                {
                    // ReadContentAsDouble uses XML schema number rules rather than the current
                    // culture, so "1.5" parses the same on every machine.
                    currentObject = reader.ReadContentAsDouble();
                    if (_CloseNodeWithType(reader, theName) == false) { throw new Exception("bad closure for type: " + theName); }
                }
            }
            else if ((theName.Equals("integer")))
            {
                if (isEmpty)
                {
                    currentObject = 0;
                }
                else
                {
                    // Boxes a long, while the empty form above boxes an int.
                    currentObject = reader.ReadContentAsLong();
                    if (_CloseNodeWithType(reader, theName) == false) { throw new Exception("bad closure for type: " + theName); }
                }

            }
            else
            {
                throw new Exception("unsupported type: " + theName);
            }

            return currentObject;
        }

        /// <summary>
        /// Succeeds only when the reader is on an end tag with this name, then moves past it while
        /// skipping whitespace. The dictionary and array loops use it as a probe. There a false
        /// from the first two checks means more items follow, and the reader has not moved.
        /// </summary>
        static private bool _CloseNodeWithType(XmlReader reader, string type)
        {
            if (!reader.NodeType.Equals(XmlNodeType.EndElement)) { return false; }
            if (!reader.Name.Equals(type)) { return false; }
            if (!AdvanceReader(reader, true)) { return false; }
            return true;
        }

        /// <summary>
        /// Reads &lt;key&gt; and value pairs until &lt;/dict&gt;. A repeated key overwrites the
        /// earlier value through the indexer rather than throwing as Add would.
        /// </summary>
        static private object _DeserializeDictionary(XmlReader reader)
        {
            var dictionary = new Dictionary<string, object>();
            while (true)
            {
                if (_CloseNodeWithType(reader, "dict")) { return dictionary; }
                //
                // Every item in the dictionary is guaranteed to have a key element
                //

                var key = _ReadKeyString(reader);
                if (key == null) { throw new Exception("nil key error"); }

                var obj = _DeserializeCurrentNode(reader);
                if (obj == null) { throw new Exception("nil object for key error"); }

                dictionary[key] = obj;
            }
        }

        /// <summary>
        /// Concatenates the text and whitespace nodes between &lt;key&gt; and &lt;/key&gt;, so
        /// &lt;key&gt; a &lt;/key&gt; gives " a ". Any element nested inside the key throws, and an
        /// empty &lt;key/&gt; yields "".
        /// </summary>
        static private string _ReadKeyString(XmlReader reader)
        {
            var key = "";

            var isEmpty = reader.IsEmptyElement;
            if (!reader.Name.Equals("key")) { throw new Exception("expected key element"); }
            if (isEmpty) { return key; }
            while (AdvanceReader(reader, false) == true)
            {
                // The end tag ends the text; _CloseNodeWithType below checks that it is </key> and
                // steps past it.
                if (reader.NodeType == XmlNodeType.EndElement) { break; }

                if (reader.NodeType == XmlNodeType.Text ||
                    reader.NodeType == XmlNodeType.Whitespace)
                {
                    if (reader.Value != null)
                    {
                        key += reader.Value;
                    }
                }
                else
                {
                    throw new Exception("unexpected element while parsing key");
                }
            }

            //
            // Close the key node
            //
            if (PListDeserialization._CloseNodeWithType(reader, "key") == false) { throw new Exception("bad closure near key '" + key + "'"); }
            return key;
        }

        /// <summary>
        /// Collects values until &lt;/array&gt; and returns them as object[]. A null item means the
        /// input ended and throws with its index, for example array[2] when the third item is
        /// missing.
        /// </summary>
        static private object _DeserializeArray(XmlReader reader)
        {
            var array = new List<object>();
            while (true)
            {
                if (_CloseNodeWithType(reader, "array")) { return array.ToArray(); }

                var obj = _DeserializeCurrentNode(reader);
                if (obj == null) { throw new Exception($"nil object for array[{array.Count}]"); }
                array.Add(obj);
            }

        }


        /// <summary>
        /// DateTime.Parse with AdjustToUniversal returns a UTC value for text ending in Z. The
        /// reader is then advanced from the text to the end tag, which the caller verifies.
        /// </summary>
        static private object _ReadContentAsDate(XmlReader reader)
        {
            DateTime dateValue;
            if (reader.Value != null)
            {
                dateValue = DateTime.Parse(reader.Value, null, DateTimeStyles.AdjustToUniversal);
            }
            else
            {
                dateValue = Others.DateTimeForUnixEpochDate(Convert.ToDouble(reader.Value));            }

            if (AdvanceReader(reader, true) == false) { throw new Exception("truncation near date element"); }
            return dateValue;
        }

        /// <summary>
        /// Decodes the base64 text in chunks of up to 512 bytes into a MemoryStream until
        /// ReadContentAsBase64 returns 0. That leaves the reader on &lt;/data&gt;, ready for the
        /// closure check.
        /// </summary>
        static private object _DeserializeData(XmlReader reader)
        {
            var dataStream = new MemoryStream();
            var buffer = new Byte[512];
            int bytesRead;

            //
            // This method seems to be pretty efficient in terms of returning collapsed-out whitespace
            //
            while ((bytesRead = reader.ReadContentAsBase64(buffer, 0, buffer.Length)) > 0)
            {
                dataStream.Write(buffer, 0, bytesRead);
            }

            if (_CloseNodeWithType(reader, "data") == false) { throw new Exception("truncation near data element"); }
            return dataStream.ToArray();
        }

    }
}

using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DrasaZa
{
	// This class is not thread safe. Synchronization should be handled by the caller.
	public class INIFile
	{
		/// <summary>
		/// Key for entries before the first section header. The section is always present after a
		/// parse.
		/// </summary>
		public const string NoSectionSectionName = "--##Unnamed##--"; 
		
		/// <summary>
		/// Values are Dictionary&lt;string,string&gt; stored as object, and every lookup casts back
		/// to that type.
		/// </summary>
		private readonly Dictionary<string,object> sectionDictionary;
	
		public INIFile()
		{
			sectionDictionary = new Dictionary<string, object>();
		}
		
		/// <summary>
		/// Returns false only when the file cannot be opened, since parsing itself always returns
		/// true. A second call on the same instance throws, because the unnamed section is added
		/// again.
		/// </summary>
		public bool InitWithPath(string filename)
		{
			StreamReader reader;
			
			try
			{
				reader = new StreamReader(filename);
			}
			catch
			{
				return false;
			}
			
			bool successfulParse;
			try
			{
				successfulParse = ParseINIFile(reader);
			}
			finally
			{
				reader.Close();
			}
			
			return successfulParse;
		}
		
		// INI handling code.
		
		private bool ParseINIFile(StreamReader reader)
		{
			string currentSectionName = NoSectionSectionName;
			var currentSectionDictionary = new Dictionary<string,string>();
			
			sectionDictionary.Add(currentSectionName, currentSectionDictionary);
			
			while(!reader.EndOfStream)
			{
				string lineString = reader.ReadLine();
				
				lineString = lineString.Trim();
				if(lineString.Length == 0)
					continue;
					
				// Skip comments. Comments can also be started with #, but the MSDN spec doesn't describe that.
				if(lineString.StartsWith(";"))
					continue;
				
				// check to see if this is the beginning of a section.
				if(lineString.StartsWith("[") && lineString.EndsWith("]"))
				{
					currentSectionName = lineString.Substring(1, lineString.Length - 2);
					// Repeated section headers merge into one section, and a later duplicate key
					// overwrites the earlier value.
					if(sectionDictionary.ContainsKey(currentSectionName))
					{
						currentSectionDictionary = (Dictionary<string,string>)sectionDictionary[currentSectionName];
						
						continue;
					}

					currentSectionDictionary = new Dictionary<string,string>();
					sectionDictionary.Add(currentSectionName, currentSectionDictionary);
					
					continue;
				}
				
				// Remove any in-line comments
				int commentStart = FirstUnescaped(lineString, ';');
				if(commentStart != -1)
				{
					lineString = lineString.Substring(0, commentStart);
					lineString = lineString.Trim();
					if(lineString.Length == 0)
					{
						// this line was just an in-line comment
						continue;
					}
				}
				

				int equalsPosition = FirstUnescaped(lineString, '=');
				if(equalsPosition == -1)
				{
					// A bare line with no unescaped '=' becomes a key with an empty value.
					currentSectionDictionary[lineString] = "";
					continue;
				}
				
				// A line starting with = is stored whole under the empty key
				if(equalsPosition == 0)
				{
					currentSectionDictionary[""] = lineString;
					
					continue;
				}
				
				// This line has a key-value pair on it.
				// Everything to the left of the first = is the key, everything to the right is the value
				// MSDN: "Space characters that are immediately before or after the equal sign (=) are ignored", so we trim whitespace from the strings around the =.
				string nameString = lineString.Substring(0, equalsPosition).Trim();
				string valueString = "";
				if(equalsPosition + 1 != lineString.Length)
				{
					valueString = lineString.Substring(equalsPosition + 1).Trim();
				
					// MSDN: "Quotation marks around strings are stored as part of the string". We trim that.
					if(valueString.Length >= 2 && valueString.StartsWith("\"") && valueString.EndsWith("\""))
					{
						valueString = valueString.Substring(1, valueString.Length - 2);
					}

				}
				
				currentSectionDictionary[nameString] = valueString;
			}

			return true;
		}
		
		/// <summary>
		/// Returns the index of the first aChar that has no backslash before it and no unescaped
		/// quote earlier in the line, or -1. For "a=b;c" and ';' it returns 3. For k="x;y" it
		/// returns -1, because the quote comes first.
		/// </summary>
		private int FirstUnescaped(string aString, char aChar)
		{
			int position = -1;
			
            char[] charArray = aString.ToCharArray();

            // The INIParserDoc does not mention character sequences other than \" and \;
            
			position = aString.IndexOf(aChar);
	
			for(; position > 0; position = aString.IndexOf(aChar, position+1))
			{	

				if(aChar != '\"')
				{
					int quote = FirstUnescaped(aString, '\"');
					if(quote != -1 && position > quote)
					{
						position = -1;
						break;
					}
				}
				
				// The double-quote search skips this check, so the two quote searches don't call each other.
				if(aChar != '\'' && aChar != '\"')
				{
					int quote = FirstUnescaped(aString, '\'');
					if(quote != -1 && position > quote)
					{
						position = -1;
						break;
					}
				}
				if(charArray[position-1] != '\\')
				{
					break;
				}
				// An escaped match that is the last character ends the search with -1.
				if(position+1 == aString.Length)
				{
					position = -1;
					break;
				}
			}
			
			return position;
		}
   
		public bool HasSection(string section)
		{
			return sectionDictionary.ContainsKey(section);
		}
	
		public string ValueForKeyInSection(string key, string section)
		{
			if(!sectionDictionary.ContainsKey(section))
			{
				return null;
			}
			
			var sectionDict = (Dictionary<string,string>)sectionDictionary[section];
			
			if(!sectionDict.ContainsKey(key))
			{
				return null;
			}
			
			return sectionDict[key];
		}
		
		/// <summary>
		/// Returns the first section name the regex matches, in the dictionary's enumeration order,
		/// or null.
		/// </summary>
		public string GetKeyForSectionMatchingPattern(Regex regex)
		{
			foreach(string key in sectionDictionary.Keys)
			{
				if(regex.IsMatch(key))
				{
					return key;
				}
			}

			return null;
		}
	}
}

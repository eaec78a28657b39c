/*
 * Builds archive file lists for calendars from two sources. Outlook calendar objects passed in are
 * each serialized to a UTF-8 plist and held in memory. Windows Calendar .ics files under the
 * user's application-support directory are each wrapped as a file-system file. Both classes record
 * a RootURL attribute built from the short name and a calendars/outlook or calendars/windows
 * segment path, and report their source through CalendarSource.
 */
using System.Collections.Generic;
using System.Text;

using DrasaZa;
using SMOutlookSupport;

using SystemMigration.Core.Archives;

namespace SystemMigration.Core
{
	class OutlookCalendarsBridge : Calendars
	{
		public bool InitWithOutlookCalendars(string shortname, LinkedList<OutlookCalendar> nativeCals)
		{
			// Replaces any earlier list, so calling this again drops the files from a previous
			// call.
			_files = new LinkedList<File> ();
			int index = 0;
			string[] segmentArray = new string[] {"calendars", "outlook"};
			string rootURL = File.EncodedArchiveURLString (shortname, segmentArray);
			
			attributes = new Dictionary<string, object> ();
			attributes ["RootURL"] = rootURL;
			
			foreach (OutlookCalendar iCal in nativeCals) {
				string plistString = iCal.ToPlist ();
				UTF8Encoding encoding = new UTF8Encoding ();
				// Names follow input order: the first calendar becomes OutlookCalendar-0.mcal, the
				// second OutlookCalendar-1.mcal.
				string filename = "OutlookCalendar-" + index + ".mcal";
				string archiveLocation = File.EncodedArchiveURLString (shortname, segmentArray, filename);
				PlistFile plistFile = new PlistFile (encoding.GetBytes (plistString), archiveLocation);
				_files.AddLast (plistFile);
				
				index++;
			}
			
			return true;
		}
		
		public override string CalendarSource ()
		{
			return "Outlook";
		}
	}
	
	public class WindowsCalendars : Calendars
	{
		public WindowsCalendars() : base()
		{
			_files = new LinkedList<File> ();
		}
		
		public bool InitWithShortnameAndSID(string shortName, string sid)
		{
			//Env setup
			string[] segmentArray = new string[] {"calendars", "windows"};
			string rootURL = File.EncodedArchiveURLString (shortName, segmentArray);
			attributes = new Dictionary<string, object> ();
			attributes ["RootURL"] = rootURL;
			
			string baseDir = UserProfile._HomeDirectoryForUser(shortName, sid) + SystemProfile.AppSupportDirectoryForPlatform ();
			baseDir += @"\Microsoft\Windows Calendar\Calendars";
			
			//Abort if we don't have modern/Vista Windows Calendars
			//
			if (!System.IO.Directory.Exists (baseDir))
				return true;
			
			// Reached only when the calendars directory exists; a missing directory has already
			// returned true with an empty list.
			string[] icals = System.IO.Directory.GetFiles (baseDir, "*.ics");
			foreach (string icalPath in icals) { 
				string filename = Strings.LastComponentWithDelimiter (icalPath, @"\");
				string archiveLocation = File.EncodedArchiveURLString (shortName, segmentArray, filename);
				FileSystemFile thisCal = null;
				try {
					// A FileNotFoundException from the constructor leaves this calendar out
					// instead of failing the whole load.
					thisCal = new FileSystemFile (icalPath, archiveLocation);
				} catch (System.IO.FileNotFoundException) { //Hackish fix to deal with the 0 sized file bug
					thisCal = null;
				}
				
				if ( thisCal != null )
					_files.AddLast (thisCal);
			}
			
			return true;
		}

		public override string CalendarSource ()
		{
			return "Windows Calendar";
		}
	}
}

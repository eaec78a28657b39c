/*
 * Turns Calendar objects into property-list files for the archive and exposes them through
 * IBackingObject. Add serializes each calendar at once, so Files and Count reflect every Add so
 * far, while PopulateFiles adds nothing.
 */
using System;
using System.Collections.Generic;
using DrasaZa;
using SystemMigration.Core.Archives;
using SystemMigration.Core.Resources;
using SystemMigration.Data.Models;
using SystemMigration.Data.Serialization;

namespace SystemMigration.Core
{
    public class Calendars : IBackingObject
    {
        private readonly string _shortname;
        private readonly string _source;
        private readonly string[] _domainComponents;
        protected LinkedList<File> _files;
        protected Dictionary<string,object> attributes;

        public int Count { get { return _files.Count; } }

        public Calendars(string shortname, string source)
        {
            _shortname = shortname;
            _source = source;
            // The single "calendars" domain puts the root URL and every file key under the same
            // branch for this shortname.
            _domainComponents = new string[] { "calendars" };
            attributes = new Dictionary<string, object>();
            attributes["RootURL"] = File.EncodedArchiveURLString(shortname, _domainComponents, null);
            _files = new LinkedList<File>();
        }

        /// <summary>
        /// Converts the calendar to a dictionary and then to property-list bytes, and queues it
        /// under a fresh GUID name ending in .mcal. Adding the same calendar twice therefore yields
        /// two separate files.
        /// </summary>
        public void Add(Calendar calendar)
        {
            var dict = DictionaryConverter.FromObject(calendar);
            var data = PListSerialization.SerializeToBytes(dict, false);
            var key = File.EncodedArchiveURLString(_shortname, _domainComponents, $"{Guid.NewGuid()}.mcal");
            _files.AddLast(new PlistFile(data, key));
        }

        public void PopulateFiles(ref bool cancel)
        {                
        }

        #region IBackingObject Interface

        public virtual string CalendarSource()
        {
            return _source;
        }

        public Dictionary<string, object> Attributes()
        {
            return attributes;
        }
        public LinkedList<File> Files()
        {
            return _files;
        }

        public virtual void CleanUp() { }

        #endregion
    }
}

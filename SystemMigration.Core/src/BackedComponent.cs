using System;
using System.Collections.Generic;
using System.Threading;
using SM = DrasaZa;
using Analytics;
using SystemMigration.Analytics;

namespace SystemMigration.Core
{
    /// <summary>
    /// A component wrapping an IBackingObject, e.g. a file in ~/Library/Address Book.
    /// </summary>
    ///
    internal class BackedComponent : Component
    {
        private readonly IBackingObject _backing;
        private readonly string _name;
        private readonly string _type;
        private bool _populated;
        /// <summary>
        /// An auto-reset event used as a mutex: it starts signaled so the first caller gets in, and
        /// Set lets the next caller in.
        /// </summary>
        private readonly EventWaitHandle _populatedLock = null;
  
        public BackedComponent(string type, string name, IBackingObject backing, bool prepopulate) : base(null) 
        {
            _backing = backing;
            _name = name;
            _type = type;
            _populated = false;

            _populatedLock = new EventWaitHandle(true, EventResetMode.AutoReset);

            bool cancel = false;
           
            // Generally the caller will be forced to toss the results in without the benefit
            // of a seperate thread managing them, so if the caller knows that the
            // component was spawned outside of the component collector thread,
            // we should take the time to populate the files here so that we're
            // not adding files to a component which is already vended to the
            // caller. This is sometimes acceptable, but only when the component
            // is aware of this and prepared to accomodate it, which the Backed
            // component and subclasses are not.
            if (prepopulate) 
            { 
                // Prepopulate fills the list in the constructor, so a component handed out early
                // is never changed while the caller is using it.
                Populate(ref cancel);
                // Rebuilds the ordered list again after Populate has already built it; since
                // _AddFilesFromBackingObject starts each time with a new _orderedFiles, the
                // earlier list is replaced rather than added to.
                _AddFilesFromBackingObject(ref cancel);
            }
        }

        private void _AddFilesFromBackingObject(ref bool cancel)
        {
            _orderedFiles = new LinkedList<Archives.File>();

            foreach (Archives.File file in _backing.Files()) 
            {
                if (cancel) 
                {
                    break; 
                }

                try
                {
                    AddSMFile(file);
                }
                catch (Exception e)
                {
                    // A failure on one file is logged and skipped, so the remaining files are
                    // still added.
                    Client.SendEvents(Event.ForException(e));
                    SM.Logging.Log("Backed component '{0}': unable to add file {1}: {2}", _name, file, e);
                }
            }
        }

        public override string Name()
        {
            if (null != _name)
            {
                return _name;
            }
            return base.Name();
        }

        public override string Type()
        {
            return _type;
        }

        public override ulong Populate(ref bool cancel)
        {
            // Concurrent callers block here until the first population finishes; later calls
            // return the size that is already cached. The lock is released even when the
            // backing object throws.
            _populatedLock.WaitOne();

            try
            {
                if (!_populated)
                {
                    _backing.PopulateFiles(ref cancel);
                    _AddFilesFromBackingObject(ref cancel);

                    // Set even when cancel cut the work short, so a cancelled population is not tried
                    // again.
                    _populated = true;
                }
            }
            finally
            {
                _populatedLock.Set();
            }

            return _filesSize;
        }

        public override Dictionary<string, object> DictionaryRepresentation()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                { "id", _componentID },
                { "type", Type() },
                { "name", Name() },
                { "attributes", _backing.Attributes() }
            };

            // Size and count are reported only after population, because before that _orderedFiles
            // may not exist.
            if (_populated) 
            {
                dict["size"] = _filesSize;
                dict["files"] = _orderedFiles.Count;
            }

            return dict;
        }

        public override string ToString()
        {
            return " " + Name() + " (backed) component";
        }

        public override void CleanUpComponent()
        {
            _backing.CleanUp();
        }

    }
}

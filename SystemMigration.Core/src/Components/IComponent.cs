using SystemMigration.Analytics;
using System;
using System.Collections.Generic;
using SystemMigration.Core.Archives;
using File = SystemMigration.Core.Archives.File;
using SystemMigration.Services;
using System.Threading;

namespace SystemMigration.Core.Components
{
    /// <summary>
    /// One unit of migration data, such as a folder or a set of settings, which may hold
    /// subcomponents.
    /// </summary>
    public interface IComponent
    {
        int Id { get; }

        /**
         * @return A string description for the type (e.g. Documents folder, My Music) of this component
         */
        string Type { get; }
        /**
         * @return A string description for this component (e.g. file name)
         */
        string Name { get; }
        /**
         * @return A longer description (relative to name) for this component
         */
        string LocalizedDescription { get; }

        /**
         * The source path of this component
         */
        string Source { get; }

        string Owner { get; set; }

        bool IsContainer { get; }

        bool DidStartTransfer { get; }

        bool DidCompleteTransfer { get; }

        IEnumerable<IComponent> Subcomponents { get; }

        IEnumerable<Exception> Exceptions { get; }

        /// <summary>
        /// Lets a component be left out when the peer uses an older schema.
        /// </summary>
        bool IsSupportedInSchemaVersion(int schemaVersion);

        /// <summary>
        /// Gathers the component's contents; returns false on failure or when cancelled.
        /// </summary>
        bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken);

        long GetSize();

        /*
		 * If this item doesn't look like a good thing to migrate, return -1
		 */
        int GetCount();

        /**
         * An enumerator that will manage getting and getting the files
         * that need to be migrated
         * 
         * @return iterate-able set of File objects that need to be migrated
         */
        IEnumerable<File> GetFiles();

        IDictionary<string, object> GetDictionaryRepresentation();

        void AddException(Exception exception);

        /// <summary>
        /// The transfer callbacks update DidStartTransfer and DidCompleteTransfer.
        /// </summary>
        void TransferStarted();

        void TransferStopped();

        void TransferInterrupted();

        void TransferCompleted();

        ComponentMetrics GetMetrics();
    }
}

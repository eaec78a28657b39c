/*
 * Provides the shared base for exportable components: a numeric Id, an attributes dictionary, kept
 * child components and recorded exceptions. Callers go through IComponent.Populate, which times
 * the subclass's Populate and logs the size and count of components without children. The transfer
 * methods drive a second stopwatch, and TransferCompleted stops it and logs the time and rate.
 * GetMetrics and GetDictionaryRepresentation summarize the component for reporting.
 */
using DrasaZa;
using SystemMigration.Analytics;
using SystemMigration.Core.Archives;
using File = SystemMigration.Core.Archives.File;
using SystemMigration.Data.Models;
using SystemMigration.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace SystemMigration.Core.Components
{
    public abstract class Component : IComponent
    {
        /// <summary>
        /// Shared by all subclasses: each constructed component takes the next value, starting at
        /// 0.
        /// </summary>
        private static int _currentId = 0;

        /// <summary>
        /// Both stopwatches accumulate: Start after Stop resumes rather than resets, so repeated
        /// populates or paused transfers add up.
        /// </summary>
        private readonly Stopwatch _populateStopwatch = new Stopwatch();
        private readonly Stopwatch _transferStopwatch = new Stopwatch();

        private readonly List<IComponent> _subcomponents;
        private readonly List<Exception> _exceptions;

        private bool _transferCompleted = false;
        private int _transferInterruptionCount = 0;

        #region Properties

        public abstract string Type { get; }
        public abstract string Name { get; }
        public abstract string LocalizedDescription { get; }
        public int Id { get; }
        public string Source { get; protected set; }
        public string Owner { get; set; }
        /// <summary>
        /// Becomes true once at least one subcomponent is added, which happens only through
        /// AddSubcomponent.
        /// </summary>
        public bool IsContainer => Subcomponents.Any();
        public bool DidStartTransfer { get; private set; } = false;
        public bool DidCompleteTransfer => _transferCompleted;

        #endregion

        #region Variables

        /// <summary>
        /// Subclasses fill this, such as the bookmarks RootUrl. GetDictionaryRepresentation sends
        /// it under 'attributes' when it is not empty.
        /// </summary>
        protected IDictionary<string, object> Attributes { get; }

        public IEnumerable<IComponent> Subcomponents => _subcomponents;

        public IEnumerable<Exception> Exceptions => _exceptions;

        #endregion

        #region Constructors

        protected Component()
        {
            Id = _currentId++;
            Attributes = new Dictionary<string, object>();
            _subcomponents = new List<IComponent>();
            _exceptions = new List<Exception>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// This is an explicit interface implementation, so callers holding an IComponent get
        /// timing and logging, while subclasses override only the protected Populate.
        /// </summary>
        bool IComponent.Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
        {
            _populateStopwatch.Start();
            bool ret = Populate(progressService, cancellationToken);
            _populateStopwatch.Stop();
            // Components with children log nothing here; children populated through this method
            // log their own line. If Populate throws, the stopwatch keeps running and nothing is
            // logged.
            if (!IsContainer)
            {
                StringBuilder logStringBuilder = new StringBuilder()
                    .Append($"Populated {this} in {_populateStopwatch.Elapsed.TotalSeconds:N2} seconds\n")
                    .Append($"\tSize: {Others.FormatSize((ulong)GetSize())}\n")
                    .Append($"\tCount: {GetCount():N0}");
                Logging.Log(logStringBuilder.ToString());
            }

            return ret;
        }

        protected abstract bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken);
        public abstract long GetSize();
        public abstract int GetCount();
        public abstract IEnumerable<File> GetFiles();

        /// <summary>
        /// Gets whether this component is understood by the specified schema version.
        /// </summary>
        /// <param name="schemaVersion">The schema version.</param>
        /// <returns>true if the component is supported; otherwise, false.</returns>
        public virtual bool IsSupportedInSchemaVersion(int schemaVersion)
        {
            return true;
        }

        protected void AddSubcomponent(IComponent component)
        {
            _subcomponents.Add(component);
        }

        public void AddException(Exception exception)
        {
            _exceptions.Add(exception);
        }

        /// <summary>
        /// Gets the dictionary representation of this component, intended to be sent in an API call.
        /// </summary>
        /// <returns>The dictionary representation of this component.</returns>
        public IDictionary<string, object> GetDictionaryRepresentation()
        {
            var dictionary = new Dictionary<string, object>
            {
                ["id"] = Id,
                ["type"] = Type,
                ["size"] = GetSize()
            };

            if (!string.IsNullOrEmpty(Name))
            {
                dictionary["name"] = Name;
            }

            if (Attributes.Any())
            {
                // Places the live Attributes dictionary in the result, not a copy.
                dictionary["attributes"] = Attributes;
            }

            if (IsContainer)
            {
                dictionary["isContainer"] = true;
                // Renders each kept child recursively, so the result nests to any depth.
                dictionary["subcomponents"] = Subcomponents.Select(component => component.GetDictionaryRepresentation())
                    .ToArray();
            }

            return dictionary;
        }

        public void TransferStarted()
        {
            DidStartTransfer = true;
            _transferStopwatch.Start();
        }

        public void TransferStopped()
        {
            _transferStopwatch.Stop();
        }

        /// <summary>
        /// Only raises a count; GetTransferTime deducts a fixed time for each interruption.
        /// </summary>
        public void TransferInterrupted()
        {
            _transferInterruptionCount++;
        }

        public void TransferCompleted()
        {
            _transferStopwatch.Stop();
            _transferCompleted = true;
            TimeSpan? transferTime = GetTransferTime();
            ulong size = (ulong) GetSize();
            var sizeString = Others.FormatSize(size);
            // For example, 100 MB over 50 counted seconds logs 2 MB/s. The interruption deduction
            // affects both the logged time and the rate.
            var averageString = Others.FormatSize((ulong)(size / transferTime.Value.TotalSeconds));
            Logging.Log($"Transferred {this} - {sizeString} in {transferTime.Value.TotalSeconds:F2} seconds ({averageString}/s)");
        }

        /// <summary>
        /// For example, 90 s on the stopwatch with two interruptions gives 50 s.
        /// </summary>
        private TimeSpan GetTransferTime()
        {
            // Note that we count each transfer interruption as 20 seconds (totally arbitrary).
            int interruptionTimeSeconds = _transferInterruptionCount * 20;

            return _transferStopwatch.Elapsed.Subtract(TimeSpan.FromSeconds(interruptionTimeSeconds));
        }

        public ComponentMetrics GetMetrics()
        {
            // ExportTime is the accumulated populate time. TransferTime stays null until
            // TransferCompleted has run.
            return new ComponentMetrics()
            {
                Type = Type,
                Source = Source,
                Size = GetSize(),
                Count = GetCount(),
                ExportTime = _populateStopwatch.Elapsed,
                TransferTime = _transferCompleted ? GetTransferTime() : null,
                ExceptionCount = _exceptions.Count
            };
        }

        public override string ToString()
        {
            // Gives just the Type when Type and Name are equal, and 'Type (Name)' otherwise.
            if (Type == Name)
            {
                return Type;
            }

            return $"{Type} ({Name})";
        }

        #endregion
    }
}

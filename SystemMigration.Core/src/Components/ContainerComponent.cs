/*
 * Groups other components under one type and name. Populate runs each child through
 * IComponent.Populate and keeps only the children that return true. It records any child's
 * exception and moves on, so one failing child does not stop the rest. The container's own size,
 * count and files are empty; the children's figures travel in the subcomponents of its dictionary
 * representation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SystemMigration.Core.Archives;
using SystemMigration.Services;
using File = SystemMigration.Core.Archives.File;

namespace SystemMigration.Core.Components
{
    public class ContainerComponent : Component
    {
        #region Properties

        public override string Type { get; }
        public override string Name { get; }
        public override string LocalizedDescription { get; }

        #endregion

        #region Variables

        private readonly IEnumerable<IComponent> _components;

        #endregion

        #region Constructors

        public ContainerComponent(string type, string name, string localizedDescription,
            IEnumerable<IComponent> components)
        {
            Type = type;
            // Falls back to the name 'Container' when none is given.
            Name = name ?? "Container";
            LocalizedDescription = localizedDescription;
            _components = components;
        }

        #endregion

        #region Methods

        public override bool IsSupportedInSchemaVersion(int schemaVersion)
        {
            // Checks only the children kept by Populate. With none, All returns true.
            return Subcomponents.All(component => component.IsSupportedInSchemaVersion(schemaVersion));
        }

        protected override bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
        {
            // Enumerates the sequence here, so a lazy sequence is evaluated at populate time.
            foreach (IComponent component in _components)
            {
                try
                {
                    if (component.Populate(progressService, cancellationToken))
                    {
                        AddSubcomponent(component);
                    }
                }
                catch (Exception ex)
                {
                    AddException(ex);
                }
            }

            return Subcomponents.Any();
        }

        public override long GetSize()
        {
            return 0;
        }

        public override int GetCount()
        {
            return 0;
        }

        public override IEnumerable<File> GetFiles()
        {
            return Enumerable.Empty<File>();
        }

        #endregion
    }
}

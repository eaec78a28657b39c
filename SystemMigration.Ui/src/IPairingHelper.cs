/*
 * Declares a startable, stoppable helper that reports hint changes through an event.
 */
using System;

namespace SystemMigration.Ui
{
    public interface IPairingHelper
    {
        event EventHandler<HintChangedEventArgs> HintChanged;
        void Start();
        void Stop();
    }
}

/*
 * Event data whose only payload is a sequence of strings, set once through an init accessor.
 */
using System;
using System.Collections.Generic;

namespace SystemMigration.Ui
{
    public class WlanConfigChangedEventArgs : EventArgs
    {
        public IEnumerable<string> Networks { get; init; }
    }
}

/*
 * Event data carrying the hint text to display.
 */
using System;

namespace SystemMigration.Ui
{
    public class HintChangedEventArgs : EventArgs
    {
        public string Hint { get; init; }
    }
}

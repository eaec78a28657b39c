/*
 * Event data naming the panel view model involved in a navigation.
 */
using System;

namespace SystemMigration.Ui
{
    public class PanelNavigationEventArgs : EventArgs
    {
        public PanelViewModel ViewModel { get; init; }
    }
}

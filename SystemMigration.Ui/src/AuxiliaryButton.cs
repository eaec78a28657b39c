/*
 * Holds bindable text and a NavigationCommand for one extra panel button; setting Text raises a
 * change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SystemMigration.Ui
{
    public class AuxiliaryButton : ObservableObject
    {
        private string _text;
        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public NavigationCommand Command { get; set; }
    }
}

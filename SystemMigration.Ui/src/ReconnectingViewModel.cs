/*
 * Backs a dialog shown while the connection to the auto-loader server is lost. The dialog closes
 * itself, via the main thread, when the server reports the connection restored or when a fatal
 * error message is published. The cancel command instead asks the user to confirm, then publishes
 * a cancellation, stops the server, navigates to the done panel in the cancelled state and closes.
 * Subscriptions are made in the constructor and removed in Close, so the object listens from its
 * construction until it is closed.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader;
using SystemMigration.Services;
using SystemMigration.Services.Messaging;
using SystemMigration.Services.Messaging.Messages;
using Strings = SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    public class ReconnectingViewModel : ObservableObject
    {
        private string _accessPointHint;
        private readonly INavigationService _navigationService;
        private readonly IAutoLoaderServer _autoLoaderServer;
        private readonly IAlertService _alertService;
        private readonly IThreading _threading;
        private readonly IMessageHub _messageHub;

        public ReconnectingViewModel(INavigationService navigationService, IAutoLoaderServer autoLoaderServer, IAlertService alertService, IThreading threading, IMessageHub messageHub, IAccessPoint accessPoint)
        {
            _navigationService = navigationService;
            _autoLoaderServer = autoLoaderServer;
            _alertService = alertService;
            _threading = threading;
            _messageHub = messageHub;
            CancelCommand = new RelayCommand(Cancel);

            autoLoaderServer.ConnectionRestoredEvent += OnServerConnectionRestored;
            messageHub.Subscribe<FatalErrorMessage>(OnFatalError);

            // Without an SSID the hint stays null and no access point name is shown.
            if (accessPoint.Ssid != null)
            {
                AccessPointHint = string.Format(Strings.RECONNECTING_ACCESS_POINT_HINT, accessPoint.Ssid);
            }
        }

        public string AccessPointHint
        {
            get => _accessPointHint;
            set => SetProperty(ref _accessPointHint, value);
        }

        public ICommand CancelCommand { get; }

        /// <summary>
        /// A restored connection and a fatal error both post the close to the main thread instead
        /// of closing inline.
        /// </summary>
        void OnServerConnectionRestored(object sender)
        {
            InvokeClose();
        }

        private void OnFatalError(object sender, FatalErrorMessage message)
        {
            InvokeClose();
        }

        void Cancel()
        {
            // If the user declines, nothing is published or stopped and the dialog stays open.
            if (!_alertService.ShowQuestion(Strings.QUIT_CONFIRMATION_MESSAGE, Strings.QUIT_CONFIRMATION_TITLE))
            {
                return;
            }

            // The cancellation is published before the server is stopped and before navigation
            // starts.
            _messageHub.Publish(this, new MigrationCancelledMessage());

            _autoLoaderServer.Stop();

            // The done panel receives a parameter whose FinalState is Cancelled, which
            // distinguishes this exit from other outcomes.
            _navigationService.GoForward<DoneViewModel, DoneParameter>(new DoneParameter
            {
                FinalState = MigrationState.Cancelled
            });

            // Unlike the event-driven paths, Cancel closes directly on the thread that ran the
            // command.
            Close();
        }

        private void InvokeClose()
        {
            // The close is queued and not awaited, so the event handler returns at once.
            _threading.InvokeOnMainThreadAsync(() => Close());
        }

        void Close()
        {
            _navigationService.CloseWindow(this);
            // Unsubscribing here keeps a later fatal error or restored connection from closing a
            // dialog that is already closed.
            _messageHub.Unsubscribe<FatalErrorMessage>(OnFatalError);
            _autoLoaderServer.ConnectionRestoredEvent -= OnServerConnectionRestored;
        }
    }
}

/*
 * Collects a six-digit passcode one entry at a time and sends it to the auto-loader server. Each
 * change to the digit collection re-checks whether every slot is filled, and forward navigation is
 * enabled only then. Going forward joins the digits, notifies the server and moves to
 * ConnectingViewModel. A rejection event, heard only between Activate and Deactivate, clears every
 * slot and shows an alert.
 */
using System.Linq;
using SystemMigration.Core.AutoLoader;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using SystemMigration.Services;
using Strings = SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    /// <summary>
    /// View model for PairingView
    /// </summary>
    public class ModernPairingViewModel : PanelViewModel
    {

        readonly IAutoLoaderServer _autoLoaderServer;
        readonly IAlertService _alertService;

        #region Properties

        public override bool AddToBackStack => false;

        /// <summary>
        /// Starts with six null slots. The code here only replaces entries and never adds or
        /// removes them, so the count stays six.
        /// </summary>
        public ObservableCollection<string> PasscodeDigits { get; } = new ObservableCollection<string>(new string[6]);

        #endregion
        #region Constructor

        public ModernPairingViewModel(INavigationService navigationService, IAutoLoaderServer autoLoaderServer, IAlertService alertService) : base(navigationService)
        {
            _autoLoaderServer = autoLoaderServer;
            _alertService = alertService;
            CanGoForward = false;

            PasscodeDigits.CollectionChanged += OnPasscodeDigitsChanged;
        }
        public override void Activate(NavigationDirection direction)
        {
            _autoLoaderServer.ModernPasscodeRejectedEvent += OnPasscodeRejected;
        }
        public override void Deactivate(NavigationDirection direction)
        {
            _autoLoaderServer.ModernPasscodeRejectedEvent -= OnPasscodeRejected;

        }
        #endregion

        #region Methods

        void OnPasscodeRejected(object sender)
        {
            //Clear passcode
            for (int i = 0; i < PasscodeDigits.Count; i++)
            {
                // Each assignment is a replace that raises CollectionChanged, so forward
                // navigation is disabled again as soon as the first slot is cleared.
                PasscodeDigits[i] = string.Empty;
            }

            //Dispaly alert message
            _alertService.ShowInformation(Strings.INVALID_PASSCODE_MESSAGE, Strings.APPLICATION_NAME);
        }

        void OnPasscodeDigitsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //Enable go forward command when all 6 entries have been made
            bool passcodeComplete = PasscodeDigits.All(m => !string.IsNullOrEmpty(m));
            // For example, "1","2","3","4","5" with an empty sixth slot gives false; null and
            // empty both count as missing.
            CanGoForward = passcodeComplete;
        }
        protected override void GoForward()
        {
            //Get entered passcode
            string passcode = string.Join("", PasscodeDigits);

            //Notify server
            _autoLoaderServer.OnModernPasscodeEntered(passcode);

            //navigate to connecting view
            NavigationService.GoForward<ConnectingViewModel>();
        }
        #endregion
    }
}

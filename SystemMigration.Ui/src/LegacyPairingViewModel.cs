/*
 * Shows a passcode candidate obtained from the auto-loader server and reports whether the user
 * accepts or rejects it. Moving forward records acceptance, so a later forward activation skips
 * straight to ConnectingViewModel instead of fetching a new candidate. Moving back reports
 * rejection before the base navigation runs.
 */
using SystemMigration.Core.AutoLoader;
using Strings = SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    /// <summary>
    /// View model for PairingView
    /// </summary>
    public class LegacyPairingViewModel : PanelViewModel
    {
       
        string _passcode;
        readonly IAutoLoaderServer _autoLoaderServer;

        #region Properties

        public override bool AddToBackStack => false;

        public string Passcode
        {
            get { return _passcode; }
            set { SetProperty(ref _passcode, value); }
        }
        /// <summary>
        /// Set only by GoForward and never reset in this class, so acceptance lasts for this
        /// instance's lifetime.
        /// </summary>
        bool PasscodeAccepted { get; set; }

        #endregion  
        #region Constructor

        public LegacyPairingViewModel(INavigationService navigationService, IAutoLoaderServer autoLoaderServer) : base(navigationService)
        {
            _autoLoaderServer = autoLoaderServer;
        }

        public override void Activate(NavigationDirection direction)
        {
            if (direction == NavigationDirection.Forward)
            {
                if (PasscodeAccepted)
                {
                    NavigationService.GoForward<ConnectingViewModel>();
                }
                else
                {
                    Passcode = _autoLoaderServer.GetLegacyPasscodeCandidate();
                }
            }
        }
        #endregion

        #region Methods

        protected override void GoForward()
        {
            // Navigation runs before the server is told of acceptance. If navigation activates
            // ConnectingViewModel synchronously, its event subscriptions exist before the server
            // reacts.
            NavigationService.GoForward<ConnectingViewModel>();
            _autoLoaderServer.OnLegacyPasscodeAccepted(true);
            PasscodeAccepted = true;
        }

        protected override void GoBack()
        {
            _autoLoaderServer.OnLegacyPasscodeAccepted(false);
            base.GoBack();
        }
    }
        #endregion
}

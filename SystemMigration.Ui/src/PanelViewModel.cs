/*
 * Base class for the wizard's panels. It holds the back and forward button titles, their enabled
 * flags and commands, a list of extra buttons, and the navigation service that subclasses pass in.
 * Each command runs GoBack or GoForward and checks CanGoBack or CanGoForward when asked whether it
 * can run. Setting either flag notifies the matching command rather than raising a property
 * change. Subclasses must implement GoForward and can override the Activate and Deactivate hooks,
 * whether the panel joins the back stack, and the button styling.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SystemMigration.SharedResources;

namespace SystemMigration.Ui
{
    public abstract class PanelViewModel : ObservableObject
    {
        private string _goBackTitle;
        private string _goForwardTitle;
        private bool _canGoBack;
        private bool _canGoForward;
        private bool _isGoBackVisible = true;

        protected PanelViewModel(INavigationService navigationService)
        {
            NavigationService = navigationService;
            GoBackTitle = Strings.GO_BACK_TITLE;
            GoForwardTitle = Strings.CONTINUE_TITLE;
            // The command lambdas read the flags each time they are queried. Both commands must
            // exist before the flags are set below, because the CanGoBack and CanGoForward setters
            // call NotifyCanExecuteChanged on them and would hit a null command otherwise.
            GoBackCommand = new NavigationCommand(GoBack, () => CanGoBack);
            GoForwardCommand = new NavigationCommand(GoForward, () => CanGoForward);

            CanGoBack = true;
            CanGoForward = true;
            AuxiliaryButtons = new List<AuxiliaryButton>();
        }

        protected abstract void GoForward();

        /// <summary>
        /// When there is no back history, the back button exits the application instead of doing
        /// nothing.
        /// </summary>
        protected virtual void GoBack()
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
            else
            {
                NavigationService.ExitApplication();
            }
        }

        /// <summary>
        /// Replace removes every occurrence of the text, so a type named QuitAppsViewModel yields
        /// "QuitApps".
        /// </summary>
        public virtual string Name => GetType().Name.Replace("ViewModel", "");

        public virtual bool AddToBackStack => true;

        public string GoBackTitle
        {
            get => _goBackTitle;
            set => SetProperty(ref _goBackTitle, value);
        }

        public string GoForwardTitle
        {
            get => _goForwardTitle;
            set => SetProperty(ref _goForwardTitle, value);
        }

        /// <summary>
        /// The setter raises no PropertyChanged. Bound buttons learn of the change only through the
        /// command's can-execute notification.
        /// </summary>
        protected bool CanGoBack
        {
            get => _canGoBack;
            set
            {
                _canGoBack = value;
                GoBackCommand.NotifyCanExecuteChanged();
            }
        }

        public bool IsGoBackVisible
        {
            get => _isGoBackVisible;
            protected set => SetProperty(ref _isGoBackVisible, value);
        }

        protected bool CanGoForward
        {
            get => _canGoForward;
            set
            {
                _canGoForward = value;
                GoForwardCommand.NotifyCanExecuteChanged();
            }
        }

        public NavigationCommand GoBackCommand { get; }

        public NavigationCommand GoForwardCommand { get; }

        public List<AuxiliaryButton> AuxiliaryButtons { get; }

        public virtual bool ApplyPrimaryButtonStyle => true;

        protected INavigationService NavigationService { get; }

        /// <summary>
        /// Both hooks are empty by default. Subclasses override them to subscribe when the panel is
        /// entered and to unsubscribe when it is left.
        /// </summary>
        public virtual void Activate(NavigationDirection direction)
        {
        }

        public virtual void Deactivate(NavigationDirection direction)
        {
        }
    }
}

/*
 * Welcome panel whose back action is labelled with the quit string and whose forward action opens
 * the analytics opt-in panel.
 */
using Strings=SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    public class WelcomeViewModel : PanelViewModel
    {
        public WelcomeViewModel(INavigationService navigationService) :
            base(navigationService)
        {
            GoBackTitle = Strings.QUIT;
        }

        protected override void GoForward() => NavigationService.GoForward<AnalyticsOptInViewModel>();
    }
}

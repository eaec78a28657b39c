/*
 * A panel with both back and forward disabled, kept out of the back stack, whose forward action
 * does nothing.
 */
namespace SystemMigration.Ui
{
    public class CustomizingViewModel : PanelViewModel
    {
        public override bool AddToBackStack => false;

        public CustomizingViewModel(INavigationService navigationService) : base(navigationService)
        {
            CanGoBack = false;
            CanGoForward = false;
        }

        protected override void GoForward()
        {
        }
    }
}

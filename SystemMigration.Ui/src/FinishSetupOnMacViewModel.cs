/*
 * The final panel, which chooses an image for the target hardware model and whose only button
 * quits the application. The model name arrives through the explicitly implemented parameter
 * setter. It is converted to ImageType each time the panel is entered forward, so the parameter
 * must be set before Activate. The back button is disabled and hidden.
 */
namespace SystemMigration.Ui
{
    public class FinishSetupOnMacViewModel : PanelViewModel, IParameterReceiver<string>
    {
        public string TargetHardwareModel { get; private set; }
        string IParameterReceiver<string>.Parameter
        {
            set => TargetHardwareModel = value;
        }

        public override bool AddToBackStack => false;

        private FinishSetupImageType _imageType;
        public FinishSetupImageType ImageType
        {
            get => _imageType;
            set => SetProperty(ref _imageType, value);
        }

        public FinishSetupOnMacViewModel(INavigationService navigationService) : base(navigationService)
        {
            CanGoBack = false;
            IsGoBackVisible = false;
            GoForwardTitle = SharedResources.Strings.QUIT;
        }

        public override void Activate(NavigationDirection direction)
        {
            if (direction == NavigationDirection.Forward)
            {
                ImageType = FinishSetupImageTypeParser.FromHardwareModelName(TargetHardwareModel);
            }
        }

        protected override void GoForward()
        {
            NavigationService.ExitApplication();
        }
    }
}

/*
 * Receives an error description through its parameter and shows it, together with a
 * troubleshooting sentence that has a link set between its two halves. The panel leaves the back
 * stack, and its primary button is titled QUIT. The guide opens in a WebView2 window when that
 * runtime is installed, and otherwise in the default browser, where a launch failure is only
 * logged.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;
using System.Windows.Input;
using DrasaZa;
using static SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    /// <summary>
    /// Terminal error panel. Back is hidden, and forward quits the application.
    /// </summary>
    public class ErrorViewModel : PanelViewModel, IParameterReceiver<ErrorViewParameter>
    {
        /// <summary>
        /// Filled in by navigation through IParameterReceiver. Forward activation copies its Error
        /// into the bound Error property.
        /// </summary>
        public ErrorViewParameter Parameter { get; set; }

        /// <summary>
        /// Leaving this panel off the back stack means later back navigation does not land on the
        /// error again.
        /// </summary>
        public override bool AddToBackStack => false;

        private string _error;
        public string Error
        {
            get => _error;
            set => SetProperty(ref _error, value);
        }

        private string _troubleshootingTextStart;
        public string TroubleshootingTextStart
        {
            get => _troubleshootingTextStart;
            set => SetProperty(ref _troubleshootingTextStart, value);
        }

        private string _troubleshootingTextEnd;
        public string TroubleshootingTextEnd
        {
            get => _troubleshootingTextEnd;
            set => SetProperty(ref _troubleshootingTextEnd, value);
        }

        private string _troubleshootingLinkText;
        public string TroubleshootingLinkText
        {
            get => _troubleshootingLinkText;
            set => SetProperty(ref _troubleshootingLinkText, value);
        }

        public ICommand TroubleshootingLinkCommand { get; }

        private readonly ILogger<ErrorViewModel> _logger;

        public ErrorViewModel(INavigationService navigationService, ILogger<ErrorViewModel> logger) : base(navigationService)
        {
            _logger = logger;
            CanGoBack = false;
            IsGoBackVisible = false;
            GoForwardTitle = QUIT;

            TroubleshootingLinkCommand = new RelayCommand(OpenTroubleshootingGuide);

            (TroubleshootingTextStart, TroubleshootingTextEnd) = StringUtil.SplitAtToken(ERROR_TROUBLESHOOTING_TEXT, "{0}");
            // The link text is kept separately so that the view can place it between
            // TroubleshootingTextStart and TroubleshootingTextEnd, where the {0} token split the
            // sentence.
            TroubleshootingLinkText = ERROR_TROUBLESHOOTING_LINK_TEXT;
        }

        public override void Activate(NavigationDirection direction)
        {
            // A non-forward arrival keeps whatever Error text was shown before and does not read
            // the parameter.
            if (direction == NavigationDirection.Forward)
            {
                // Parameter must be set before forward activation.
                Error = Parameter.Error;
            }
        }

        private void OpenTroubleshootingGuide()
        {
            // The guide address is fixed here rather than taken from the shared strings.
            var uri = "https://support.example/ht204087?cid=mc-ols-windows-article_ht204087-wma_ui-04252023";

#pragma warning disable CA1416 // Validate platform compatibility
            if (Others.IsWebView2RuntimeInstalled())
            {
                NavigationService.OpenWindow<WebContentViewModel, Uri>(new Uri(uri));
            }
            else
            {
                try
                {
                    // UseShellExecute hands the https address to the operating system, which opens
                    // the default browser.
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // Only logged, so the error panel stays up and quitting is still possible.
                    _logger.LogError($"Failed to launch default web browser: {ex}");
                }
            }
#pragma warning restore CA1416 // Validate platform compatibility
        }

        protected override void GoForward()
        {
            // Forward ends the application instead of moving to another panel.
            NavigationService.ExitApplication();
        }
    }
}

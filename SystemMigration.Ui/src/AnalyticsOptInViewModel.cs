/*
 * Runs the analytics consent panel and stores the user's choice through the analytics client
 * before moving on to the before-you-begin panel. The primary forward button declines, and an
 * auxiliary button opts in. The constructor splits a localized legal sentence at its "{0}" token,
 * so the view can place the privacy link between the two halves. If the panel is entered going
 * forward and a choice is already stored, it skips ahead without changing that choice. The privacy
 * link opens in an in-app web window when the WebView2 runtime is present, and otherwise in the
 * default browser.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;
using System.Windows.Input;
using DrasaZa;
using SystemMigration.Analytics;
using SystemMigration.Services;
using static SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    public class AnalyticsOptInViewModel : PanelViewModel
    {
        private string _legalTextStart;
        public string LegalTextStart
        {
            get => _legalTextStart;
            set => SetProperty(ref _legalTextStart, value);
        }

        private string _legalTextEnd;
        public string LegalTextEnd
        {
            get => _legalTextEnd;
            set => SetProperty(ref _legalTextEnd, value);
        }

        private string _legalTextPrivacyLink;
        public string LegalTextPrivacyLink
        {
            get => _legalTextPrivacyLink;
            set => SetProperty(ref _legalTextPrivacyLink, value);
        }

        public override bool AddToBackStack => false;
        public override bool ApplyPrimaryButtonStyle => false;

        public ICommand PrivacyLinkCommand { get; }

        private readonly IAnalyticsClient _analyticsClient;
        private readonly ILogger<AnalyticsOptInViewModel> _logger;

        public AnalyticsOptInViewModel(INavigationService navigationService, IAnalyticsClient analyticsClient, ILogger<AnalyticsOptInViewModel> logger)
            : base(navigationService)
        {
            _analyticsClient = analyticsClient;
            _logger = logger;

            PrivacyLinkCommand = new RelayCommand(OpenPrivacyLink);

            // The primary forward button is the decline path, because GoForward stores NotGranted,
            // so it carries the don't-send label. Opting in goes through the auxiliary button,
            // whose NavigationCommand shares the static debounce with other navigation commands.
            GoForwardTitle = DONT_SEND;
            AuxiliaryButtons.Add(new AuxiliaryButton() { Text = AUTOMATICALLY_SEND, Command = new NavigationCommand(OptInAndGoForward) });

            (LegalTextStart, LegalTextEnd) = StringUtil.SplitAtToken(ANALYTICS_OPT_IN, "{0}");
            // The view shows PRIVACY_URL as it is, while OpenPrivacyLink adds the https scheme
            // when it builds the address it opens.
            LegalTextPrivacyLink = PRIVACY_URL;
        }

        public override void Activate(NavigationDirection direction)
        {
            if (direction == NavigationDirection.Forward)
            {
                // Any status other than NotChosen means an earlier run already recorded an answer.
                // Passing through here keeps that answer unchanged.
                if (_analyticsClient.GetOptStatus() != OptStatus.NotChosen)
                {
                    // Not the overridden GoForward, which would store NotGranted over the choice.
                    GoToBeforeYouBegin();
                }
            }
        }

        private void OpenPrivacyLink()
        {
            // The same PRIVACY_URL value is shown as link text, and the scheme is added only here
            // to form an absolute URI.
            var uri = $"https://{PRIVACY_URL}";

#pragma warning disable CA1416 // Validate platform compatibility
            if (Others.IsWebView2RuntimeInstalled())
            {
                NavigationService.OpenWindow<WebContentViewModel, Uri>(new Uri(uri));
            }
            else
            {
                try
                {
                    // UseShellExecute lets the operating system open the URL with its default
                    // handler. Any failure is logged and swallowed, so the panel stays usable.
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to launch default web browser: {ex}");
                }
            }
#pragma warning restore CA1416 // Validate platform compatibility
        }

        private void OptInAndGoForward()
        {
            // The opt-in is stored before navigation, so the next panel already sees OptIn.
            _analyticsClient.SetOptStatus(OptStatus.OptIn);
            GoToBeforeYouBegin();
        }

        protected override void GoForward()
        {
            // The primary forward button records a refusal: clicking it stores NotGranted, not
            // merely leaving the status unchosen.
            _analyticsClient.SetOptStatus(OptStatus.NotGranted);
            GoToBeforeYouBegin();
        }

        private void GoToBeforeYouBegin()
        {
            NavigationService.GoForward<BeforeYouBeginViewModel>();
        }
    }
}

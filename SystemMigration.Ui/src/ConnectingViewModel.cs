/*
 * Shows connection progress while the auto-loader server benchmarks and connects, then moves the
 * user on or back. Server events are subscribed in Activate and removed in Deactivate, so the
 * handlers update this panel only while it is active. Benchmark events switch the display between
 * an indeterminate indicator and a determinate bar fed by progress updates. Connection success and
 * failure are marshalled to the main thread before navigating.
 */
using System;
using SystemMigration.Core.AutoLoader;
using SystemMigration.Services;
using Strings = SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    public class ConnectingViewModel : PanelViewModel
    {
        bool _isProgressIndeterminate;
        double _progress;
        string _statusText;
        readonly IAutoLoaderServer _autoLoaderServer;
        readonly IThreading _threading;
        readonly IAlertService _alertService;

        public override bool AddToBackStack => false;

        public bool IsProgressIndeterminate
        {
            get { return _isProgressIndeterminate; }
            set { SetProperty(ref _isProgressIndeterminate, value); }
        }

        public double Progress
        {
            get { return _progress; }
            set { SetProperty(ref _progress, value); }
        }

        public string StatusText
        {
            get { return _statusText; }
            set { SetProperty(ref _statusText, value); }
        }

        public ConnectingViewModel(INavigationService navigationService, IAutoLoaderServer autoLoaderServer, IThreading threading, IAlertService alertService)
            : base(navigationService)
        {
            _autoLoaderServer = autoLoaderServer;
            _threading = threading;
            _alertService = alertService;
            // Both navigation commands are disabled, and GoForward below does nothing, so leaving
            // this panel is driven by the server's connection events.
            CanGoBack = false;
            CanGoForward = false;

            // No measurable progress exists until benchmarking starts, so the view begins with the
            // indeterminate indicator.
            IsProgressIndeterminate = true;
        }

        public override void Activate(NavigationDirection direction)
        {
            _autoLoaderServer.BenchmarkingStarted += OnAutoLoaderBenchmarkingStarted;
            _autoLoaderServer.BenchmarkingFinished += OnAutoLoaderBenchmarkingFinished;
            _autoLoaderServer.BenchmarkingProgressChanged += OnAutoLoaderBenchmarkingProgressChanged;
            _autoLoaderServer.ConnectionEstablishedEvent += OnAutoLoaderConnectionEstablished;
            _autoLoaderServer.ConnectionFailedEvent += OnAutoLoaderConnectionFailed;
        }
        /// <summary>
        /// Removes exactly the five handlers added in Activate. Keep both lists in step, or a
        /// handler would keep running after navigation away and the server's event would keep this
        /// instance referenced.
        /// </summary>
        public override void Deactivate(NavigationDirection direction)
        {
            _autoLoaderServer.BenchmarkingStarted -= OnAutoLoaderBenchmarkingStarted;
            _autoLoaderServer.BenchmarkingFinished -= OnAutoLoaderBenchmarkingFinished;
            _autoLoaderServer.BenchmarkingProgressChanged -= OnAutoLoaderBenchmarkingProgressChanged;
            _autoLoaderServer.ConnectionEstablishedEvent -= OnAutoLoaderConnectionEstablished;
            _autoLoaderServer.ConnectionFailedEvent -= OnAutoLoaderConnectionFailed;
        }

        void OnAutoLoaderBenchmarkingStarted(object sender)
        {
            //Display progress bar
            IsProgressIndeterminate = false;
            StatusText = Strings.CONNECTING_STATUS_BENCHMARKING;
        }
        void OnAutoLoaderBenchmarkingFinished(object sender)
        {
            //Dispaly loading indicator
            IsProgressIndeterminate = true;
            // Clears the benchmarking status so only the indeterminate indicator shows once
            // benchmarking ends.
            StatusText = string.Empty;
        }

        void OnAutoLoaderBenchmarkingProgressChanged(object sender, double progress)
        {
            // The value is stored as the server reports it, with no clamping here.
            Progress = progress;
        }

        void OnAutoLoaderConnectionEstablished(object sender)
        {
            // The event may arrive off the UI thread, so navigation is queued onto the main
            // thread.
            _threading.InvokeOnMainThreadAsync(() =>
            {
                //Navigate to the profiling screen
                NavigationService.GoForward<ProfilingViewModel>();
            });
        }
        void OnAutoLoaderConnectionFailed(object sender)
        {
            _threading.InvokeOnMainThreadAsync(() =>
            {
                // Returns to the previous panel first, then shows the error, both on the main
                // thread.
                NavigationService.GoBack();
                _alertService.ShowError(Strings.CONNECTION_FAILED_MESSAGE, Strings.CONNECTION_FAILED_TITLE);
            });
        }
        protected override void GoForward()
        {
            //Not using this
        }
    }
}

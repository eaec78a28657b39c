/*
 * Shows progress while the system profiler runs and moves to the customizing panel when profiling
 * reports completion. Activate attaches a progress handler and subscribes this object as an
 * observer of the profiler's completion stream; Deactivate detaches both, so it relies on an
 * earlier Activate. Each callback posts its work to the main thread before it changes bound
 * properties or navigates. Both navigation buttons start disabled, and GoForward does nothing, so
 * forward navigation here comes from OnNext.
 */
using System;
using SystemMigration.Core;
using SystemMigration.Services;
using SystemMigration.SharedResources;
using Strings = SystemMigration.SharedResources.Strings;

namespace SystemMigration.Ui
{
    public class ProfilingViewModel : PanelViewModel, IObserver<ProfilingCompleteEvent>
    {
        private string _statusText;
        private string _statusSubText;
        private readonly ISystemProfiler _systemProfiler;
        private readonly IProfilingProgressService _progressService;
        private readonly IThreading _threading;

        private IDisposable _profilingCompleteSubscription;

        public ProfilingViewModel(INavigationService navigationService, ISystemProfiler systemProfiler, IProfilingProgressService progressService, IThreading threading)
            : base(navigationService)
        {
            _systemProfiler = systemProfiler;
            _progressService = progressService;
            _threading = threading;

            // Nothing in this class sets the flags back to true, so both buttons stay disabled for
            // as long as the panel is shown.
            CanGoBack = false;
            CanGoForward = false;
        }

        public override bool AddToBackStack => false;

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        public string StatusSubText
        {
            get => _statusSubText;
            set => SetProperty(ref _statusSubText, value);
        }

        public override void Activate(NavigationDirection direction)
        {
            _progressService.ProgressChanged += OnProfilerProgressChanged;
            // The subscription is kept so that Deactivate can dispose it. Calling Deactivate
            // without a prior Activate would dispose a null field and throw.
            _profilingCompleteSubscription = _systemProfiler.ProfilingComplete.Subscribe(this);
        }

        public override void Deactivate(NavigationDirection direction)
        {
            _progressService.ProgressChanged -= OnProfilerProgressChanged;
            _profilingCompleteSubscription.Dispose();
        }

        void OnProfilerProgressChanged(object sender, ProfilerProgressEventArgs e)
        {
            // The property updates are posted to the main thread and not awaited, so the handler
            // returns at once.
            _threading.InvokeOnMainThreadAsync(() =>
            {
                // Both lines format a resource string with a value from the event: the component
                // name currently being gathered and the total item count.
                StatusText = string.Format(Strings.GATHERING_X, e.CurrentComponentName);
                StatusSubText = string.Format(Strings.GATHERING_TOTAL, e.TotalItems);
            });
        }

        /// <summary>
        /// This is left empty because the forward button is never enabled on this panel.
        /// </summary>
        protected override void GoForward()
        {
        }

        public void OnNext(ProfilingCompleteEvent value)
        {
            _threading.InvokeOnMainThreadAsync(() =>
            {
                NavigationService.GoForward<CustomizingViewModel>();
            });
        }

        /// <summary>
        /// Errors and completion of the stream are ignored, so a failed run leaves the last status
        /// text in place and does not navigate.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}

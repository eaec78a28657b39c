/*
 * Runs the progress panel shown while a migration is in progress. It listens for server status
 * updates only while the panel is active, dispatches each one to the main thread, and turns the
 * percentage, status key and minutes remaining into bindable properties. Progress stays
 * indeterminate until the first update that carries a percentage. The panel offers no back or
 * forward navigation and is kept off the back stack.
 */
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader;
using SystemMigration.Services;
using SystemMigration.SharedResources;
using System;
using System.Linq;

namespace SystemMigration.Ui;

public class MigratingViewModel : PanelViewModel
{
    public override bool AddToBackStack => false;

    public bool IsProgressIndeterminate { get => _isProgressIndeterminate;
        set => SetProperty(ref _isProgressIndeterminate, value); }
    public double PercentComplete { get => _percentComplete;
        set => SetProperty(ref _percentComplete, value); }
    public string StatusText { get => _statusText;
        set => SetProperty(ref _statusText, value); }
    public string TimeRemainingText { get => _timeRemainingText;
        set => SetProperty(ref _timeRemainingText, value); }

    private readonly IAutoLoaderServer _autoLoaderServer;
    private readonly ISystemProfiler _systemProfiler;
    private readonly IThreading _threading;

    private bool _isProgressIndeterminate;

    private double _percentComplete;

    private string _statusText;
    private string _timeRemainingText;

    public MigratingViewModel(INavigationService navigationService,
        IAutoLoaderServer autoLoaderServer,
        ISystemProfiler systemProfiler,
        IThreading threading) :
        base(navigationService)
    {
        _autoLoaderServer = autoLoaderServer;
        _systemProfiler = systemProfiler;
        _threading = threading;

        CanGoBack = false;
        CanGoForward = false;
        IsProgressIndeterminate = true;
        StatusText = Strings.MIGRATING_INITIAL_STATUS;
    }

    public override void Activate(NavigationDirection direction)
    {
        // The subscription is tied to activation, so an inactive panel gets no updates. Deactivate
        // must remove exactly what this adds, or handlers pile up.
        _autoLoaderServer.StatusUpdateEvent += OnServerStatusUpdate;
    }

    public override void Deactivate(NavigationDirection direction)
    {
        _autoLoaderServer.StatusUpdateEvent -= OnServerStatusUpdate;
    }

    private void OnServerStatusUpdate(object sender, MigrationStatusUpdate args)
    {
        _threading.InvokeOnMainThreadAsync(() =>
        {
            UpdateStatus(args);
        });
    }

    /// <summary>
    /// Each field is applied only when present, so an update without a value keeps the previous
    /// display. Indeterminate mode is switched off once and never turned back on.
    /// </summary>
    private void UpdateStatus(MigrationStatusUpdate args)
    {
        if (args.PercentComplete.HasValue)
        {
            if (IsProgressIndeterminate)
            {
                IsProgressIndeterminate = false;
            }

            PercentComplete = args.PercentComplete.Value;
        }

        if (args.StatusKey is not null)
        {
            UpdateStatusText(args.StatusKey, args.StatusArguments);
        }

        if (args.MinutesRemaining.HasValue)
        {
            UpdateTimeRemainingText(args.MinutesRemaining.Value);
        }
    }

    /// <summary>
    /// Looks up the format string by key in the resources. Arguments of type long are taken as
    /// component ids and replaced with the profiler's component name; other arguments pass through
    /// unchanged.
    /// </summary>
    private void UpdateStatusText(string statusKey, object[] statusArgs)
    {
        string statusFormat = Strings.ResourceManager.GetString(statusKey);

        if (statusArgs is not null)
        {
            object[] formatArgs = statusArgs
                .Select(m => m is long ? _systemProfiler.GetComponentName(Convert.ToInt32(m)) : m)
                .ToArray();
            statusFormat = string.Format(statusFormat, formatArgs);
        }

        StatusText = statusFormat;
    }

    /// <summary>
    /// For example, 135.5 minutes gives 2 hours and 15 minutes, since 135.5 % 60 is 15.5, which is
    /// floored. That shows the hours-and-minutes text. An input of 0.7 gives 0 and 0 and falls to
    /// the about-a-minute text. The singular string is used when a count is exactly 1.
    /// </summary>
    private void UpdateTimeRemainingText(double minutesRemaining)
    {
        int hours = (int)Math.Floor(minutesRemaining / 60);
        int minutes = (int)Math.Floor(minutesRemaining % 60);

        if (hours > 0)
        {
            TimeRemainingText = string.Format(
                Strings.ABOUT_HOURX_MINUTEX_REMAINING,
                hours == 1 ? Strings.HOUR : string.Format(Strings.HOURS, hours),
                minutes == 1 ? Strings.MINUTE : string.Format(Strings.MINUTES, minutes));
        }
        else if (minutes >= 1)
        {
            TimeRemainingText = string.Format(
                Strings.ABOUT_MINUTEX_REMAINING,
                minutes == 1 ? Strings.MINUTE : string.Format(Strings.MINUTES, minutes));
        }
        else
        {
            TimeRemainingText = Strings.ABOUT_A_MIN_REMAINING;
        }
    }

    /// <summary>
    /// Forward navigation is disabled here; leaving this panel is driven by the main window's
    /// status handling.
    /// </summary>
    protected override void GoForward()
    {
        // No action.
    }
}

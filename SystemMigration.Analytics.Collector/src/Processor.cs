/*
 * Uploads stored analytics events in batches once the machine reports Internet connectivity, then
 * destroys the repository. The constructor sets the static id, session id and client version on
 * Event, and WithStaticFields adds them to each event before sending. If no connection appears
 * within ten minutes, the stored events are left in place.
 */
using System.Net.NetworkInformation;
using static DrasaZa.Logging;
using static DrasaZa.Persistence;

namespace SystemMigration.Analytics.Collector;

class Processor
{
    const int BatchSize = 100;

    readonly IEventRepository _eventRepository;

    readonly IAmpClient _ampClient;

    [System.Runtime.InteropServices.DllImport("wininet.dll")]
    private static extern bool InternetGetConnectedState(out int description, int reservedValue);

    public Processor(IEventRepository eventRepository, IAmpClient ampClient)
    {
        _eventRepository = eventRepository;

        _ampClient = ampClient;

        // The static id comes from persisted state, with a generator of a new GUID passed for
        // first use. The session id below is new for each Processor.
        Event.SetStaticId(GetOrInitAnalyticsStaticId(() => Guid.NewGuid().ToString()));

        Event.SetSessionId(Guid.NewGuid().ToString());

        Event.SetClientVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString());
    }
    public async Task ProcessEventsAsync()
    {
        if (!await WaitForInternetConnectionAsync())
        {
            return;
        }
        var events = new List<Event>();

        foreach (var @event in _eventRepository.EnumerateEvents())
        {
            events.Add(@event.WithStaticFields());

            // Sends every 100 events. For example, 250 stored events go out as 100, 100 and then
            // the remaining 50 after the loop.
            if (events.Count == BatchSize)
            {
                await _ampClient.SendEventsAsync(events);

                events.Clear();
            }
        }

        if (events.Any())
        {
            await _ampClient.SendEventsAsync(events);
        }

        // Runs even when sends failed, since AmpClient logs failures and returns instead of
        // throwing.
        _eventRepository.Destroy();
    }

    static async Task<bool> WaitForInternetConnectionAsync()
    {
        try
        {
            var pollInterval = TimeSpan.FromSeconds(3);

            var timeoutSource = new CancellationTokenSource(TimeSpan.FromMinutes(10));

            // Checks before the first delay, so a connected machine returns at once. The timeout
            // cancels a pending delay.
            while (!IsInternetAvailable())
            {
                await Task.Delay(pollInterval, timeoutSource.Token);
            }

            return true;
        }
        catch (OperationCanceledException) // Thrown if the Task.Delay is interrupted by the timeout.
        {
            Log("Analytics: timed out waiting for Internet connectivity");

            return false;
        }
    }

    static bool IsInternetAvailable()
    {
        try
        {
            return InternetGetConnectedState(out _, 0);
        }
        catch (Exception e)
        {
            Log($"Analytics: failed to get Internet connection state: {e}");

            return true; // Optimistically assume we are connected.
        }
    }
}

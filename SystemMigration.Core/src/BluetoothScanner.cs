/*
 * Watches Bluetooth LE advertisements and raises AdvertisementFound at most once per address
 * between Stop calls, and only for advertisements that
 * BluetoothServer.IsAdvertisementForMigrationDevice accepts. Failed is raised when starting the
 * watcher throws or when the watcher stops with an error. The Received handler runs under a
 * one-slot semaphore, so the seen-address set and the discovery timing are changed by one handler
 * at a time. Start resets BtDiscoveryTimeMs and starts a stopwatch, and the first matching
 * advertisement after that records the elapsed milliseconds.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using DrasaZa;
using SystemMigration.Analytics;
using SystemMigration.Services;

namespace SystemMigration.Core;

/// <summary>
/// Carries the raw 64-bit address of a device whose advertisement matched.
/// </summary>
public class BluetoothAdvertisementFoundEventArgs : EventArgs
{
    public ulong BluetoothAddress { get; init; }
}

[Service(ServiceLifetime.Singleton)]
public class BluetoothScanner : IBluetoothScanner
{
    public event EventHandler<BluetoothAdvertisementFoundEventArgs>? AdvertisementFound;
    public event EventHandler? Failed;

    // dumb workaround because Windows triggers Received event twice per device
    // https://stackoverflow.com/questions/47614260/why-does-the-universal-bluetooth-le-advertisementwatcher-raise-the-received-even
    private readonly SemaphoreSlim _lock = new(1);
    /// <summary>
    /// Addresses are added before the migration-device check, so non-matching devices are
    /// remembered too and their repeat advertisements are skipped early.
    /// </summary>
    private readonly HashSet<ulong> _alreadySeenAddresses = new();
    private readonly BluetoothLEAdvertisementWatcher _watcher;
    private readonly IAnalyticsClient _analyticsClient;
    public int? BtDiscoveryTimeMs { get; private set; }
    private Stopwatch? _btDiscoveryStopwatch;

    public BluetoothScanner(IAnalyticsClient analyticsClient)
    {
        _analyticsClient = analyticsClient;

        _watcher = new BluetoothLEAdvertisementWatcher();
        _watcher.Received += OnAdvertisementReceived;
        _watcher.Stopped += OnWatcherStopped;
    }

    /// <summary>
    /// Because this handler is async void, all its work sits inside the try, and the semaphore is
    /// released in finally even when a subscriber throws.
    /// </summary>
    private async void OnAdvertisementReceived(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementReceivedEventArgs args)
    {
        await _lock.WaitAsync();

        try
        {
            if (_alreadySeenAddresses.Contains(args.BluetoothAddress))
            {
                return;
            }

            _alreadySeenAddresses.Add(args.BluetoothAddress);

            if (!BluetoothServer.IsAdvertisementForMigrationDevice(args.Advertisement))
            {
                return;
            }

            // stop stopwatch and record advert. discovery time
            if ((_btDiscoveryStopwatch?.IsRunning ?? false) && !BtDiscoveryTimeMs.HasValue)
            {
                _btDiscoveryStopwatch.Stop();
                BtDiscoveryTimeMs = (int)_btDiscoveryStopwatch.ElapsedMilliseconds;
            }

            // Subscribers run while the semaphore is held, so the next advertisement waits for
            // them. Any exception they throw is logged and sent as a warning event.
            AdvertisementFound?.Invoke(
                this,
                new BluetoothAdvertisementFoundEventArgs
                {
                    BluetoothAddress = args.BluetoothAddress,
                });
        }
        catch (Exception e)
        {
            Logging.Log($"An exception occurred while processing a Bluetooth advertisement: {e}");

            _analyticsClient.SendEvent(
                Event.ForError(ErrorSeverity.Warning, e, "An exception occurred while processing a Bluetooth advertisement"));
        }
        finally
        {
            _lock.Release();
        }
    }

    private void OnWatcherStopped(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementWatcherStoppedEventArgs args)
    {
        // A stop that reports Success is ignored; only an error status is logged, reported and
        // turned into Failed.
        if (args.Error != BluetoothError.Success)
        {
            Logging.Log($"Bluetooth scanner was stopped unexpectedly: {args.Error}");

            _analyticsClient.SendEvent(
                Event.ForError(ErrorSeverity.Warning, $"Bluetooth scanner was stopped unexpectedly: {args.Error}"));

            Failed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// If the watcher fails to start, the stopwatch has still been restarted and BtDiscoveryTimeMs
    /// stays null.
    /// </summary>
    public void Start()
    {
        try
        {
            BtDiscoveryTimeMs = null;
            _btDiscoveryStopwatch = Stopwatch.StartNew();

            _watcher.Start();

            Logging.Log("Started scanning for Bluetooth devices");
        }
        catch (Exception e)
        {
            Logging.Log($"Failed to start scanning for Bluetooth devices: {e}");

            _analyticsClient.SendEvent(
                Event.ForError(ErrorSeverity.Warning, e, "Failed to start scanning for Bluetooth devices"));

            Failed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Stop()
    {
        try
        {
            _watcher.Stop();

            Logging.Log("Stopped scanning for Bluetooth devices");
        }
        catch (Exception e)
        {
            Logging.Log($"Failed to stop scanning for Bluetooth devices: {e}");
        }

        // Cleared even if stopping the watcher threw, so the next scan reports every device again;
        // under the semaphore, as a handler may be adding to the set.
        _lock.Wait();
        _alreadySeenAddresses.Clear();
        _lock.Release();
        // Stopping the stopwatch makes the IsRunning check fail, so an advertisement handled after
        // Stop records no discovery time.
        _btDiscoveryStopwatch?.Stop();
    }
}

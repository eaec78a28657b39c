// Stands in for the WinRT Bluetooth LE advertisement watcher (Windows.Devices.Bluetooth.Advertisement)
// and BluetoothError: a started watcher receives the advertisements of the peripherals in range
// (BluetoothLEPeripheral) that advertise, those already advertising at Start and those that start
// later; without a Bluetooth LE radio (BluetoothAdapter.Default) it stops with RadioNotAvailable.
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success,
        RadioNotAvailable,
        ResourceInUse,
        DeviceNotConnected,
        OtherError,
        DisabledByPolicy,
        NotSupported,
        DisabledByUser,
        ConsentRequired,
        TransportNotSupported
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = string.Empty;

        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, BluetoothLEAdvertisement advertisement)
        {
            BluetoothAddress = address;
            Advertisement = advertisement;
        }

        public ulong BluetoothAddress { get; }

        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error) => Error = error;

        public BluetoothError Error { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private static readonly List<BluetoothLEAdvertisementWatcher> Started = new();

        /// <summary>
        /// Here each advertising peripheral is delivered once at Start and once more for each
        /// StartAdvertising call, whereas a Windows watcher keeps receiving events for each
        /// advertisement packet while the device advertises.
        /// </summary>
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

        public void Start()
        {
            if (!BluetoothLEPeripheral.IsRadioOn)
            {
                // The Stopped event is raised on the thread pool, so Start returns before handlers
                // run.
                Task.Run(() => Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.RadioNotAvailable)));
                return;
            }

            List<BluetoothLEPeripheral> advertising;
            lock (Started)
            {
                if (!Started.Contains(this)) Started.Add(this);
                advertising = BluetoothLEPeripheral.Advertising();
            }
            Task.Run(() => advertising.ForEach(Receive));
        }

        public void Stop()
        {
            lock (Started)
            {
                if (!Started.Remove(this)) return;
            }
            // A watcher that was not started raises no Stopped event here.
            Task.Run(() => Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.Success)));
        }

        /// <summary>A peripheral started advertising: every started watcher receives it.</summary>
        internal static void Announce(BluetoothLEPeripheral peripheral)
        {
            List<BluetoothLEAdvertisementWatcher> watchers;
            lock (Started) watchers = Started.ToList();
            foreach (var watcher in watchers) Task.Run(() => watcher.Receive(peripheral));
        }

        private void Receive(BluetoothLEPeripheral peripheral)
        {
            lock (Started)
            {
                if (!Started.Contains(this)) return;
            }
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(peripheral.BluetoothAddress, peripheral.Advertisement));
        }
    }
}

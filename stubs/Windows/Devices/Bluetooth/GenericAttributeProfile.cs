// Stands in for the WinRT Bluetooth LE central API (Windows.Devices.Bluetooth.BluetoothLEDevice and
// GenericAttributeProfile: services, characteristics, writes, indications). Its in-memory state is the
// peripherals in range of the PC's adapter: a peer (the Mac stand-in) puts one in range with
// BluetoothLEPeripheral, adds characteristics that receive the PC's writes, advertises, and sends
// indications to a PC that subscribed.
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    /// <summary>Stand-in only: a Bluetooth LE peripheral in range of this machine until disposed.</summary>
    public sealed class BluetoothLEPeripheral : IDisposable
    {
        private static readonly List<BluetoothLEPeripheral> InRange = new();
        private readonly List<GattCharacteristic> _characteristics = new();
        private bool _isAdvertising;

        public BluetoothLEPeripheral(ulong bluetoothAddress)
        {
            BluetoothAddress = bluetoothAddress;
            lock (InRange) InRange.Add(this);
        }

        public ulong BluetoothAddress { get; }

        public BluetoothLEAdvertisement Advertisement { get; } = new();

        internal bool IsInRange
        {
            get { lock (InRange) return InRange.Contains(this); }
        }

        internal static bool IsRadioOn => BluetoothAdapter.Default?.IsLowEnergySupported == true;

        /// <summary>Adds a characteristic to a service; each value the PC writes to it goes to onWrite.</summary>
        public GattCharacteristic AddCharacteristic(Guid serviceUuid, Guid uuid, Action<byte[]> onWrite)
        {
            var characteristic = new GattCharacteristic(this, serviceUuid, uuid, onWrite);
            lock (InRange) _characteristics.Add(characteristic);
            return characteristic;
        }

        public void StartAdvertising()
        {
            lock (InRange) _isAdvertising = true;
            BluetoothLEAdvertisementWatcher.Announce(this);
        }

        public void StopAdvertising()
        {
            lock (InRange) _isAdvertising = false;
        }

        /// <summary>Out of range: no longer found, written to or advertised.</summary>
        public void Dispose()
        {
            lock (InRange) InRange.Remove(this);
        }

        internal static List<BluetoothLEPeripheral> Advertising()
        {
            lock (InRange) return InRange.Where(m => m._isAdvertising).ToList();
        }

        internal static BluetoothLEPeripheral? Find(ulong bluetoothAddress)
        {
            lock (InRange) return InRange.FirstOrDefault(m => m.BluetoothAddress == bluetoothAddress);
        }

        internal List<GattCharacteristic> Characteristics(Func<GattCharacteristic, bool> match)
        {
            lock (InRange) return _characteristics.Where(match).ToList();
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly BluetoothLEPeripheral _peripheral;

        private BluetoothLEDevice(BluetoothLEPeripheral peripheral) => _peripheral = peripheral;

        public ulong BluetoothAddress => _peripheral.BluetoothAddress;

        /// <summary>Null when no peripheral with the address is in range or there is no Bluetooth LE radio.</summary>
        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress)
            => AsyncInfo.Run(() => BluetoothLEPeripheral.IsRadioOn && BluetoothLEPeripheral.Find(bluetoothAddress) is { } peripheral
                ? new BluetoothLEDevice(peripheral)
                : null);

        /// <summary>
        /// The result lists one service if any characteristic was added under the UUID, and none
        /// otherwise; the peripheral defines no services apart from its characteristics.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
            => AsyncInfo.Run(() => _peripheral.IsInRange
                ? new GattDeviceServicesResult(GattCommunicationStatus.Success,
                    _peripheral.Characteristics(m => m.ServiceUuid == serviceUuid).Any() ? [new GattDeviceService(_peripheral, serviceUuid)] : [])
                : new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []));

        /// <summary>
        /// Dispose does nothing here and the peripheral stays reachable; on Windows it releases the
        /// device object and its connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
        Indicate
    }

    public sealed class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status) => Status = status;

        public GattCommunicationStatus Status { get; }
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) => CharacteristicValue = value;

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEPeripheral _peripheral;

        internal GattDeviceService(BluetoothLEPeripheral peripheral, Guid uuid)
        {
            _peripheral = peripheral;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
            => AsyncInfo.Run(() => _peripheral.IsInRange
                ? new GattCharacteristicsResult(GattCommunicationStatus.Success,
                    _peripheral.Characteristics(m => m.ServiceUuid == Uuid && m.Uuid == characteristicUuid))
                : new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, []));

        /// <summary>
        /// Dispose does nothing here; on Windows it closes the service session.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEPeripheral _peripheral;
        private readonly Action<byte[]> _onWrite;
        private GattClientCharacteristicConfigurationDescriptorValue _subscription;

        internal GattCharacteristic(BluetoothLEPeripheral peripheral, Guid serviceUuid, Guid uuid, Action<byte[]> onWrite)
        {
            _peripheral = peripheral;
            ServiceUuid = serviceUuid;
            Uuid = uuid;
            _onWrite = onWrite;
        }

        internal Guid ServiceUuid { get; }

        public Guid Uuid { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        public IAsyncOperation<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
            => AsyncInfo.Run(() =>
            {
                if (!_peripheral.IsInRange) return new GattWriteResult(GattCommunicationStatus.Unreachable);
                // Any value is accepted without checking what the characteristic supports, where
                // Windows fails a subscription the characteristic does not offer.
                _subscription = clientCharacteristicConfigurationDescriptorValue;
                return new GattWriteResult(GattCommunicationStatus.Success);
            });

        /// <summary>The peripheral's handler gets the value; a handler that throws answers ProtocolError.</summary>
        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
            => AsyncInfo.Run(() =>
            {
                if (!_peripheral.IsInRange) return new GattWriteResult(GattCommunicationStatus.Unreachable);
                try
                {
                    _onWrite(value.ToArray());
                    return new GattWriteResult(GattCommunicationStatus.Success);
                }
                catch (Exception)
                {
                    return new GattWriteResult(GattCommunicationStatus.ProtocolError);
                }
            });

        /// <summary>Stand-in only, the peripheral's side: sends the value to the PC if it subscribed; false if not.</summary>
        public bool Indicate(byte[] value)
        {
            // A Notify subscription lets an indication through just as Indicate does, and the
            // event is raised synchronously on the caller's thread, with no acknowledgement
            // awaited.
            if (_subscription == GattClientCharacteristicConfigurationDescriptorValue.None || !_peripheral.IsInRange) return false;
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(value.AsBuffer()));
            return true;
        }
    }
}

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace SystemMigration.Core;

/// <summary>
/// The Mac as a Bluetooth LE GATT server. Its migration service, which it advertises, holds the
/// handshake characteristic (the pairing handshake: the PC writes, the Mac indicates) and the options
/// characteristic (one byte written: 1 asks the Mac to run its hotspot at 2.4 GHz, 0 lets it choose).
/// The UUIDs are the project's own.
/// </summary>
public sealed class BluetoothServer : IDisposable
{
    public static readonly Guid MigrationServiceUuid = new("ec86cabe-1a10-49cf-9dd1-1f477df01c98");
    public static readonly Guid HandshakeCharacteristicUuid = new("482f707f-d2f3-426e-81c3-6bad85453485");
    public static readonly Guid OptionsCharacteristicUuid = new("e03b3adf-8f72-4fa4-8fbc-fc53a19386cf");

    private readonly BluetoothLEDevice _device;

    private BluetoothServer(BluetoothLEDevice device)
    {
        _device = device;
    }

    public static async Task<BluetoothServer> FromBluetoothAddressAsync(ulong bluetoothAddress)
    {
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);

        return new BluetoothServer(device ?? throw new PairingException($"No Bluetooth LE device at {bluetoothAddress:X}"));
    }

    public static bool IsAdvertisementForMigrationDevice(BluetoothLEAdvertisement advertisement)
    {
        return advertisement.ServiceUuids.Contains(MigrationServiceUuid);
    }

    public async Task<BluetoothConnection> OpenConnectionAsync()
    {
        return await BluetoothConnection.OpenAsync(await GetCharacteristicAsync(HandshakeCharacteristicUuid));
    }

    /// <summary>
    /// False when the Mac did not take the option (no options characteristic, or the write failed).
    /// </summary>
    public async Task<bool> SetUse2GHzOptionAsync(bool use2GHz)
    {
        try
        {
            var writer = new DataWriter();
            writer.WriteBytes([(byte)(use2GHz ? 1 : 0)]);

            var result = await (await GetCharacteristicAsync(OptionsCharacteristicUuid)).WriteValueWithResultAsync(writer.DetachBuffer());

            return result.Status == GattCommunicationStatus.Success;
        }
        catch (PairingException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _device.Dispose();
    }

    private async Task<GattCharacteristic> GetCharacteristicAsync(Guid characteristicUuid)
    {
        var services = await _device.GetGattServicesForUuidAsync(MigrationServiceUuid);
        if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
        {
            throw new PairingException($"No migration service on the device: {services.Status}");
        }

        var characteristics = await services.Services[0].GetCharacteristicsForUuidAsync(characteristicUuid);
        if (characteristics.Status != GattCommunicationStatus.Success || characteristics.Characteristics.Count == 0)
        {
            throw new PairingException($"No characteristic {characteristicUuid} in the migration service: {characteristics.Status}");
        }

        return characteristics.Characteristics[0];
    }
}

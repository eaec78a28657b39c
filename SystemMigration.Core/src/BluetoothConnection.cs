/*
 * Wraps one GATT characteristic as a two-way byte channel. The static OpenAsync builds the
 * instance, attaches the value-changed handler and subscribes to indications. Each incoming value
 * is copied by the handler into an internal pipe, and Read pulls bytes back out of that pipe
 * synchronously. WriteAsync sends outgoing bytes as sequential characteristic writes of at most
 * 512 bytes, and CloseAsync detaches the handler and clears the subscription.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using DrasaZa;
using SystemMigration.Core.AutoLoader;

namespace SystemMigration.Core;

public class BluetoothConnection
{
    // it seems like Bluetooth characteristics have a max chunk size of 512 bytes
    private const int MaxChunkSize = 512;

    private readonly GattCharacteristic _characteristic;
    private readonly Pipe _inputPipe;

    /// <summary>
    /// Private, so instances only come from the static OpenAsync, which subscribes before returning
    /// the connection to the caller; both pipe timeouts are set to 10 seconds.
    /// </summary>
    private BluetoothConnection(GattCharacteristic characteristic)
    {
        _characteristic = characteristic;

        TimeSpan timeout = TimeSpan.FromSeconds(10);

        _inputPipe = new Pipe(4096)
        {
            ReadTimeout = timeout,
            WriteTimeout = timeout
        };
    }

    public static async Task<BluetoothConnection> OpenAsync(GattCharacteristic characteristic)
    {
        var connection = new BluetoothConnection(characteristic);

        await connection.OpenAsync();

        return connection;
    }

    private async Task OpenAsync()
    {
        // The handler is attached before the descriptor write, so an indication arriving right
        // after the subscription succeeds is not lost.
        _characteristic.ValueChanged += OnCharacteristicValueChanged;

        var statusResult = await _characteristic.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
            GattClientCharacteristicConfigurationDescriptorValue.Indicate);

        if (statusResult.Status == GattCommunicationStatus.Success)
        {
            Logging.Log("BT: subscribed to characteristic");
        }
        else
        {
            throw new PairingException($"Failed to subscribe to characteristic: {statusResult.Status}");
        }
    }

    public async Task CloseAsync()
    {
        _characteristic.ValueChanged -= OnCharacteristicValueChanged;

        var statusResult = await _characteristic.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
            GattClientCharacteristicConfigurationDescriptorValue.None);

        if (statusResult.Status == GattCommunicationStatus.Success)
        {
            Logging.Log("BT: unsubscribed from characteristic");
        }
        else
        {
            Logging.Log($"BT: failed to unsubscribe from characteristic: {statusResult.Status}");
        }
    }

    /// <summary>
    /// Returns whatever count the pipe reports, which callers should use instead of assuming count
    /// bytes were filled.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        Logging.Log($"BT: reading {count} bytes from pipe");

        var bytesRead = _inputPipe.Read(buffer, offset, count);

        Logging.Log($"BT: read {bytesRead} bytes from pipe");

        return bytesRead;
    }

    public async Task WriteAsync(byte[] buffer)
    {
        Logging.Log($"BT: will write total of {buffer.Length} bytes");

        // For a 1300-byte buffer this writes 512, 512 and then 276 bytes, each awaited before the
        // next. A failed chunk throws after the earlier chunks have already been sent.
        foreach (var chunk in buffer.Chunk(MaxChunkSize))
        {
            Logging.Log($"BT: writing chunk of {chunk.Length} bytes to characteristic");

            var dataWriter = new DataWriter();
            dataWriter.WriteBytes(chunk);

            var statusResult =
                await _characteristic.WriteValueWithResultAsync(dataWriter.DetachBuffer());

            if (statusResult.Status != GattCommunicationStatus.Success)
            {
                throw new PairingException($"Failed to write to characteristic: {statusResult.Status}");
            }

            Logging.Log($"BT: wrote chunk of {chunk.Length} bytes to characteristic");
        }
    }

    /// <summary>
    /// Copies the indication's buffer into a new array before handing it to the pipe. If the pipe
    /// write times out, the bytes are logged and dropped rather than thrown out of the event
    /// handler.
    /// </summary>
    private void OnCharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        Logging.Log($"BT: received {args.CharacteristicValue.Length} bytes from characteristic");

        var dataReader = DataReader.FromBuffer(args.CharacteristicValue);

        var bytesRead = new byte[args.CharacteristicValue.Length];
        dataReader.ReadBytes(bytesRead);

        Logging.Log($"BT: writing {bytesRead.Length} bytes to pipe");

        try
        {
            _inputPipe.Write(bytesRead);

            Logging.Log($"BT: wrote {bytesRead.Length} bytes to pipe");
        }
        catch (TimeoutException)
        {
            Logging.Log($"BT: timed out writing {bytesRead.Length} bytes to pipe");
        }
    }
}

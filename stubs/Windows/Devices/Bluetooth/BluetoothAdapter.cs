// Stand-in for the WinRT Windows.Devices.Bluetooth.BluetoothAdapter: the machine's default
// Bluetooth adapter is in-memory state that a caller sets (BluetoothAdapter.Default; null: none).
namespace Windows.Devices.Bluetooth;

public class BluetoothAdapter
{
    public static BluetoothAdapter? Default { get; set; }

    public bool IsLowEnergySupported { get; set; }

    public static Task<BluetoothAdapter?> GetDefaultAsync()
    {
        return Task.FromResult(Default);
    }
}

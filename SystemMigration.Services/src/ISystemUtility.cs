/*
 * Declares power, auto-update, firewall and Bluetooth Low Energy queries; only the Bluetooth check
 * is asynchronous.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace SystemMigration.Services
{
    public interface ISystemUtility
    {
        bool IsOnBatteryPower();
        bool IsAutoUpdateEnabled();
        bool IsFirewallEnabled();
        FirewallReport GetFirewallReport();
        bool IsWindowsFirewallBlockingApp();
        Task<bool> IsBluetoothLowEnergySupportedAsync();
    }

    /// <summary>
    /// This enum is internal, since it has no access modifier.
    /// </summary>
    enum SecurityProductState
    {
        Off = 0,
        On = 1,
        Snoozed = 2
    }
}

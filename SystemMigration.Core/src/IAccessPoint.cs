using System.Threading;
using System.Threading.Tasks;

namespace SystemMigration.Core
{
    /// <summary>
    /// Result of joining a wireless network.
    /// </summary>
    public enum ConnectResult
    {
        Connected,
        Cancelled,
        Failed,
        NotFound,
        /// <summary>
        /// Wi-Fi is off (the wizard's check before connecting).
        /// </summary>
        UnsupportedRadioState,
        // The wizard's names for the same results.
        Success = Connected,
        Aborted = Cancelled,
        ApNotFound = NotFound
    }

    /// <summary>
    /// Wireless network control used for the direct link between machines.
    /// </summary>
    public interface IAccessPoint
    {
        /// <summary>
        /// This device's SSID, or wireless network name.
        /// </summary>
        string Ssid { get; }

        Task<bool> IsDot11AcOrBetterSupportedAsync();

        /// <summary>
        /// Indicates whether 802.11 networking is enabled on this device.
        /// </summary>
        /// <returns>true iff networking is enabled on the device.</returns>
        Task<bool> IsEnabledAsync();

        /// <summary>
        /// Indicates whether a fallback network is currently available to connect to.
        /// </summary>
        /// <returns>true iff a network previously used by the migrator is known by the OS.</returns>
        bool HasFallbackConnections();

        /// <summary>
        /// Indicates whether the device is currently connected to a wireless network.
        /// </summary>
        /// <returns>true iff there's an active connection.</returns>
        Task<bool> IsConnectedAsync();
        /// <summary>
        /// Returns a text label describing a DHCP failure.
        /// </summary>
        Task<string> GetDhcpFailureClassificationAsync();
        Task<ConnectResult> ConnectAsync(AccessPointCredentials credentials, CancellationToken cancellationToken);
        Task RestorePreviousConnectionAsync();
        void RemoveFromKnownNetworks();
        /// <summary>
        /// Start and Stop are meant to be called as a pair.
        /// </summary>
        void StartObservingConnectionEvents();
        void StopObservingConnectionEvents();
    }
}

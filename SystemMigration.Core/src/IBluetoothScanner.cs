/*
 * Scans for Bluetooth advertisements between Start and Stop, raising an event for each one found
 * and another on failure.
 */
using System;

namespace SystemMigration.Core
{
    public interface IBluetoothScanner
    {
        event EventHandler<BluetoothAdvertisementFoundEventArgs> AdvertisementFound;
        event EventHandler Failed;

        /// <summary>
        /// Null when no discovery time is known.
        /// </summary>
        int? BtDiscoveryTimeMs { get; }

        void Start();
        void Stop();
    }
}

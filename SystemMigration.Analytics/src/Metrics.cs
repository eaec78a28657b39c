namespace SystemMigration.Analytics
{
    using System.Collections.Generic;

    /// <summary>
    /// Defines variables about a given system used by ScanState, ScanState/LoadState analytics
    /// </summary>
    public class Metrics
    {
        public string CpuCount { get; internal set; }
        public string CpuSpeed { get; internal set; }
        public string TotalRam { get; internal set; }
        public string DriveCount { get; internal set; }
        public string NetworkInterfaceCount { get; internal set; }
        public string NetworkType { get; internal set; }
        public string UserCount { get; internal set; }
        public string ProfilingTime { get; internal set; }
        public string OsBuild { get; internal set; }

        /// <summary>
        /// Stays null until the first AddFirewallProvider call, so FirewallProviders yields null
        /// rather than an empty sequence when no provider was recorded.
        /// </summary>
        private List<FirewallProvider> _firewallProviders;
        public IEnumerable<FirewallProvider> FirewallProviders { get { return _firewallProviders; } }

        public enum NetworkConnectionType
        {
            Unknown = 0,
            Ethernet = 1,
            WiFi = 2,
        }

        /// <summary>
        /// bucket value by range
        /// </summary>
        /// <param name="value"></param>
        public void SetCpuCount(int value)
        {
            // The ranges adjoin without gaps, so every count from 0 to 8 falls into exactly one
            // range.
            CpuCount =
                Bucket<int>.GetString(value,
                                        (0, 1), (2, 4), (5, 8));
        }

        /// <summary>
        /// bucket value by range
        /// </summary>
        /// <param name="value"></param>
        public void SetCpuSpeedInGhz(double value)
        {
            // The ranges (1, 2) and (2, 4) share the value 2, so which range a speed of 2 GHz
            // lands in depends on how Bucket treats boundaries.
            CpuSpeed =
                Bucket<double>.GetString(value,
                                        (1, 2), (2, 4));
        }

        /// <summary>
        /// bucket value by range
        /// </summary>
        /// <param name="value"></param>
        public void SetTotalRamInMb(int value)
        {
            // The ranges are in megabytes and adjoin without overlap, e.g. 5000 and 5001 fall into
            // different ranges.
            TotalRam =
                Bucket<int>.GetString(value,
                                        (1000, 5000), (5001, 10000));
        }

        /// <summary>
        /// bucket value by range
        /// </summary>
        /// <param name="value"></param>
        public void SetDriveCount(int value)
        {
            DriveCount =
                Bucket<int>.GetString(value,
                                        (2, 4));
        }

        /// <summary>
        /// bucket value by range
        /// </summary>
        /// <param name="value"></param>
        public void SetNetworkInterfaceCount(int value)
        {
            NetworkInterfaceCount =
                Bucket<int>.GetString(value,
                                        (2, 4));
        }

        /// <summary>
        /// store the connection type name
        /// </summary>
        /// <param name="value"></param>
        public void SetNetworkType(NetworkConnectionType value)
        {
            // Stores the enum name, e.g. WiFi gives "WiFi"; an undefined numeric value gives its
            // digits instead.
            NetworkType = value.ToString();
        }

        /// <summary>
        /// bucket value by range
        /// </summary>
        /// <param name="value"></param>
        public void SetUserCount(int value)
        {
            UserCount =
                Bucket<int>.GetString(value,
                                        (2, 4));
        }

        /// <summary>
        /// bucket value by range
        /// </summary>
        /// <param name="value"></param>
        public void SetProfilingTime(double value)
        {
            // Neighbouring ranges share their end points (5, 10, 30, 60), so a time on a boundary
            // relies on Bucket's tie rule.
            ProfilingTime =
                Bucket<double>.GetString(value,
                                        (1, 5), (5, 10), (10, 30), (30, 60), (60, 300));
        }

        /// <summary>
        /// store the build as given
        /// </summary>
        /// <param name="value"></param>
        public void SetOsBuild(string value)
        {
            // Unlike the other setters, the build is kept exactly as given, including null.
            OsBuild = value;
        }

        public void AddFirewallProvider(string name, bool enabled)
        {
            // The list is created lazily on first add; callers reading FirewallProviders must
            // handle null.
            if (_firewallProviders == null)
            {
                _firewallProviders = new List<FirewallProvider>();
            }

            // Duplicate names are not merged; each call appends a separate entry.
            _firewallProviders.Add(new FirewallProvider
            {
                Name = name,
                Enabled = enabled
            });
        }

        public class FirewallProvider
        {
            public string Name { get; set; }
            public bool Enabled { get; set; }
        }
    }
}

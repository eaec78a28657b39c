/*
 * Builds analytics events as flat dictionaries of named fields. Each factory creates its event
 * through the private constructor, which stamps eventType and eventTime, and then adds fields
 * through AddField, which drops nulls. Sizes, counts and timings pass through Privacy.Round so
 * that only two significant figures are kept. Error events break an exception into a type name,
 * HRESULT, stack trace and SHA-256 fingerprint instead of its message. Process-wide fields such as
 * the session id live in one static dictionary and reach an event only through WithStaticFields.
 * The stopwatch behind eventTime must be started by StartTimer, which the AnalyticsClient
 * constructor calls.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace SystemMigration.Analytics {
    public class Event {
        private const int COR_E_EXCEPTION = unchecked((int)0x80131500);
        private const string StaticIdFieldName = "staticId";
        private const string SessionIdFieldName = "sessionId";
        private const string ClientVersionFieldName = "clientVersion";

        /// <summary>
        /// Shared by all events in the process and written by the three setters without locking.
        /// WithStaticFields reads its current contents, so a value set late still reaches events
        /// merged after that point.
        /// </summary>
        private static readonly Dictionary<string, object> StaticFields = new();
        /// <summary>
        /// Until StartTimer runs, Elapsed stays zero, so every eventTime is 0.
        /// </summary>
        private static readonly Stopwatch Stopwatch = new();

        private readonly Dictionary<string, object> _fields;

        public static void SetStaticId(string staticId) {
            StaticFields[StaticIdFieldName] = staticId;
        }

        public static void SetSessionId(string sessionId) {
            StaticFields[SessionIdFieldName] = sessionId;
        }

        public static void SetClientVersion(string clientVersion) {
            StaticFields[ClientVersionFieldName] = clientVersion;
        }

        public static void StartTimer() {
            Stopwatch.Start();
        }

        /// <summary>
        /// Truncates elapsed seconds to an int, so 95.8 seconds becomes 95.
        /// </summary>
        internal Event() : this(new Dictionary<string, object>()) {
            // Add a timestamp automatically
            _fields["eventTime"] = (int)Stopwatch.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// Every factory below goes through this constructor, so eventType and eventTime are
        /// present before any other field is added.
        /// </summary>
        private Event(string eventType) : this() {
            _fields["eventType"] = eventType;
        }
        
        /// <summary>
        /// Keeps the given dictionary itself rather than a copy and adds no eventTime.
        /// EnumerateEvents and WithStaticFields each pass a fresh dictionary.
        /// </summary>
        internal Event(Dictionary<string, object> fields) {
            _fields = fields;
        }

        /// <summary>
        /// Returns the live backing dictionary, typed as read-only.
        /// </summary>
        public IReadOnlyDictionary<string, object> GetFields() => _fields;

        /// <summary>
        /// Returns a new event with the static fields first and the event's own fields after them,
        /// and leaves this event unchanged. ToDictionary throws ArgumentException if a key appears
        /// in both; none of the field names used below clash with staticId, sessionId or
        /// clientVersion.
        /// </summary>
        internal Event WithStaticFields() {
            return new Event(StaticFields.Concat(_fields)
                .ToDictionary(ev => ev.Key, ev => ev.Value));
        }

        /// <summary>
        /// A null value leaves no key at all, so an optional text field such as ConnectResult or a
        /// missing stack trace is simply absent. A repeated key overwrites the earlier value.
        /// </summary>
        private void AddField(string key, object? value) {
            if (value != null) {
                _fields[key] = value;
            }
        }

        #region Usage data

        public static Event ForSessionStarted() {
            Event @event = new("sessionStarted");
            @event.AddField("sessionStarted", "true");
            return @event;
        }

        public static Event ForPaneSeen(string paneId) {
            Event @event = new("paneSeen");
            @event.AddField("paneSeen", paneId);
            return @event;
        }

        #endregion

        #region Metrics

        /// <summary>
        /// Each metric is copied under its own key, and AddField leaves out any that are null.
        /// </summary>
        public static Event ForSystemMetrics(SystemMetrics systemMetrics) {
            Event @event = new("systemMetrics");
            @event.AddField("cpuCount", systemMetrics.CpuCount);
            @event.AddField("cpuSpeed", systemMetrics.CpuSpeed);
            @event.AddField("totalRam", systemMetrics.TotalRam);
            @event.AddField("driveCount", systemMetrics.DriveCount);
            @event.AddField("networkInterfaceCount", systemMetrics.NetworkInterfaceCount);
            @event.AddField("userCount", systemMetrics.UserCount);
            @event.AddField("profilingTime", systemMetrics.ProfilingTime);
            @event.AddField("osBuild", systemMetrics.OsBuild);
            @event.AddField("firewallEnabled", systemMetrics.IsFirewallEnabled);
            @event.AddField("antivirusEnabled", systemMetrics.IsAntivirusEnabled);
            @event.AddField("locale", systemMetrics.Locale);
            @event.AddField("deviceManufacturer", systemMetrics.DeviceManufacturer);
            @event.AddField("deviceModel", systemMetrics.DeviceModel);
            @event.AddField("totalDiskSpaceGb", systemMetrics.TotalDiskSpaceGb);
            @event.AddField("windowsEdition", systemMetrics.WindowsEdition);
            return @event;
        }

        /// <summary>
        /// Size, count and times are cut to two significant figures. For a size of 12345,
        /// Privacy.Round uses a normalizer of 100000, rounds 0.12345 to 0.12 and stores 12000.
        /// Transfer time is added only when it has a value, and the exception count only when it is
        /// above zero.
        /// </summary>
        public static Event ForComponentMetrics(ComponentMetrics metrics) {
            Event @event = new("componentMetrics");
            @event.AddField("data_type", metrics.Type);
            @event.AddField("data_size", Privacy.Round(metrics.Size, 2));
            @event.AddField("data_count", Privacy.Round(metrics.Count, 2));
            @event.AddField("data_exportTime", Privacy.Round(metrics.ExportTime.TotalSeconds, 2));
            if (metrics.TransferTime.HasValue) {
                @event.AddField("data_transferTime", Privacy.Round(metrics.TransferTime.Value.TotalSeconds, 2));
            }
            if (metrics.ExceptionCount > 0) {
                @event.AddField("data_exceptionCount", metrics.ExceptionCount);
            }
            return @event;
        }

        /// <summary>
        /// These counts and durations are stored unrounded, unlike those in ForComponentMetrics.
        /// </summary>
        public static Event ForAccessPointMetrics(AccessPointMetrics metrics) {
            Event @event = new("accessPointMetrics");
            @event.AddField("accessPoint_scanCount", metrics.ScanCount);
            @event.AddField("accessPoint_scanDuration", metrics.ScanDurationSeconds);
            @event.AddField("accessPoint_connectDuration", metrics.ConnectDurationSeconds);
            @event.AddField("accessPoint_connectResult", metrics.ConnectResult);
            @event.AddField("accessPoint_attemptCount", metrics.AttemptCount);
            return @event;
        }
        
        public static Event ForAccessPointConnected(bool connected) {
            Event @event = new("accessPointConnected");
            @event.AddField("accessPoint_connected", connected);
            return @event;
        }

        /// <summary>
        /// Rounded to two significant figures, so 87.6 becomes 88 and 0.0437 becomes 0.044.
        /// </summary>
        public static Event ForBenchmarkSpeed(double speedMbps) {
            Event @event = new("benchmarkSpeed");
            @event.AddField("connection_benchmarkSpeedMBps", Privacy.Round(speedMbps, 2));
            return @event;
        }

        public static Event ForTargetMacOsVersion(string version) {
            Event @event = new("targetMacOsVersion");
            @event.AddField("migration_targetMacOsVersion", version);
            return @event;
        }

        public static Event ForCloudProviders(string providers) {
            Event @event = new("cloudProviders");
            @event.AddField("cloud_providerNames", providers);
            return @event;
        }

        public static Event ForOutlookVersion(string version) {
            Event @event = new("outlookVersion");
            @event.AddField("outlookVersion", version);
            return @event;
        }

        #endregion

        #region User actions

        /// <summary>
        /// The pane and the reconnect flag are always stored; the three optional progress values
        /// are added only when supplied.
        /// </summary>
        public static Event ForCancellation(string currentPane, bool wasReconnecting, int? lastStatusUpdate, int? lastProgressValue, long? lastTimeEstimate) {
            Event @event = new("cancellation");
            @event.AddField("userCancelled_currentPane", currentPane);
            @event.AddField("userCancelled_wasReconnecting", wasReconnecting);
            if (lastStatusUpdate.HasValue) {
                @event.AddField("userCancelled_lastStatusUpdate", lastStatusUpdate);
            }
            if (lastProgressValue.HasValue) {
                @event.AddField("userCancelled_lastProgressValue", lastProgressValue);
            }
            if (lastTimeEstimate.HasValue) {
                @event.AddField("userCancelled_lastTimeEstimate", lastTimeEstimate);
            }

            return @event;
        }

        #endregion

        #region Connection events

        public static Event ForClientConnected(bool connected) {
            Event @event = new("clientConnected");
            @event.AddField("clientConnected", connected);
            return @event;
        }

        #endregion

        #region Error events

        /// <summary>
        /// Joins up to three parts with " | ". For example, "Export failed" with a thrown
        /// IOException that has its own HRESULT gives "Export failed | IOException | HRESULT: 0x"
        /// followed by eight upper-case hex digits. The raw stack trace and a fingerprint built
        /// from the stack frames are stored beside it.
        /// </summary>
        public static Event ForError(ErrorSeverity severity, Exception exception, string? description = null) {
            // This method breaks out the important pieces of an exception into its own fields, as mitigates concerns about
            // including PII, but still captures important info for debugging.

            List<string> descriptionParts = new();

            if (description != null) {
                descriptionParts.Add(description);
            }

            if (exception is PrivacyFriendlyException) {
                // If this was wrapped by a privacy friendly exception, only the message should be used
                descriptionParts.Add(exception.Message);
            }
            else {
                // Other exceptions contribute only their type name and never their message.
                descriptionParts.Add(exception.GetType().Name);
            }

            if (exception.HResult != COR_E_EXCEPTION) {
                // Since .NET 5, HResult comes wrapped with 0x80131500, which just means it's a .NET exception, but
                // hasn't been converted to an HRESULT yet
                descriptionParts.Add($"HRESULT: 0x{exception.HResult:X8}");
            }

            string flattenedDescription = string.Join(" | ", descriptionParts);
            return ForError(severity, flattenedDescription, GetFingerprintForException(exception),
                exception.StackTrace);
        }

        /// <summary>
        /// With no exception, the fingerprint is the hash of the description itself, so identical
        /// descriptions group together; the null stack trace is then dropped by AddField.
        /// </summary>
        public static Event ForError(ErrorSeverity severity, string description) {
            return ForError(severity, description, GetHash(description), null);
        }

        private static Event ForError(ErrorSeverity severity, string description, string fingerprint, string? stackTrace) {
            Event @event = new("error");
            // Format "G" stores the enum member's name as text instead of its number.
            @event.AddField("error_severity", severity.ToString("G"));
            @event.AddField("error_description", description);
            @event.AddField("error_fingerprint", fingerprint);
            @event.AddField("error_stackTrace", stackTrace);
            return @event;
        }

        /// <summary>
        /// Hashes the type name, the declaring assembly's version, an HResult in decimal when it
        /// differs from COR_E_EXCEPTION, and one "DeclaringType:MethodName:ILOffset" line per
        /// frame. When there are no frames it returns null, so error_fingerprint is left out.
        /// </summary>
        private static string? GetFingerprintForException(Exception exception) {
            StackFrame[]? frames = new StackTrace(exception).GetFrames();
            if (frames == null) {
                // There is no static stack trace available; e.g., for native code that crashed
                return null;
            }

            // If TargetSite or its declaring type is null, this appends nothing and leaves an
            // empty line. The version makes fingerprints differ between builds with different
            // assembly versions.
            StringBuilder sb = new StringBuilder()
                .Append(exception.GetType().Name)
                .AppendLine()
                .Append(exception.TargetSite?.DeclaringType?.Assembly.GetName().Version)
                .AppendLine();

            if (exception.HResult != COR_E_EXCEPTION) {
                sb.Append(exception.HResult).AppendLine();
            }

            // We intentionally don't use GetMethod().ToString() here, because that would include the method signature,
            // which includes parameter names and types. That's very useful for dubugging, but it would significantly
            // increase the amount of info added to telemetry by those who inadvertently, or intentionally, use any PII
            // in paramter names or types (e.g. by including it in an enum type, or by using a Type as a paramter type
            // for a generic method to include the generic type in the signature).
            // We also intentionally don't include the line number here, because using it in the fingerprint would
            // prevent effective cross-aggregation by version, since it is likely to change from one version to the next.
            foreach (StackFrame frame in frames) {
                MethodBase method = frame.GetMethod();
                sb.Append(method.DeclaringType).Append(":").Append(method.Name).Append(":")
                    .Append(frame.GetILOffset())
                    .AppendLine();
            }

            return GetHash(sb.ToString());
        }

        /// <summary>
        /// Encodes the input as UTF-8, hashes it with SHA-256 and writes each of the 32 bytes as
        /// two upper-case hex digits, giving 64 characters.
        /// </summary>
        private static string GetHash(string input) {
            using SHA256 sha256 = SHA256.Create();
            return string.Concat(Array.ConvertAll(sha256.ComputeHash(Encoding.UTF8.GetBytes(input)), b => b.ToString("X2")));
        }

        #endregion

        #region Final state

        /// <summary>
        /// The state is stored by name. Progress, reconnection count and byte total appear only
        /// when passed, since each defaults to null.
        /// </summary>
        public static Event ForFinalState(FinalState state, int? progressAtEnd = null,
            int? reconnectionCount = null, long? totalBytesTransferred = null) {
            Event @event = new("finalState");
            @event.AddField("finalState", state.ToString("G"));
            if (progressAtEnd.HasValue) {
                @event.AddField("migration_progressAtEnd", progressAtEnd.Value);
            }
            if (reconnectionCount.HasValue) {
                @event.AddField("migration_reconnectionCount", reconnectionCount.Value);
            }
            if (totalBytesTransferred.HasValue) {
                @event.AddField("migration_totalBytesTransferred", totalBytesTransferred.Value);
            }
            return @event;
        }

        #endregion

        /// <summary>
        /// Duration is always recorded. Bluetooth discovery time is added only when measured, and
        /// the result only when it is not PairingResult.Unknown.
        /// </summary>
        public static Event ForPairingMetrics(PairingMetrics metrics) {
            Event @event = new("pairingMetrics");
            @event.AddField("pairing_durationSeconds", metrics.DurationSeconds);
            if (metrics.BtDiscoveryTimeMs.HasValue) {
                @event.AddField("pairing_btDiscoveryTimeMs", metrics.BtDiscoveryTimeMs.Value);
            }
            if (metrics.Result != PairingResult.Unknown) {
                @event.AddField("pairing_result", metrics.Result.ToString("G"));
            }
            return @event;
        }

        public static Event ForNetworkType(string networkType) {
            Event @event = new("networkType");
            @event.AddField("networkType", networkType);
            return @event;
        }
    }
}

/*
 * Runs one peer link over an accepted TCP client. Start secures the socket and uses the secured
 * stream as a control channel. It then launches three background threads (ping sender, inactivity
 * watchdog and command reader) and sends a handshake. Control messages are framed as a 32-bit
 * command id and a 32-bit payload length followed by the payload, and all writers share one wait
 * handle so frames never interleave. Until a Password arrives, only Ping and Password are
 * accepted; an OpenPayloadChannel request then builds a second, validated and secured TCP link
 * whose muxer streams carry actions handled on the thread pool. Failure, interruption and shutdown
 * all end in Destroy, which tears everything down once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using DrasaZa;
using SystemMigration.Analytics;
using SystemMigration.Core.AutoLoader.Security;
using SystemMigration.SharedResources;

namespace SystemMigration.Core.AutoLoader;

/// <summary>
/// Lifecycle reaches the listener as OnAuthenticating, then OnConnected once the payload channel is
/// up, and at most one of OnFailed or OnInterrupted, none of them after Shutdown.
/// </summary>
public class Connection
{
#region Constants

    /// <summary>
    /// Shared across all instances; each constructor takes the current value and increments it, so
    /// indices run 1, 2, 3 in creation order and label every log line through ToString.
    /// </summary>
    private static int                _currentIndex = 1;
    public  int                       Index { get; }
    /// <summary>
    /// Seconds without registered activity after which the watchdog declares the link interrupted.
    /// </summary>
    public const int                  PingTimeout = 20;

#endregion

#region Variables
    
    private TcpClient?                        _client;

    private readonly X509Certificate2?        _trustedCertificate;

    private ISecurityProvider?                _securityProvider;

    private Muxer?                            _muxer;

    /// <summary>
    /// Secured stream from the control security provider; every control read and write goes through
    /// it, and Destroy setting it to null is what ends the ping and watchdog loops.
    /// </summary>
    private Stream?                           _controlStream;

    /// <summary>
    /// Time of the last received ping or benchmark step; the watchdog measures inactivity against
    /// it.
    /// </summary>
    private DateTime                          _lastTickle;

    /// <summary>
    /// Seconds between outgoing pings; the watchdog also logs a warning once activity is older than
    /// this plus two seconds.
    /// </summary>
    private const int                         PingInterval = 3;

    /// <summary>
    /// True from reading a Benchmark header until its echo is sent; while set, the watchdog skips
    /// its timeout check and the reader reports progress.
    /// </summary>
    private bool                              _sampling;

    /// <summary>
    /// Last benchmark read speed in mebibytes per second, returned by Sample.
    /// </summary>
    private double                            _sample;

    /// <summary>
    /// Set by the first Password command; until then the monitor ends on any command other than
    /// Ping or Password.
    /// </summary>
    private bool                              _connectionAuthorized;

    private readonly IConnectionEventListener _eventListener;
    
    /// <summary>
    /// Auto-reset handle used as a mutex around control writes: signalled means free, and WaitOne
    /// takes it and resets it in one step.
    /// </summary>
    private EventWaitHandle                   _controlWriteLock;

    private TcpListener                       _payloadChannelTcpListener;

    private ISecurityProvider?                _payloadSecurityProvider;

    /// <summary>
    /// Random GUID text sent in the RSVP; the client accepted on the payload listener must send it
    /// back exactly.
    /// </summary>
    private string                            _payloadConnectionValidation;

    /// <summary>
    /// Set only once the muxer has started; volatile because the control monitor thread reads it to
    /// decide whether its exit counts as a failure.
    /// </summary>
    private volatile bool                     _isInitialized  = false;

    /// <summary>
    /// Set by Shutdown so errors caused by the deliberate teardown are not reported to the
    /// listener.
    /// </summary>
    private bool                              _isShuttingDown = false;

    /// <summary>
    /// Guarded by lock(this); makes Destroy idempotent and lets only the first failure or
    /// interruption notify the listener.
    /// </summary>
    private bool                              _isDestroyed    = false;

#endregion
    
#region Constructors

    /// <summary>
    /// Only stores its arguments and takes an index; nothing touches the network until Start.
    /// </summary>
    public Connection(TcpClient client, X509Certificate2? trustedCertificate, IConnectionEventListener eventListener)
    {
        _client             = client;
        _trustedCertificate = trustedCertificate;
        _eventListener      = eventListener;
        Index               = _currentIndex++;
    }

#endregion

    /// <summary>
    /// Returns true once the threads run and the handshake has been attempted. The handshake's own
    /// result is not checked. Any exception, including a security negotiation that outlasts the
    /// 60-second read timeout, is logged, sent as telemetry and routed through OnConnectionFailed,
    /// and the method then returns false.
    /// </summary>
    public bool Start()
    {
        try
        {
            Logging.Log($"{this}: Starting connection with peer {_client.Client.RemoteEndPoint}");
            NetworkStream stream = _client.GetStream();
            
            _eventListener.OnAuthenticating(this);
            
            // Give the remote end 60 seconds to initialize the security stream
            stream.ReadTimeout = 60000;

            _securityProvider = new SecurityProvider(_trustedCertificate);
            _securityProvider.InitializeSecurityOnStream(stream);
            
            // Connection is ready for use
            stream.ReadTimeout = -1; // Infinite
            // From here on, the stream handed back by the provider, not the raw NetworkStream,
            // carries all control traffic.
            _controlStream = _securityProvider.GetStream();
            
            // Start off the control write lock as unlocked
            _controlWriteLock = new EventWaitHandle(false, EventResetMode.AutoReset);
            // Left unsignalled, the first WaitOne in WriteCommandToControl would block forever.
            _controlWriteLock.Set();

            // Seeds the activity time before the watchdog starts; otherwise it would measure from
            // DateTime's default value and time out at once.
            RegisterActivity();
            
            StartControlPing();
            StartControlWatchdog();
            StartControlMonitor();
            
            // Sent after the monitor is running, so replies from the peer already have a reader.
            RespondToHandshake();
            
            return true;
        }
        catch (Exception anyException)
        {
            // GetBaseException unwraps to the innermost exception, so log and telemetry show the
            // root cause rather than a wrapper.
            Exception                            fatalException = anyException.GetBaseException();
            Logging.Log($"{this}: Failed to start. {fatalException}");
            Analytics.Client.SendEvent(SystemMigration.Analytics.Event.ForError(ErrorSeverity.Developer, fatalException));
            OnConnectionFailed();
        }
        
        return false;
    }

    /// <summary>
    /// Marks the teardown as intentional first, so reader and watchdog threads that then hit closed
    /// streams return quietly instead of reporting failure or interruption.
    /// </summary>
    public void Shutdown()
    {
        Logging.Log($"{this}: Shutting down connection");
        
        _isShuttingDown = true;
        Destroy();
    }

    private void OnConnectionFailed()
    {
        if(_isShuttingDown)
            return;

        // A failure that closes the control stream is seen again by the control monitor: only the
        // first reports it.
        lock(this)
        {
            if(_isDestroyed)
                return;

            Logging.Log($"{this}: Connection failed");
            Destroy();
        }
        // Raised after the lock is released, so listener code does not run while this connection
        // is locked.
        _eventListener.OnFailed(this);
    }

    private void OnConnectionInterrupted()
    {
        if(_isShuttingDown)
            return;

        // The watchdog and the muxer's reader can both see one interruption: only the first reports it.
        lock(this)
        {
            if(_isDestroyed)
                return;

            Logging.Log($"{this}: Connection interrupted");
            Destroy();
        }
        _eventListener.OnInterrupted(this);
    }

    private void RegisterActivity()
    {
        _lastTickle = DateTime.Now;
    }

#region Control / Discovery

    /// <summary>
    /// Values are the 32-bit command ids on the wire; an id not listed here still casts and reaches
    /// the monitor's default branch.
    /// </summary>
    private enum ControlCommand
    {
        Unknown  = 0x0,
        Ping     = 0x1,
        
        // Diagnostic for internal use
        Benchmark = 0x2,
        
        // Payload Channel
        OpenPayloadChannel = 0x3,
        RsvpPayloadChannel = 0x4,
        
        // Setup for Migration
        Handshake = 0x5,
        
        // Authentication
        Password  = 0x6,
    };

    /// <summary>
    /// Header of every control frame; BinaryWriter and BinaryReader always use little-endian, so
    /// each field is four little-endian bytes.
    /// </summary>
    private struct ControlPacket
    {
        public uint CommandId;
        public uint PayloadSize;
    };

    private void StartControlPing()
    {
        Thread thread = new Thread(ControlPing)
                        {
                            Name = $"{this} Ping"
                        };
        thread.Start();
    }

    /// <summary>
    /// Sends an empty Ping every PingInterval seconds. A failed write is only logged. The loop ends
    /// only when Destroy nulls the control stream, so the thread can outlive teardown by up to one
    /// interval.
    /// </summary>
    private void ControlPing()
    {
        Logging.Log($"{this}: Control ping starting...");

        while(_controlStream != null)
        {
            if(!WriteCommandToControl(ControlCommand.Ping, null))
            {
                Logging.Log($"{this}: Failed to send ping!");
            }

            Thread.Sleep(TimeSpan.FromSeconds(PingInterval));
        }

        Logging.Log($"{this}: Control ping exiting...");
    }

    /// <summary>
    /// Returns false only when writing throws; delivery to the peer is not confirmed. Example: a
    /// 40-byte payload goes out as the id, the value 40 and the 40 bytes, 48 bytes in all.
    /// </summary>
    private bool WriteCommandToControl(ControlCommand command, byte[]? payload)
    {
        ControlPacket packet = new ControlPacket
                               {
                                   CommandId   = (uint) command,
                                   PayloadSize = (uint) (payload != null ? payload.Length : 0)
                               };

        // Blocks while another thread is mid-frame; released in finally, so a throwing write
        // cannot leave the handle taken.
        _controlWriteLock.WaitOne();

        try
        {
            using BinaryWriter controlWriter = new BinaryWriter(_controlStream, Encoding.UTF8, leaveOpen: true);
            // leaveOpen stops disposal of the writer from closing the shared control stream.
            controlWriter.Write(packet.CommandId);
            controlWriter.Write(packet.PayloadSize);
            
            if(payload != null)
                controlWriter.Write(payload);
        }
        catch(Exception anyException)
        {
            Logging.Log($"Failed to write command to control: {anyException}");
            return false;
        }
        finally
        {
            _controlWriteLock.Set();
        }

        // Pings stay out of the log because one goes out every few seconds.
        if(command != ControlCommand.Ping)
            Logging.Log($"{this}: Sent control command: {command}");

        return true;
    }

    private void StartControlMonitor()
    {
        Thread thread = new Thread(ControlMonitor)
                        {
                            Name = $"{this} Control Monitor"
                        };
        thread.Start();
    }
    /// <summary>
    /// Reads frames until a read fails or an unauthorized command arrives. If the payload channel
    /// is not yet up when the loop ends, the exit is reported as a failure; afterwards a dropped
    /// link is left to the watchdog or the muxer to report as an interruption.
    /// </summary>
    private void ControlMonitor()
    {
        Logging.Log($"{this}: Control monitor starting...");

        while(true)
        {
            if(!ReadCommandFromControl(out ControlCommand command, out byte[]? payload))
                break;

            // Breaking ends the monitor; with _isInitialized still false, the connection is then
            // failed and destroyed.
            if(!_connectionAuthorized && command != ControlCommand.Ping && command != ControlCommand.Password)
            {
                // Received command when connection has not be authorized. Potential rogue connection.
                Logging.Log("Received control command when the connection hasn't been authorized");
                break;
            }

            if(command != ControlCommand.Ping)
                Logging.Log($"{this}: Received control command: {command}");
            
            switch(command)
            {
                case ControlCommand.Ping:
                    // Received pings are the activity the watchdog looks for.
                    RegisterActivity();
                    break;

                case ControlCommand.Handshake:
                    // We don't do anything here at the moment...
                    break;

                case ControlCommand.Benchmark:
                    Logging.Log($"{this}: Received sample of length {payload.Length} from client");

                    // Echoes the received bytes back unchanged.
                    if(WriteCommandToControl(ControlCommand.Benchmark, payload))
                        Logging.Log($"{this}: Returned sample to client");
                    else
                        Logging.Log($"{this}: Failed to return sample to client");

                    // Activity is refreshed before _sampling is cleared, because the watchdog
                    // resumes its timeout check as soon as the flag drops.
                    RegisterActivity();

                    _sampling = false;

                    _eventListener.OnBenchmarkingFinished(this);
                    
                    // A zero elapsed time yields an infinite sample and an empty payload yields
                    // zero or NaN; only a positive finite speed passes.
                    if(_sample > 0 && !double.IsInfinity(_sample))
                    {
                        try
                        {
                            Analytics.Client.SendEvent(SystemMigration.Analytics.Event.ForBenchmarkSpeed(_sample));
                        }
                        catch(Exception e)
                        {
                            Logging.Log($"{this}: Failed to send benchmark telemetry: {e.Message}");
                        }
                    }

                    break;

                case ControlCommand.OpenPayloadChannel:
                    // Runs on its own thread because accepting the payload connection blocks, and
                    // the monitor must keep reading pings meanwhile.
                    Thread thread = new Thread(OpenPayloadChannel)
                                    {
                                        Name = $"{this} Open Payload Channel"
                                    };
                    thread.Start(_controlStream);

                    break;

                case ControlCommand.RsvpPayloadChannel:
                    // Not for us...
                    break;

                case ControlCommand.Password:
                    // Receiving a Password frame is what authorizes the link. Its payload is used
                    // only to extract an OSVersion string for telemetry, and parse errors are
                    // logged without affecting authorization.
                    _connectionAuthorized = true;
                    
                    if(payload != null && payload.Length > 0)
                    {
                        try
                        {
                            object? root = PListDeserialization.Deserialize(payload);
                            if(root is Dictionary<object, object?> passDict &&
                               passDict.TryGetValue("OSVersion", out object? osVersionValue) &&
                               osVersionValue is string osVersion &&
                               !string.IsNullOrEmpty(osVersion))
                            {
                                Analytics.Client.SendEvent(SystemMigration.Analytics.Event.ForTargetMacOsVersion(osVersion));
                            }
                            else
                            {
                                Logging.Log($"{this}: Password payload missing/invalid OSVersion (type={root?.GetType().Name ?? "null"})");
                            }
                        }
                        catch(Exception anyException)
                        {
                            Logging.Log($"{this}: Failed to parse Password payload for telemetry: {anyException.Message}");
                        }
                    }

                    break;

                default:
                    Logging.Log($"{this}: Received unknown control command: {command}");
                    break;
            }
        }

        if(!_isInitialized)
        {
            Logging.Log($"{this}: {nameof(ReadCommandFromControl)} failed during initialization");
            OnConnectionFailed();
        }

        Logging.Log($"{this}: Control monitor exiting...");
    }

    /// <summary>
    /// Sends a plist with an empty InterfaceMap and RemoteInterfaceType 1 as the Handshake; returns
    /// false if serialization yields null or the write fails.
    /// </summary>
    private bool RespondToHandshake()
    {
        Dictionary<string, object?> payload = new Dictionary<string, object?>
                                              {
                                                  ["InterfaceMap"] = new Dictionary<string, object?>(),
                                                  ["RemoteInterfaceType"] = 1
                                              };
        byte[]? rawData = PListSerialization.SerializeToBytes(payload);
        if(rawData == null)
        {
            Logging.Log($"{this}: Failed to serialize local address/if map!");
            return false;
        }
        
        return WriteCommandToControl(ControlCommand.Handshake, rawData);
    }

    // payload is only valid if return value is true
    private bool ReadCommandFromControl(out ControlCommand command, out byte[]? payload)
    {
        try
        {
            using BinaryReader controlReader = new BinaryReader(_controlStream, Encoding.UTF8, leaveOpen: true);
            // Reads block with no timeout; a closed stream or short header throws into the outer
            // catch, which returns Unknown.
            command = (ControlCommand) controlReader.ReadUInt32();
            uint payloadSize = controlReader.ReadUInt32();

            // If this is a benchmark request, sample read performance
            Stopwatch sampleStopwatch = new Stopwatch();
            // Timing starts after the 8-byte header, so the sample covers only payload bytes.
            if(command == ControlCommand.Benchmark)
            {
                // Set before reading, so the watchdog stops timing out while a large benchmark
                // payload holds this thread and no pings can be processed.
                _sampling = true;
                _eventListener.OnBenchmarkingStarted(this);

                Logging.Log($"{this}: Benchmarking");
                sampleStopwatch.Start();
            }

            if(payloadSize > 0)
            {
                // Buffers the whole payload at the size the peer declared.
                byte[] tempPayload = new byte[payloadSize];
                int offset = 0;

                double lastPercent  = 0;

                bool poorNetworkReported = false;

                while(offset < payloadSize)
                {
                    int bytesRead;

                    try
                    {
                        // Reads at most 512 KiB per call, and Read may return fewer, so the loop
                        // advances by what came back. Example: 1,200,000 bytes takes at least
                        // three reads: 524288, 524288, 151424.
                        bytesRead = _controlStream.Read(tempPayload, offset,
                                                        (int) Math.Min(524288L, payloadSize - offset));
                    }
                    catch(Exception anyException)
                    {
                        Logging.Log($"Failed to read command payload from control: {anyException}");
                        payload = null;
                        return false;
                    }

                    // A zero-byte read means the peer closed the stream mid-payload.
                    if(bytesRead == 0)
                    {
                        Logging.Log("Failed to read command payload from control: end of stream");
                        payload = null;
                        return false;
                    }

                    offset += bytesRead;

                    // Don't send stats when _sampling isn't set
                    if(!_sampling)
                        continue;

                    // Fractional progress
                    double percent = Math.Round((double)offset / payloadSize * 100);

                    // Progress is reported only when the rounded percent has moved by at least one
                    // point or reached 100. Example: a 10,000-byte payload read as 3,000 then
                    // 7,000 bytes reports 30 then 100.
                    if(percent - lastPercent >= 1.0 || Math.Abs(percent - 100.0) < 0.01)
                    {
                        _eventListener.OnBenchmarkingProgress(this, percent);
                        lastPercent = percent;
                    }

                    double elapsedSeconds = sampleStopwatch.Elapsed.TotalSeconds;

                    // After 15 seconds, one poor-network event is sent per payload with the rate
                    // so far; 30 MiB read in 15 s reports 2.00 MB/s.
                    if(elapsedSeconds >= 15 && !poorNetworkReported)
                    {
                        double bytesPerSecond = offset / elapsedSeconds;
                        Analytics.Client.SendEvent(SystemMigration.Analytics.Event.ForError(ErrorSeverity.Developer,
                                                                            $"Poor network quality detected. Transfer Rate={bytesPerSecond / 1024 / 1024:N2} MB/s"));
                        poorNetworkReported = true;
                    }
                }

                payload = tempPayload;
            }
            else
            {
                payload = null;
            }

            if(_sampling)
            {
                // Mebibytes per second over the payload read; 10,485,760 bytes in 2 s gives 5.0.
                // Activity is refreshed because the read may have outlasted the ping timeout.
                _sample = payloadSize / 1024.0 / 1024.0 / sampleStopwatch.Elapsed.TotalSeconds;
                RegisterActivity();
            }

            return true;
        }
        catch(Exception anyException)
        {
            Logging.Log($"Failed to read command from control: {anyException}");
            command = ControlCommand.Unknown;
            payload = null;
            return false;
        }
    }

    private void StartControlWatchdog()
    {
        Thread thread = new Thread(ControlWatchdog)
                        {
                            Name = $"{this} Control Watchdog"
                        };
        thread.Start(_controlStream);
    }

    /// <summary>
    /// Checks once a second. During a benchmark it only sleeps; otherwise it logs past PingInterval
    /// + 2 seconds (5), and past PingTimeout (20) it raises an interruption and stops.
    /// </summary>
    private void ControlWatchdog(object obj)
    {
        Logging.Log($"{this}: Control watchdog starting...");

        while(_controlStream != null)
        {
            double secondsSinceLastActivity = _SecondsSinceLastActivity();

            if(_sampling)
            {
                Thread.Sleep(1000);
                continue;
            }

            if(secondsSinceLastActivity > PingTimeout)
            {
                Logging.Log($"{this}: timed out after {secondsSinceLastActivity:N0} seconds");
                OnConnectionInterrupted();
                break;
            }

            if(secondsSinceLastActivity > PingInterval + 2)
            {
                Logging.Log($"{this}: No ping in {secondsSinceLastActivity:N0} seconds...");
            }

            Thread.Sleep(1000);
        }

        Logging.Log($"{this}: Control watchdog exiting...");
    }

    private double _SecondsSinceLastActivity()
    {
        return (DateTime.Now - _lastTickle).TotalSeconds;
    }

#endregion

#region Payload

    /// <summary>
    /// Listens on an ephemeral port on all interfaces and sends the port and a fresh GUID to the
    /// peer as RsvpPayloadChannel, then waits for one connection. That connection must send an
    /// 8-byte length and the GUID as UTF-8 before security is negotiated on it. A mismatch stops
    /// the listener and returns without reporting anything, while any exception fails the whole
    /// connection.
    /// </summary>
    private void OpenPayloadChannel(object obj)
    {
        Logging.Log($"{this}: Attempting to open payload channel");

        try
        {
            _payloadChannelTcpListener = new TcpListener(IPAddress.Any, 0);
            _payloadChannelTcpListener.Start();
            
            int port = ((IPEndPoint) _payloadChannelTcpListener.LocalEndpoint).Port;

            _payloadConnectionValidation = Guid.NewGuid().ToString();

            var payload = new Dictionary<string, object?>
                          {
                              ["Port"]     = port,
                              ["Validate"] = _payloadConnectionValidation
                          };
            byte[]? rawData = PListSerialization.SerializeToBytes(payload);
            
            if(rawData == null)
            {
                Logging.Log($"{this}: Failed to form RSVP data for client!");
                return;
            }

            WriteCommandToControl(ControlCommand.RsvpPayloadChannel, rawData);

            // Blocks until a client connects; Destroy stopping the listener ends this wait with an
            // exception that lands in the catch below.
            TcpClient payloadChannelClient = _payloadChannelTcpListener.AcceptTcpClient();
            
            Logging.Log($"{this}: TCP client accepted on payload channel: {payloadChannelClient.Client.RemoteEndPoint}");

            // Read the size of the payload
            string  remoteValidation = null;
            byte[]  validationBytes = null;
            //8 byte size
            ulong payloadSize  = 0;
            // Marshal.SizeOf of a ulong is 8, so the length prefix is eight bytes, decoded by
            // BitConverter in the machine's byte order.
            byte[] payloadSizeBuffer       = new byte[Marshal.SizeOf(payloadSize)];
            payloadChannelClient.GetStream().ReadExactly(payloadSizeBuffer, 0, Marshal.SizeOf(payloadSize));
            //read payload size
            payloadSize = BitConverter.ToUInt64(payloadSizeBuffer, 0);
            //Read the payload
            validationBytes = new byte[payloadSize];

            // ReadExactly throws if the stream ends early, which the catch turns into a connection
            // failure.
            payloadChannelClient.GetStream().ReadExactly(validationBytes, 0, (int)payloadSize);
            
            //convert payload to string
            remoteValidation = Encoding.UTF8.GetString(validationBytes, 0, validationBytes.Length);

            // string.Equals compares ordinally, so every character must match, case included.
            if(!_payloadConnectionValidation.Equals(remoteValidation))
            {
                Logging.Log($"{this}: Failed to validate incoming payload connection.");
                Analytics.Client.SendEvent(SystemMigration.Analytics.Event.ForError(ErrorSeverity.Warning,
                                                                    $"OpenPayloadChannel: Failed to open payload channel. Incoming connection could not be validated."));
                _payloadChannelTcpListener.Stop();
            }
            else
            {
                Logging.Log($"{this}: Validated incoming payload connection.");
                
                _payloadSecurityProvider = new SecurityProvider(_trustedCertificate);
                _payloadSecurityProvider.InitializeSecurityOnStream(payloadChannelClient.GetStream());
                // The muxer runs over the secured payload stream; Destroy unsubscribes both
                // handlers attached here.
                _muxer                   = new Muxer(_payloadSecurityProvider);
                _muxer.NewIncomingStreamEvent += MuxerNewIncomingStreamEvent;
                _muxer.InterruptedEvent       += MuxerInterruptedEvent;

                if(!_muxer.Start())
                {
                    _muxer = null;
                    throw new Exception("Failed to initialize muxer.");
                }

                // Initialized before the listener hears of it: a link dropped right after is then an
                // interruption, not a failure during initialization.
                _isInitialized = true;
                _eventListener.OnConnected(this);
            }
        }
        catch(Exception anyException)
        {
            // Undoes partial setup, then fails the connection; after Shutdown or Destroy,
            // OnConnectionFailed returns without reporting.
            _payloadChannelTcpListener?.Stop();
            _payloadSecurityProvider = null;
            Logging.Log($"Failed to open payload channel. {anyException}");
            OnConnectionFailed();
        }
    }

#endregion

    /// <summary>
    /// Last benchmark speed in MiB/s, or 0 until a benchmark payload has been read.
    /// </summary>
    public double Sample()
    {
        return _sample;
    }

    /// <summary>
    /// Each new muxer stream is handled on the thread pool, so this event handler returns at once.
    /// </summary>
    private void MuxerNewIncomingStreamEvent(Muxer muxer, IMuxerStream stream)
    {
        Logging.LogV($"{this}: new stream: {stream.Id}");

        ThreadPool.QueueUserWorkItem(_ =>
                                         ProcessAction(stream));
    }

#region Actions

    /// <summary>
    /// Reads one action from the stream and answers it. An unknown action is answered, then
    /// reported as a fatal error. A DelegateAction is acknowledged before the listener receives its
    /// status update, and the states CompletedSuccessfully, CompletedWithIssues and Failed also
    /// raise OnMigrationCompleted. Any other action just writes its result. Exceptions are logged
    /// and sent as telemetry, never rethrown.
    /// </summary>
    private void ProcessAction(IMuxerStream stream)
    {
        Logging.LogV($"{this}: ProcessAction running...");

        try
        {
            Action? action = Action.FromStream(stream);
            
            Logging.LogV($"{this}: < {action.GetType()} on stream {stream.Id}");

            // Make sure this is an action we actually support
            if(action is UnknownAction)
            {
                action.SendResultOnStream(stream);
                
                Logging.Log($"{this}: Unknown action; shutting down");
                _eventListener.OnFatalError(this, Strings.GENERIC_PROBLEM, "Unknown action");
                return;
            }

            // Handle action on our end...
            if(action is DelegateAction delegateAction)
            {
                MigrationStatusUpdate statusUpdate = MigrationStatusUpdate.FromDictionary(delegateAction.Dictionary);
                
                action.SendResultOnStream(stream);
                
                _eventListener.OnStatusUpdated(this, statusUpdate);

                switch(statusUpdate.State)
                {
                    case MigrationState.CompletedSuccessfully:
                    case MigrationState.CompletedWithIssues:
                    case MigrationState.Failed:
                        _eventListener.OnMigrationCompleted(this);
                        break;
                }

                return;
            }

            // Handle simple action - Let the other end handle it...
            long bytesWritten = action.SendResultOnStream(stream);
            Logging.LogV($"{this}: << {action.GetType()} {bytesWritten}b on stream {stream.Id}");
        }
        catch(Exception anyException)
        {
            Analytics.Client.SendEvent(SystemMigration.Analytics.Event.ForError(ErrorSeverity.Developer, anyException));
            Logging.Log($"{this}: Exception processing action: {anyException}");
        }

        Logging.LogV($"{this}: ProcessAction exiting...");
    }

#endregion

    /// <summary>
    /// Takes the same once-only interruption path as a watchdog timeout.
    /// </summary>
    private void MuxerInterruptedEvent(Muxer muxer)
    {
        Logging.Log($"{this}: Muxer interrupted!");
        OnConnectionInterrupted();
    }

    /// <summary>
    /// Under lock(this), closes the client, secured control stream, listener and payload stream,
    /// and detaches the muxer handlers; _isDestroyed makes repeat calls do nothing. Nulling
    /// _controlStream ends the ping and watchdog loops at their next check.
    /// </summary>
    private void Destroy()
    {
        lock(this)
        {
            if(_isDestroyed)
                return;
            
            Logging.Log($"{this}: Destroying...");

            _client?.Close();
            _client = null;

            _securityProvider?.GetStream()
                             ?.Close();
            _securityProvider = null;

            _controlStream?.Close();
            _controlStream = null;

            _payloadChannelTcpListener?.Stop();
            _payloadChannelTcpListener = null;

            _payloadSecurityProvider?.GetStream()
                                    ?.Close();
            _payloadSecurityProvider = null;

            if(_muxer != null)
            {
                _muxer.InterruptedEvent       -= MuxerInterruptedEvent;
                _muxer.NewIncomingStreamEvent -= MuxerNewIncomingStreamEvent;

                _muxer = null;
            }

            _isDestroyed = true;
        }
    }

    public override string ToString()
    {
        return $"{nameof(Connection)} #{Index}";
    }
}

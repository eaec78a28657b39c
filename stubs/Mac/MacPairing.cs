// Stand-in for the Mac's side of pairing: it comes into Bluetooth LE range of this machine (the
// Bluetooth stand-in) with BluetoothServer's migration service and advertises it; it answers the
// pairing handshake over the handshake characteristic as PairingHandshakeController describes it, the
// SRP server with its code as the password: the right code gets its certificate and hotspot, a wrong
// one the InvalidCredentials error frame. It takes the 2.4 GHz option, and once paired raises its
// hotspot (a Migration_xxxxxxxx WPA2 network) in the WLAN stand-in.
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SMNativeUtils;
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader.Security;
using SystemMigration.Core.AutoLoader.Security.Srp;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using static SystemMigration.Core.AutoLoader.Security.PairingHandshakeController;

namespace Mac;

public class MacPairing : IDisposable
{
    /// <summary>The 1024-bit group of RFC 5054: a safe prime, generator 2.</summary>
    private static readonly BigInteger Prime = ("EEAF0AB9ADB38DD69C33F80AFA8FC5E86072618775FF3C0B9EA2314C9C256576D674DF7496EA81D3383B4813D692C6E0E0D5D8E2"
        + "50B98BE48E495C1D6089DAD15DC7D7B46154D6B6CE8EF4AD69B15D4982559B297BCF1885C529F566660E57EC68EDBC3C05726CC02FD4CBF4976EAA9AFD5138FE8376435B9FC61D2FC0EB06E3").ToSrpInteger();
    private static readonly BigInteger Generator = 2;

    private readonly string _code;
    private readonly BluetoothLEPeripheral _peripheral;
    private readonly GattCharacteristic _handshake;
    private readonly MemoryStream _received = new();
    private KeyExchangeServerData? _serverData;
    private BigInteger _verifier, _secret, _clientEphemeral;

    /// <param name="code">The code the Mac shows, which the user types on the PC.</param>
    public MacPairing(ulong bluetoothAddress, string code)
    {
        _code = code;
        _peripheral = new BluetoothLEPeripheral(bluetoothAddress);
        _peripheral.Advertisement.LocalName = "Mac";
        _peripheral.Advertisement.ServiceUuids.Add(BluetoothServer.MigrationServiceUuid);
        _handshake = _peripheral.AddCharacteristic(BluetoothServer.MigrationServiceUuid, BluetoothServer.HandshakeCharacteristicUuid, OnHandshakeWritten);
        _peripheral.AddCharacteristic(BluetoothServer.MigrationServiceUuid, BluetoothServer.OptionsCharacteristicUuid, value => Use2GHz = value[0] == 1);
        _peripheral.StartAdvertising();
    }

    /// <summary>The Mac's certificate with its key, as its client presents it to the server.</summary>
    public X509Certificate2 Certificate { get; } = SecurityUtil.CreateSelfSignedCertificate("CN=Mac stand-in");

    public string Ssid { get; } = "Migration_" + RandomNumberGenerator.GetHexString(8, lowercase: true);

    public string Password { get; } = RandomNumberGenerator.GetHexString(16, lowercase: true);

    public bool Use2GHz { get; private set; }

    /// <summary>False: the Mac takes the PC's writes and answers nothing.</summary>
    public bool Answers { get; set; } = true;

    /// <summary>The PC's certificate, once a handshake has succeeded.</summary>
    public X509Certificate2? PairedCertificate { get; private set; }

    public void Dispose()
    {
        _peripheral.Dispose();
        WlanUtil.LowerNetwork(Ssid);
    }

    private void OnHandshakeWritten(byte[] value)
    {
        lock (_received)
        {
            if (!Answers) return;
            _received.Write(value);
            while (TakeFrame() is { } frame) Answer(frame);
        }
    }

    private HandshakeFrame? TakeFrame()
    {
        var bytes = _received.ToArray();
        if (bytes.Length < 5 || bytes.Length < 5 + BitConverter.ToInt32(bytes, 1)) return null;

        var input = new MemoryStream(bytes);
        var frame = HandshakeFrame.ReadFromStream(input);
        _received.SetLength(0);
        _received.Write(bytes, (int)input.Position, bytes.Length - (int)input.Position);
        return frame;
    }

    private void Answer(HandshakeFrame frame)
    {
        switch (frame.Type)
        {
            case FrameType.ClientHello when frame.Data is [ProtocolVersion]:
                // v = g^x; B = k*v + g^b
                var salt = new BigInteger(RandomNumberGenerator.GetBytes(16), isUnsigned: true);
                _verifier = BigInteger.ModPow(Generator, Srp6a.PrivateKey(salt, _code), Prime);
                _secret = new BigInteger(RandomNumberGenerator.GetBytes(32), isUnsigned: true);
                var serverEphemeral = (Srp6a.Multiplier(Prime, Generator) * _verifier + BigInteger.ModPow(Generator, _secret, Prime)) % Prime;
                _serverData = new KeyExchangeServerData { Prime = Prime, Generator = Generator, Salt = salt, ServerEphemeral = serverEphemeral };
                Send(FrameType.KeyExchange, Encoding.UTF8.GetBytes(string.Join("\n", new[] { Prime, Generator, salt, serverEphemeral }.Select(m => m.ToHexString()))));
                break;
            case FrameType.ClientHello:
                Refuse(ErrorCode.UnsupportedProtocolVersion);
                break;
            case FrameType.KeyExchange when _serverData != null:
                _clientEphemeral = new StreamReader(new MemoryStream(frame.Data)).ReadLine().ToSrpInteger();
                break;
            case FrameType.CertificateExchange when _serverData != null && !_clientEphemeral.IsZero:
                // S = (A * v^u)^b
                var scrambler = Srp6a.Scrambler(Prime, _clientEphemeral, _serverData.ServerEphemeral);
                var sessionKey = Srp6a.SessionKey(BigInteger.ModPow(_clientEphemeral * BigInteger.ModPow(_verifier, scrambler, Prime) % Prime, _secret, Prime));
                var clientProof = Srp6a.ClientProof(_serverData, _clientEphemeral, sessionKey);
                if (!frame.Data.AsSpan(0, Math.Min(ProofLength, frame.Data.Length)).SequenceEqual(clientProof))
                {
                    Refuse(ErrorCode.InvalidCredentials);
                    break;
                }

                PairedCertificate = X509CertificateLoader.LoadCertificate((byte[])Open(sessionKey, frame.Data[ProofLength..])[CertificateKey]);
                var hotspot = new Dictionary<string, object> { [CertificateKey] = Certificate.RawData, [SsidKey] = Ssid, [PasswordKey] = Password };
                Send(FrameType.CertificateExchange, [.. Srp6a.ServerProof(_clientEphemeral, clientProof, sessionKey), .. Seal(sessionKey, hotspot)]);
                WlanUtil.RaiseNetwork(Ssid, Password);
                Reset();
                break;
            case FrameType.Abort:
                Reset();
                break;
            default:
                Refuse(ErrorCode.UnexpectedFrame);
                break;
        }
    }

    private void Refuse(ErrorCode code)
    {
        Send(FrameType.Error, [(byte)code]);
        Reset();
    }

    private void Reset()
    {
        _serverData = null;
        _clientEphemeral = BigInteger.Zero;
    }

    /// <summary>As indications of at most 512 bytes, in order.</summary>
    private void Send(FrameType type, byte[] data)
    {
        using var frame = new MemoryStream();
        HandshakeFrame.WriteToStream(frame, type, data);
        foreach (var chunk in frame.ToArray().Chunk(512)) _handshake.Indicate(chunk);
    }
}

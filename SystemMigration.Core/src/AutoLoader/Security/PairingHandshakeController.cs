using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DrasaZa;
using SystemMigration.Core.AutoLoader.Security.Srp;

namespace SystemMigration.Core.AutoLoader.Security;

/// <summary>
/// What pairing gives: the certificate the Mac's client will present to the server, and the
/// Mac's hotspot.
/// </summary>
public class PairingHandshakeResult
{
    public X509Certificate2 RemoteCertificate { get; init; }

    public AccessPointCredentials AccessPointCredentials { get; init; }
}

/// <summary>
/// The pairing handshake, the PC's side, as HandshakeFrames over the Bluetooth connection. The PC is
/// the SRP client; its password is the code the user typed.
/// <code>
///   PC  -> Mac  ClientHello          [1] (the protocol version)
///   Mac -> PC   KeyExchange          KeyExchangeServerData: N, g, salt, B
///   PC  -> Mac  KeyExchange          KeyExchangeClientData: A
///   PC  -> Mac  CertificateExchange  M1 | sealed {Certificate: the PC's session certificate (DER)}
///   Mac -> PC   CertificateExchange  M2 | sealed {Certificate: the Mac's (DER), SSID, Password: its hotspot}
/// </code>
/// A side that refuses sends Error [ErrorCode]: InvalidCredentials for a wrong M1, UnexpectedFrame for a
/// frame out of turn, UnsupportedProtocolVersion for another version. The PC sends Abort when it gives up.
/// Chosen here, where the tree leaves it open: SRP-6a as Srp6a computes it (SHA-256; M1 and M2 of
/// RFC 2945, 32 bytes each); "sealed" is AES-256-GCM under the key HKDF-SHA256(K, info "pairing"),
/// written as nonce (12 bytes) | tag (16) | ciphertext, over an XML plist.
/// </summary>
public class PairingHandshakeController
{
    public const string CertificateKey = "Certificate";
    public const string SsidKey = "SSID";
    public const string PasswordKey = "Password";
    public const byte ProtocolVersion = 1;
    public const int ProofLength = 32;

    private const int NonceLength = 12;
    private const int TagLength = 16;

    private readonly BluetoothConnection _connection;
    private readonly SrpClient _srpClient;
    private readonly Stream _input;

    public PairingHandshakeController(BluetoothConnection connection, SrpClient srpClient)
    {
        _connection = connection;
        _srpClient = srpClient;
        _input = new ConnectionStream(connection);
    }

    /// <summary>
    /// Hands the Mac the local certificate and returns its certificate and hotspot. Throws
    /// PairingHandshakeException: IncorrectPin when the proofs disagree, Network when the link fails
    /// or the Mac stops answering (the connection's read timeout), Generic for the rest.
    /// </summary>
    public async Task<PairingHandshakeResult> PerformHandshakeAsync(X509Certificate2 localCertificate, CancellationToken cancellationToken)
    {
        try
        {
            await SendAsync(FrameType.ClientHello, [ProtocolVersion]);

            var serverData = KeyExchangeServerData.Deserialize(await ReceiveAsync(FrameType.KeyExchange, cancellationToken));
            await SendAsync(FrameType.KeyExchange, _srpClient.ComputeKeyExchange(serverData).Serialize());

            var certificate = new Dictionary<string, object> { [CertificateKey] = localCertificate.RawData };
            await SendAsync(FrameType.CertificateExchange, [.. _srpClient.ClientProof, .. Seal(_srpClient.SessionKey, certificate)]);

            var reply = await ReceiveAsync(FrameType.CertificateExchange, cancellationToken);
            if (reply.Length < ProofLength || !_srpClient.VerifyServerProof(reply[..ProofLength]))
            {
                throw new PairingHandshakeException(PairingHandshakeError.IncorrectPin, "The Mac's proof does not match the code");
            }

            var payload = Open(_srpClient.SessionKey, reply[ProofLength..]);

            return new PairingHandshakeResult
            {
                RemoteCertificate = X509CertificateLoader.LoadCertificate((byte[])payload[CertificateKey]),
                AccessPointCredentials = new AccessPointCredentials
                {
                    Ssid = (string)payload[SsidKey],
                    Password = (string)payload[PasswordKey]
                }
            };
        }
        catch (PairingHandshakeException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            await TryAbortAsync();
            throw;
        }
        catch (Exception e)
        {
            await TryAbortAsync();

            var error = e is TimeoutException or IOException or PairingException ? PairingHandshakeError.Network : PairingHandshakeError.Generic;
            throw new PairingHandshakeException(error, $"Pairing handshake failed: {e.Message}", e);
        }
    }

    public static byte[] Seal(byte[] sessionKey, Dictionary<string, object> payload)
    {
        var plaintext = PListSerialization.SerializeToBytes(payload);
        var sealedData = new byte[NonceLength + TagLength + plaintext.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, NonceLength));

        using var cipher = new AesGcm(CipherKey(sessionKey), TagLength);
        cipher.Encrypt(sealedData.AsSpan(0, NonceLength), plaintext, sealedData.AsSpan(NonceLength + TagLength), sealedData.AsSpan(NonceLength, TagLength));

        return sealedData;
    }

    /// <summary>
    /// Throws CryptographicException when the data were not sealed under the same session key.
    /// </summary>
    public static Dictionary<string, object> Open(byte[] sessionKey, byte[] sealedData)
    {
        var plaintext = new byte[sealedData.Length - NonceLength - TagLength];

        using var cipher = new AesGcm(CipherKey(sessionKey), TagLength);
        cipher.Decrypt(sealedData.AsSpan(0, NonceLength), sealedData.AsSpan(NonceLength + TagLength), sealedData.AsSpan(NonceLength, TagLength), plaintext);

        return (Dictionary<string, object>)PListDeserialization.Deserialize(plaintext);
    }

    private static byte[] CipherKey(byte[] sessionKey)
    {
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, sessionKey, 32, info: "pairing"u8.ToArray());
    }

    private async Task<byte[]> ReceiveAsync(FrameType expected, CancellationToken cancellationToken)
    {
        var frame = await Task.Run(() => HandshakeFrame.ReadFromStream(_input), cancellationToken).WaitAsync(cancellationToken);

        if (frame.Type == expected)
        {
            return frame.Data;
        }

        if (frame.Type == FrameType.Error)
        {
            var code = frame.Data.Length > 0 ? (ErrorCode)frame.Data[0] : ErrorCode.Unknown;
            var error = code == ErrorCode.InvalidCredentials ? PairingHandshakeError.IncorrectPin : PairingHandshakeError.Generic;
            throw new PairingHandshakeException(error, $"The Mac refused the handshake: {code}");
        }

        if (frame.Type != FrameType.Abort)
        {
            await SendAsync(FrameType.Error, [(byte)ErrorCode.UnexpectedFrame]);
        }

        throw new PairingHandshakeException(PairingHandshakeError.Generic, $"Expected a {expected} frame, got {frame.Type}");
    }

    private async Task SendAsync(FrameType type, byte[] data)
    {
        using var frame = new MemoryStream();
        HandshakeFrame.WriteToStream(frame, type, data);

        await _connection.WriteAsync(frame.ToArray());
    }

    private async Task TryAbortAsync()
    {
        try
        {
            await SendAsync(FrameType.Abort, []);
        }
        catch (Exception e)
        {
            Logging.Log($"BT: could not send abort: {e.Message}");
        }
    }

    /// <summary>
    /// The connection's incoming side as a stream, for HandshakeFrame to read from.
    /// </summary>
    private sealed class ConnectionStream(BluetoothConnection connection) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => connection.Read(buffer, offset, count);

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

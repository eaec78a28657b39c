using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using DrasaZa;

namespace SystemMigration.Core.AutoLoader.Security
{
    /// <summary>
    /// Server side of TLS on a connection: presents the session certificate, requires the peer's
    /// certificate and accepts only the trusted one handed over at pairing. InitializeSecurityOnStream
    /// throws when the handshake fails or the peer's certificate is not the trusted one.
    /// </summary>
    public class SecurityProvider : ISecurityProvider
    {
        private readonly X509Certificate2 _trustedCertificate;
        private SslStream _stream;

        public SecurityProvider(X509Certificate2 trustedCertificate)
        {
            _trustedCertificate = trustedCertificate;
        }

        public void InitializeSecurityOnStream(Stream stream)
        {
            var sslStream = new SslStream(stream, false, ValidateRemoteCertificate);
            sslStream.AuthenticateAsServer(SecurityUtil.GetSessionCertificate(), true, SslProtocols.None, false);

            Logging.Log("Handshaking complete ({0})", sslStream.SslProtocol);
            _stream = sslStream;
        }

        private bool ValidateRemoteCertificate(object sender, X509Certificate remoteCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The peer's certificate is self-signed: it is trusted for being the one paired with, not
            // for its chain.
            bool trusted = _trustedCertificate != null && remoteCertificate != null &&
                           remoteCertificate.GetRawCertData().AsSpan().SequenceEqual(_trustedCertificate.RawData);
            if (!trusted)
                Logging.Log("Refused peer certificate {0}", remoteCertificate?.Subject ?? "(none)");

            return trusted;
        }

        public bool ReadData(ref byte[] bytes, int length)
        {
            try
            {
                _stream.ReadExactly(bytes, 0, length);
                return true;
            }
            catch (Exception e)
            {
                Logging.Log("ReadData exception: {0}: {1}", length, e);
                return false;
            }
        }

        public bool WriteData(ref byte[] bytes)
        {
            return WriteData(ref bytes, bytes.Length);
        }

        public bool WriteData(ref byte[] bytes, int length)
        {
            try
            {
                _stream.Write(bytes, 0, length);
                return true;
            }
            catch (Exception e)
            {
                Logging.Log("WriteData exception: {0}: {1}", length, e);
                return false;
            }
        }

        public Stream GetStream()
        {
            return _stream;
        }
    }
}

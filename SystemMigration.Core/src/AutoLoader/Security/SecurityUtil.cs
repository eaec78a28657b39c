using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SystemMigration.Core.AutoLoader.Security
{
    /// <summary>
    /// The certificate this machine presents for the session: handed to the peer during pairing and
    /// used by the server's TLS.
    /// </summary>
    public static class SecurityUtil
    {
        private static readonly object SessionCertificateLock = new object();
        private static X509Certificate2 _sessionCertificate;

        /// <summary>
        /// A self-signed certificate with its private key, made the first time it is asked for and
        /// kept for the rest of the run.
        /// </summary>
        public static X509Certificate2 GetSessionCertificate()
        {
            lock (SessionCertificateLock)
            {
                return _sessionCertificate ??= CreateSelfSignedCertificate($"CN=SystemMigration {Environment.MachineName}");
            }
        }

        public static X509Certificate2 CreateSelfSignedCertificate(string subjectName)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest(subjectName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

            // Exported and loaded again so the key can be used by the platform's TLS (an ephemeral key
            // is refused by SChannel).
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}

/*
 * Secures existing streams with TLS 1.2 or 1.3, acting as either the server or the client side of
 * the handshake. In server mode it creates one self-signed RSA certificate on first use and reuses
 * it for every later handshake. Both wrappers return the authenticated SslStream, which owns the
 * inner stream, so disposing the result also closes the inner stream.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alarmmonitor.Class;

namespace AlarmJobs
{
    internal static class TlsHelper
    {
        private static readonly object _certificateLock = new object();
        /// <summary>
        /// Holds the server certificate once it has been created; it stays null until the first
        /// server handshake and is then kept for the life of the process.
        /// </summary>
        private static X509Certificate2 _serverCertificate;

        /// <summary>
        /// Erzeugt (einmalig) ein selbstsigniertes Zertifikat für den Server-Modus.
        /// </summary>
        private static X509Certificate2 GetServerCertificate()
        {
            lock (_certificateLock)
            {
                // The check runs inside the lock, so callers that arrive at the same time before
                // the certificate exists still create it only once.
                if (_serverCertificate != null) return _serverCertificate;

                using var rsa = RSA.Create(2048);
                var req = new CertificateRequest(
                    Localization.StringTable.akW(),
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                // The validity window starts a day in the past so that a peer whose clock is
                // slightly behind still accepts the certificate, and it runs twenty years ahead.
                var cert = req.CreateSelfSigned(
                    DateTimeOffset.UtcNow.AddDays(-1),
                    DateTimeOffset.UtcNow.AddYears(20));

                // The certificate from CreateSelfSigned is tied to rsa, which is disposed when the
                // lock block ends; re-importing the PFX export gives an independent certificate
                // that keeps its own exportable private key.
                _serverCertificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
                return _serverCertificate;
            }
        }

        /// <summary>
        /// Serverseitiger TLS-Handshake (TLS 1.2/1.3).
        /// </summary>
        public static async Task<Stream> WrapServerStreamAsync(Stream innerStream, CancellationToken cancellationToken)
        {
            var sslStream = new SslStream(innerStream, leaveInnerStreamOpen: false);
            // Only TLS 1.2 and 1.3 are offered, no client certificate is requested, and no
            // revocation check is done.
            await sslStream.AuthenticateAsServerAsync(GetServerCertificate(), clientCertificateRequired: false, SslProtocols.Tls12 | SslProtocols.Tls13, checkCertificateRevocation: false).ConfigureAwait(false);
            return sslStream;
        }

        /// <summary>
        /// Clientseitiger TLS-Handshake (TLS 1.2/1.3, validiert das Zertifikat NICHT).
        /// </summary>
        public static async Task<Stream> WrapClientStreamAsync(Stream innerStream, string targetHost, CancellationToken cancellationToken)
        {
            var sslStream = new SslStream(
                innerStream,
                leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (sender, certificate, chain, errors) => true);

            var opts = new SslClientAuthenticationOptions
            {
                TargetHost = string.IsNullOrWhiteSpace(targetHost) ? Localization.StringTable.Bij() : targetHost,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            };

            await sslStream.AuthenticateAsClientAsync(opts, cancellationToken).ConfigureAwait(false);
            return sslStream;
        }
    }
}

using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using log4net;

namespace QuasaVo.RDService.Services
{
    /// <summary>
    /// Accepts a server only if its certificate passes platform checks, carries a pinned key and
    /// chains to a configured root; each rejection is logged as a warning.
    /// </summary>
    internal class PinnedCaCertificateValidationService : ICertificateValidationService
    {
        private readonly ICertificateService _certificateService;
        private readonly ILog _log;

        public PinnedCaCertificateValidationService(ICertificateService certificateService)
        {
            _certificateService = certificateService;
            _log = LogManager.GetLogger(typeof(PinnedCaCertificateValidationService));
        }

        /// <summary>
        /// Validates the SSL server certificate.
        /// </summary>
        /// <param name="sender">An object that contains state information for this
        /// validation.</param>
        /// <param name="certificate">The certificate used to authenticate the remote party.</param>
        /// <param name="chain">The chain of certificate authorities associated with the
        /// remote certificate.</param>
        /// <param name="sslpolicyerrors">One or more errors associated with the remote
        /// certificate.</param>
        /// <returns>Returns a <see cref="Boolean"/>.</returns>
        public bool Valid(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslpolicyerrors)
        {
            // Any policy error from the platform's own checks rejects the connection before the
            // pinned keys are compared.
            if(sslpolicyerrors != SslPolicyErrors.None) return false;

            var publicKey = new X509Certificate2(certificate);
            // Verify builds and checks a chain under the default policy, so a certificate that is
            // expired or untrusted fails here.
            if (!publicKey.Verify())
            {
                _log.WarnFormat($"SSL certificate is not verified");
                return false;
            }

            var pinnedCAOld = new X509Certificate2(
                Convert.FromBase64String(_certificateService.GetCertificate_old()));

            var pinnedCA = new X509Certificate2(
                Convert.FromBase64String(_certificateService.GetCertificate()));
            // Rejects only when the server key matches neither the current pin nor the old pin, so
            // either key is accepted while both are configured. Keys are compared as Base64
            // strings of the raw encoded key bytes.
            if (
                !Convert.ToBase64String(pinnedCA.PublicKey.EncodedKeyValue.RawData).Equals(
                    Convert.ToBase64String(publicKey.PublicKey.EncodedKeyValue.RawData)) && 
                !Convert.ToBase64String(pinnedCAOld.PublicKey.EncodedKeyValue.RawData).Equals(
                    Convert.ToBase64String(publicKey.PublicKey.EncodedKeyValue.RawData)))

            {
                _log.WarnFormat($"SSL certificate is not verified (TP)");
                return false;
            }

            var rootCertificate = GetRootCertificate(chain);
            var rootCertificateKey = Convert.ToBase64String(rootCertificate.PublicKey.EncodedKeyValue.RawData);

            // The root must verify and its public key must equal the key of one of the configured
            // CA certificates; an empty CA list always rejects.
            if (!rootCertificate.Verify() || !_certificateService
                    .GetCaCertificates()
                    .Select(x =>
                        Convert.ToBase64String(new X509Certificate2(Convert.FromBase64String(x))
                            .PublicKey.EncodedKeyValue.RawData))
                    .Contains(rootCertificateKey))
            {
                _log.WarnFormat($"SSL certificate is not verified (RS)");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the root certificate. Root certificate is the first certificate in the chain that is self signed.
        /// </summary>
        /// <param name="chain">The chain.</param>
        X509Certificate2 GetRootCertificate(X509Chain chain)
        {
            // Takes the first chain element whose subject and issuer names are equal, which is the
            // self-signed element; the name comparison does not check the signature.
            var root = (
                from X509ChainElement element in chain.ChainElements
                where element.Certificate.SubjectName.Name == element.Certificate.IssuerName.Name
                select element.Certificate
                ).FirstOrDefault();

            if (root == null)
            {
                // Throws rather than returning null, so a chain with no self-signed element throws
                // out of Valid instead of returning false.
                throw new ApplicationException("Certificate not found");
            }

            return root;
        }
    }
}

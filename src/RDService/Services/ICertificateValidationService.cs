/*
 * Valid has the parameter list of RemoteCertificateValidationCallback. Its method group can
 * therefore be assigned wherever .NET asks for a TLS server certificate check.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace QuasaVo.RDService.Services
{
    internal interface ICertificateValidationService
    {
        bool Valid(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslpolicyerrors);
    }
}

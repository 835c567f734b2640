/*
 * Declares calls that return a certificate string, through two methods, and an array of CA
 * certificate strings.
 */
namespace QuasaVo.RDService.Services
{
    internal interface ICertificateService
    {
        string GetCertificate();

        string GetCertificate_old();

        string[] GetCaCertificates();
    }
}

using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace PRTG.Sensors.VMWareSensorCertPolicy
{
    /// <summary>
    /// Accepts the server's certificate: vCenter and ESX(i) servers mostly present self-signed ones.
    /// </summary>
    public class CertPolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            return true;
        }
    }
}

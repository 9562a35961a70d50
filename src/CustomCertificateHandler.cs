using System.Security.Cryptography.X509Certificates;
using UnityEngine.Networking;

public class CustomCertificateHandler : CertificateHandler
{
    public string host;

    /// <summary>
    /// Accepts only data that parses as a certificate for host and for which X509Chain builds a
    /// chain under its default policy. Empty data or any exception rejects.
    /// </summary>
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        if (certificateData == null || certificateData.Length == 0)
        {
            return false;
        }

        try
        {
            X509Certificate2 certificate = new X509Certificate2(certificateData);
            X509Chain chain = new X509Chain();
            return chain.Build(certificate) && certificate.MatchesHostname(host);
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}

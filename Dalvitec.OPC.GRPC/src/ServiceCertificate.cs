using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Dalvitec.OPC.GRPC;

/// <summary>
/// Makes the self-signed certificates of the management service's TLS: the server one (localhost,
/// server authentication) and the client one (client authentication) that the service requires.
/// Each is saved with its private key as a PFX file without a password.
/// </summary>
public static class ServiceCertificate
{
    private const string SERVER_AUTHENTICATION_OID = "1.3.6.1.5.5.7.3.1";
    private const string CLIENT_AUTHENTICATION_OID = "1.3.6.1.5.5.7.3.2";

    /// <summary>
    /// With overwrite false, a certificate already at the path is kept.
    /// </summary>
    public static void GenerateServerCertificate(string path, bool overwrite)
    {
        Generate(path, overwrite, "CN=localhost", SERVER_AUTHENTICATION_OID, request =>
        {
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
        });
    }

    /// <summary>
    /// With overwrite false, a certificate already at the path is kept.
    /// </summary>
    public static void GenerateClientCertificate(string path, bool overwrite)
    {
        Generate(path, overwrite, "CN=Dalvitec OPC Client", CLIENT_AUTHENTICATION_OID, _ => { });
    }

    /// <summary>
    /// A client's check of the service: it accepts a server certificate that passes normal
    /// validation or has the thumbprint of the service certificate at path.
    /// </summary>
    public static Func<HttpRequestMessage, X509Certificate2?, X509Chain?, SslPolicyErrors, bool> Validator(string path)
    {
        string? thumbprint = null;
        if (File.Exists(path))
        {
            using var serviceCertificate = X509CertificateLoader.LoadPkcs12FromFile(path, null);
            thumbprint = serviceCertificate.Thumbprint;
        }

        return (_, certificate, _, errors) => errors == SslPolicyErrors.None
            || (certificate != null && thumbprint != null && string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
    }

    private static void Generate(string path, bool overwrite, string subject, string usageOid, Action<CertificateRequest> addNames)
    {
        if (!overwrite && File.Exists(path))
        {
            return;
        }

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usageOid) }, true));
        addNames(request);

        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx));
    }
}

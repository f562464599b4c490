/*
 * Generates server and client certificates into a fresh temporary folder and loads them back as
 * PKCS#12 files. The tests check the private key, the host name and the single enhanced key usage
 * of each certificate. They also check that the overwrite flag decides whether an existing file is
 * kept or replaced.
 */
using System.Security.Cryptography.X509Certificates;
using Dalvitec.OPC.GRPC;
using Xunit;

namespace Dalvitec.Tests.GRPC;

public class ServiceCertificateTests
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private static X509EnhancedKeyUsageExtension Usage(X509Certificate2 certificate) =>
        certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single();

    [Fact]
    public void ServerCertificateNamesLocalhostForServerAuthentication()
    {
        var path = Path.Combine(folder, "service.pfx");

        ServiceCertificate.GenerateServerCertificate(path, true);

        // The file loads with a null password and must still carry its private key.
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null);
        Assert.True(certificate.HasPrivateKey);
        Assert.True(certificate.MatchesHostname("localhost"));
        // 1.3.6.1.5.5.7.3.1 is the TLS server-authentication usage; it must be the only usage
        // listed.
        Assert.Equal("1.3.6.1.5.5.7.3.1", Usage(certificate).EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Single().Value);
    }

    [Fact]
    public void ClientCertificateIsForClientAuthentication()
    {
        var path = Path.Combine(folder, "client.pfx");

        ServiceCertificate.GenerateClientCertificate(path, true);

        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null);
        Assert.True(certificate.HasPrivateKey);
        // 1.3.6.1.5.5.7.3.2 is the TLS client-authentication usage.
        Assert.Equal("1.3.6.1.5.5.7.3.2", Usage(certificate).EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Single().Value);
    }

    [Fact]
    public void OverwriteFalseKeepsAnExistingCertificateAndTrueReplacesIt()
    {
        var path = Path.Combine(folder, "client.pfx");
        ServiceCertificate.GenerateClientCertificate(path, true);
        var first = File.ReadAllBytes(path);

        ServiceCertificate.GenerateClientCertificate(path, false);
        // With overwrite false, the existing file is left byte for byte unchanged.
        Assert.Equal(first, File.ReadAllBytes(path));

        ServiceCertificate.GenerateClientCertificate(path, true);
        // With overwrite true, a new certificate is written, so the bytes differ from the first.
        Assert.NotEqual(first, File.ReadAllBytes(path));
    }
}

/*
 * Makes the self-signed development certificate that the app signs in to Microsoft Graph with.
 * CreateAndPersist returns the password-protected PFX (for the user's backup file) and the same
 * certificate loaded with a persisted private key, ready for CertificateHelper.AddToCurrentUserMy.
 * ToPublicKeyPem gives the public certificate as PEM for upload to Entra; no key is ever exported.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ConnectAudit.Desktop;

internal static class LocalCertificateFactory
{
    /// <summary>
    /// The subject CertificateHelper.IsAppGeneratedSubject recognises and the confirmation text names.
    /// </summary>
    private const string SubjectName = "CN=ConnectAudit-Graph-AppOnly";

    private const int KeySizeBits = 2048;

    private const int ValidityYears = 2;

    /// <summary>
    /// Creates a new RSA key pair and a self-signed certificate for client authentication. The PFX
    /// is protected by <paramref name="password"/>; the returned certificate is loaded from it with
    /// PersistKeySet so its private key stays usable once imported into the user's store.
    /// </summary>
    internal static (byte[] PfxBytes, X509Certificate2 Certificate) CreateAndPersist(string password)
    {
        using var rsa = RSA.Create(KeySizeBits);
        var request = new CertificateRequest(SubjectName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, critical: false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // Backdated a little so clock skew between this machine and the sign-in service does not
        // reject a certificate made moments ago.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-10);
        using var created = request.CreateSelfSigned(notBefore, notBefore.AddYears(ValidityYears));
        var pfxBytes = created.Export(X509ContentType.Pfx, password);
        var certificate = X509CertificateLoader.LoadPkcs12(
            pfxBytes,
            password,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
        return (pfxBytes, certificate);
    }

    /// <summary>The public certificate (DER) wrapped as PEM; the private key is never included.</summary>
    internal static string ToPublicKeyPem(X509Certificate2 certificate)
        => PemEncoding.WrapCertificate(certificate.RawData);
}

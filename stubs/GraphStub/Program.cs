/*
 * STAND-IN, not the real service: a local replacement for Microsoft Graph and a plain stand-in for
 * Entra sign-in, so the desktop's GraphAppClient and Azure.Identity run unchanged in tests. It
 * listens on 127.0.0.1 as an HTTPS proxy: a CONNECT to login.microsoftonline.com:443 or
 * graph.microsoft.com:443 is answered with 200, then the tunnel is served as TLS with a certificate
 * for both hosts that is made at start and written out as PEM. Point a client at it with
 * HTTPS_PROXY=http://127.0.0.1:PORT and SSL_CERT_FILE=that PEM.
 *
 * Usage: GraphStub [--port N] [--port-file F] [--pem F] [--tenant tenant.json]
 * The port file is written last, once the listener and the PEM are ready.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GraphStub;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

var tenantPath = options.GetValueOrDefault("tenant") ?? Path.Combine(AppContext.BaseDirectory, "tenant.json");
var pemPath = options.GetValueOrDefault("pem") ?? Path.Combine(Path.GetTempPath(), "graph-stub.pem");
var port = int.Parse(options.GetValueOrDefault("port") ?? "0");

var tenant = TenantDirectory.Load(tenantPath);
using var certificate = CreateServerCertificate();
File.WriteAllText(pemPath, certificate.ExportCertificatePem() + "\n");

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
var boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
if (options.TryGetValue("port-file", out var portFile))
{
    File.WriteAllText(portFile, boundPort.ToString());
}

Console.WriteLine($"Graph stand-in listening on 127.0.0.1:{boundPort}; certificate PEM at {pemPath}");
var server = new ProxyServer(tenant, certificate);
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = server.ServeAsync(client);
}

// One self-signed certificate naming both hosts; it is its own trust anchor once the client's
// SSL_CERT_FILE points at its PEM.
static X509Certificate2 CreateServerCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=Graph stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(ProxyServer.GraphHost);
    names.AddDnsName(ProxyServer.LoginHost);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(
        X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
        new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    var now = DateTimeOffset.UtcNow;
    using var created = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(7));
    // Reloaded from PKCS#12 so SslStream can use the private key on every platform.
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
}

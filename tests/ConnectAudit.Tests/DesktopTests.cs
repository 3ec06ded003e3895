/*
 * The desktop's jobs that run off Windows, through its own classes as MainWindow calls them: the
 * report merge, the dev certificate, the settings store and Active Directory on a host that is
 * not a domain controller.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ConnectAudit.Desktop;
using ConnectAudit.Storage;
using Microsoft.Data.Sqlite;

namespace ConnectAudit.Tests;

public sealed class DesktopTests
{
    [Fact]
    public void ExportMerge_BothReportsGetTabs_OneGetsItsPanelAlone_NoneIsAnError()
    {
        // Both bodies are non-empty, so the page gets a tab list. Each body appears HTML-escaped,
        // e.g. "<p>" as "&lt;p&gt;", which shows the reports are embedded as text rather than as
        // live markup.
        var both = CombinedHtmlReportBuilder.Build("<p>sp-body</p>", "<p>ad-body</p>");
        Assert.Contains("role=\"tablist\"", both);
        Assert.Contains("&lt;p&gt;sp-body&lt;/p&gt;", both);
        Assert.Contains("&lt;p&gt;ad-body&lt;/p&gt;", both);

        // A whitespace-only SharePoint body counts as absent: there is no tab list and no
        // SharePoint panel, only the AD panel on its own.
        var adOnly = CombinedHtmlReportBuilder.Build("  ", "<p>ad-body</p>");
        Assert.DoesNotContain("role=\"tablist\"", adOnly);
        Assert.DoesNotContain("panel-sp", adOnly);
        Assert.Contains("panel-ad", adOnly);

        // With neither body there is nothing to merge, and the builder throws instead of returning
        // an empty page.
        Assert.Throws<InvalidOperationException>(() => CombinedHtmlReportBuilder.Build(null, null));
    }

    [Fact]
    public void GenerateDevCertificate_PfxPemAndStoreLookup()
    {
        // The first element is the PKCS#12 data protected by the given password; the second is the
        // certificate with its private key.
        var (pfx, cert) = LocalCertificateFactory.CreateAndPersist("s3cret!");
        try
        {
            Assert.True(cert.HasPrivateKey);
            Assert.True(CertificateHelper.IsAppGeneratedSubject(cert));
            // Reopening the PFX with the same password must give back the private key and the same
            // thumbprint, so the export kept the key.
            using (var reopened = X509CertificateLoader.LoadPkcs12(pfx, "s3cret!"))
            {
                Assert.True(reopened.HasPrivateKey);
                Assert.Equal(cert.Thumbprint, reopened.Thumbprint);
            }

            // ThrowsAny accepts any subtype of CryptographicException, since the exact type for a
            // wrong password is left to the platform.
            Assert.ThrowsAny<CryptographicException>(() => X509CertificateLoader.LoadPkcs12(pfx, "wrong"));

            // The PEM export is public-only: it has no private key block, and a certificate
            // rebuilt from it keeps the thumbprint but has no key.
            var pem = LocalCertificateFactory.ToPublicKeyPem(cert);
            Assert.DoesNotContain("PRIVATE KEY", pem);
            using (var fromPem = X509Certificate2.CreateFromPem(pem))
            {
                Assert.Equal(cert.Thumbprint, fromPem.Thumbprint);
                Assert.False(fromPem.HasPrivateKey);
            }

            // Adding to the current user's personal store is what lets the lookup below succeed;
            // the finally block removes it again.
            CertificateHelper.AddToCurrentUserMy(cert);
            // Typed as a user might paste it: lower case, in pairs separated by spaces.
            var typed = string.Join(" ", cert.Thumbprint.ToLowerInvariant().Chunk(2).Select(c => new string(c)));
            using var found = CertificateHelper.FindByThumbprint(typed);
            Assert.NotNull(found);
            Assert.Equal(cert.Thumbprint, found.Thumbprint);
            Assert.True(found.HasPrivateKey);
        }
        finally
        {
            // Runs even when an assertion fails, so generated certificates do not pile up in the
            // user's store across runs.
            CertificateHelper.RemoveAppGeneratedFromCurrentUser();
            cert.Dispose();
        }
    }

    [Fact]
    public void SaveConfiguration_RoundTripsAndUnreadableFileLoadsDefaults()
    {
        using var tmp = new TempFolder();
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", tmp.Path);
        try
        {
            new AppSettings
            {
                TenantId = "tenant-1",
                ClientId = "client-1",
                CertificateThumbprint = "AB12",
                AdShareScanMaxDepth = 5,
                AdShareScanMaxSubfoldersPerShare = 1200,
                SetupCompleted = true,
            }.Save();

            var loaded = AppSettings.Load();
            Assert.Equal(("tenant-1", "client-1", "AB12", 5, 1200, true),
                (loaded.TenantId, loaded.ClientId, loaded.CertificateThumbprint, loaded.AdShareScanMaxDepth,
                    loaded.AdShareScanMaxSubfoldersPerShare, loaded.SetupCompleted));

            // Text that is not valid JSON must not make Load throw; it returns defaults: empty
            // tenant, depth 3, 300 subfolders and setup not completed.
            File.WriteAllText(Path.Combine(tmp.Path, "ConnectAudit", "settings.json"), "{ not json");
            var defaults = AppSettings.Load();
            Assert.Equal(("", 3, 300, false),
                (defaults.TenantId, defaults.AdShareScanMaxDepth, defaults.AdShareScanMaxSubfoldersPerShare, defaults.SetupCompleted));
        }
        finally
        {
            // Restoring a null value removes the variable again, so later tests see the
            // environment they started with.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    [Fact]
    public async Task ActiveDirectory_OffADomainController_IsUnavailableAndWritesNoRun()
    {
        using var tmp = new TempFolder();
        var db = tmp.File("audit.db");
        // Creating the schema first lets the count query at the end run even though no run row is
        // expected.
        AuditDatabase.EnsureCreated(db);

        var capability = ActiveDirectoryAuditService.DetectCapability();
        // The test host is not a domain controller, so detection must report the feature
        // unavailable.
        Assert.False(capability.IsAvailable);

        // Both entry points throw with exactly the detection message, so the error a user sees
        // matches what detection reported.
        var audit = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ActiveDirectoryAuditService.RunAuditAsync(db, null, null, CancellationToken.None));
        Assert.Equal(capability.Message, audit.Message);
        var scan = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ActiveDirectoryAuditService.ScanOrganizationalUnitsAsync(db, null, CancellationToken.None));
        Assert.Equal(capability.Message, scan.Message);

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(db));
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Both counts are summed into one scalar, which is 0 only if neither run table got a row;
        // SQLite returns COUNT as a 64-bit integer, hence 0L.
        cmd.CommandText = "SELECT (SELECT COUNT(*) FROM AdAuditRun) + (SELECT COUNT(*) FROM OuDiscoveryRun);";
        Assert.Equal(0L, cmd.ExecuteScalar());
    }
}

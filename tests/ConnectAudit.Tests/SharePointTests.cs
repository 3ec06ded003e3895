/*
 * The SharePoint jobs (Test connection, Discover libraries, Audit libraries) through the desktop's
 * own classes as MainWindow calls them, against the Graph and sign-in stand-in in stubs/GraphStub
 * and its tenant.json. ./test.sh starts the stand-in and sets HTTPS_PROXY and SSL_CERT_FILE.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Azure.Identity;
using ConnectAudit.Desktop;
using ConnectAudit.Storage;
using Microsoft.Data.Sqlite;

namespace ConnectAudit.Tests;

/// <summary>
/// Every test here shares one generated certificate and the tenant from tenant.json. NewClient
/// checks HTTPS_PROXY first, so a test that calls Graph fails with a clear message instead of
/// reaching the real service.
/// </summary>
public sealed class SharePointTests
{
    /// <summary>
    /// Read once per class by walking up from the test binaries to the repository root.
    /// </summary>
    private static readonly (string TenantId, string ClientId) Tenant = ReadTenant();

    /// <summary>
    /// Generated once and reused by every client; only the certificate half of the returned tuple
    /// is kept.
    /// </summary>
    private static readonly X509Certificate2 Certificate = LocalCertificateFactory.CreateAndPersist("stub").Certificate;

    [Fact]
    public async Task TestConnection_SucceedsForTheTenantsApp_FailsForAnUnknownClient()
    {
        using (var graph = NewClient())
        {
            // The tenant's own client id must get a token and pass the connection test without
            // throwing.
            await graph.TestConnectionAsync();
        }

        // A fresh GUID as client id is not in tenant.json, so sign-in must be refused.
        using var unknown = new GraphAppClient(Tenant.TenantId, Guid.NewGuid().ToString(), Certificate);
        var error = await Assert.ThrowsAsync<AuthenticationFailedException>(() => unknown.TestConnectionAsync());
        // Azure.Identity wraps the sign-in service's answer; the token endpoint's error is inside.
        Assert.Contains("AADSTS700016", error.InnerException?.Message);
    }

    [Fact]
    public async Task DiscoverLibraries_InventoriesEveryPage_SkipsDeniedSite_ExcludesContentStorage()
    {
        using var tmp = new TempFolder();
        var db = tmp.File("audit.db");
        using var graph = NewClient();

        // Null progress: the run is expected to work without a reporter.
        var result = await SharePointDiscoveryService.RunAsync(db, graph, null, CancellationToken.None);

        // All four counters are compared at once: sites visited, libraries found, sites skipped
        // and content-storage sites excluded.
        Assert.Equal((4, 3, 1, 1), (result.SitesVisited, result.LibraryCount, result.SkippedSites, result.ExcludedContentStorageSites));
        var skipped = Assert.Single(result.SkippedSiteDetails);
        Assert.Equal(("Legal", "Access denied listing libraries for this site."), (skipped.SiteName, skipped.Reason));

        var repo = new DiscoveryRepository(db);
        // The rows are read back from the database the run just wrote, through its latest
        // successful run.
        var rows = repo.GetLibrariesForRun(repo.GetLatestSuccessfulDiscoveryRunId()!.Value);
        // Assert.Equal compares sequences, so the order of the scannable rows matters as well as
        // their drive ids.
        Assert.Equal(new[] { "b!fin-documents", "b!mkt-documents", "b!ann-onedrive" },
            rows.Where(r => r.IsScannable).Select(r => r.DriveId));
        // The denied site stays in the inventory as the single non-scannable row, with its reason
        // kept as the status message.
        var legal = Assert.Single(rows, r => !r.IsScannable);
        Assert.Equal(("Legal", "Access denied listing libraries for this site."), (legal.SiteName, legal.StatusMessage));
        // Unlike the denied site, the content-storage site leaves no row at all.
        Assert.DoesNotContain(rows, r => r.SiteName == "CSP storage");

        // A cancel while the last site's libraries are listed ends the run as Cancelled, not as
        // a completed run with that site skipped.
        var cancelledDb = tmp.File("cancelled.db");
        using var cts = new CancellationTokenSource();
        // CancelOn cancels when a progress message ends with ": Legal". ThrowsAnyAsync also
        // accepts TaskCanceledException, which derives from OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SharePointDiscoveryService.RunAsync(
            cancelledDb, graph, new CancelOn(cts, s => s.EndsWith(": Legal", StringComparison.Ordinal)), cts.Token));
        // With no successful run in this database, the cancelled run was not stored as completed.
        Assert.Null(new DiscoveryRepository(cancelledDb).GetLatestSuccessfulDiscoveryRunId());
    }

    [Fact]
    public async Task AuditLibraries_WritesRootAndFolderGrants_DeniedMarker_ThrottledRetry()
    {
        using var tmp = new TempFolder();
        var db = tmp.File("audit.db");
        using var graph = NewClient();
        // Auditing needs a discovery run first. Only scannable rows are passed on, so the denied
        // site is never scanned.
        await SharePointDiscoveryService.RunAsync(db, graph, null, CancellationToken.None);
        var repo = new DiscoveryRepository(db);
        var libraries = repo.GetLibrariesForRun(repo.GetLatestSuccessfulDiscoveryRunId()!.Value).Where(r => r.IsScannable).ToList();

        var (runId, librariesScanned, _, warnings) = await PermissionScanService.RunAsync(db, graph, libraries, null, CancellationToken.None);

        // Three libraries scanned with one warning; the discarded third element is not checked.
        Assert.Equal((3, 1), (librariesScanned, warnings));
        // Each fact is (site, path, principal, kind, link, site kind), and Assert.Contains matches
        // the whole tuple exactly.
        var facts = ReadFacts(db, runId);
        Assert.Contains(("Finance", "/", "SharePoint site group: Finance Owners", "direct", "", "Microsoft Teams (connected site)"), facts);
        Assert.Contains(("Finance", "/", "Microsoft 365 group: Finance Team (finance@contoso.com)", "direct", "", "Microsoft Teams (connected site)"), facts);
        Assert.Contains(("Finance", "/", "User: Ann Lee (ann@contoso.com)", "direct", "", "Microsoft Teams (connected site)"), facts);
        // A grant on a subfolder is stored under the subfolder's path, while grants on the library
        // root stay at "/".
        Assert.Contains(("Finance", "/Finance/Reports", "User: Bob Ray (bob@contoso.com)", "direct", "", "Microsoft Teams (connected site)"), facts);
        // ReadFacts builds the link as "type/scope" from two columns, here "view" and
        // "organization".
        Assert.Contains(("Finance", "/Finance/Reports", "User: Carol Diaz (carol@contoso.com)", "sharingLink", "view/organization", "Microsoft Teams (connected site)"), facts);
        Assert.Contains(("Finance", "/Finance/Reports", "Guest invitation: guest@fabrikam.com", "direct", "", "Microsoft Teams (connected site)"), facts);
        // A folder whose permissions cannot be read still gets a row, principal "[Access denied]"
        // with kind "skipped", so the gap shows up in the report.
        Assert.Contains(("Finance", "/Restricted", "[Access denied]", "skipped", "", "Microsoft Teams (connected site)"), facts);
        Assert.Contains(("Finance", "/Archive", "SharePoint site group: Finance Owners", "direct", "", "Microsoft Teams (connected site)"), facts);
        Assert.Contains(("Marketing", "/", "SharePoint site group: Marketing Members", "direct", "", "Group-connected (no Teams)"), facts);
        // For a personal drive, the owner's display name is stored as the site name.
        Assert.Contains(("Ann Lee", "/", "User: Ann Lee (ann@contoso.com)", "direct", "", "Personal OneDrive"), facts);

        var html = AuditRepository.BuildSharePointHtml(db, runId);
        Assert.Contains("/Finance/Reports", html);
        // "≠ parent" flags a folder whose grants differ from its parent's, here /Finance/Reports.
        Assert.Contains("≠ parent", html);

        // A cancel while the last library is read is thrown to the caller and closes the run as
        // cancelled; it is not stored as a Graph error.
        using var cts = new CancellationTokenSource();
        // The same database is reused, so this begins a second audit run. The cancel fires when
        // progress reports the last of the three libraries.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PermissionScanService.RunAsync(
            db, graph, libraries, new CancelOn(cts, s => s.StartsWith("Library (3/3)", StringComparison.Ordinal)), cts.Token));
        var cancelledRunId = AuditRepository.GetLatestAuditRunId(db);
        // The latest run id is now the cancelled run, which shows that run was recorded.
        Assert.NotEqual(runId, cancelledRunId);
        Assert.DoesNotContain(ReadFacts(db, cancelledRunId!.Value), f => f.Principal == "[Graph error]");
    }

    /// <summary>Cancels the token, on the reporting thread, when a progress message matches.</summary>
    private sealed class CancelOn(CancellationTokenSource cts, Func<string, bool> match) : IProgress<string>
    {
        /// <summary>
        /// Report runs synchronously in the service's own call, unlike Progress&lt;T&gt;, so the
        /// token is already cancelled when the service continues.
        /// </summary>
        public void Report(string value)
        {
            if (match(value))
            {
                cts.Cancel();
            }
        }
    }

    private static GraphAppClient NewClient()
    {
        // A missing or empty HTTPS_PROXY fails the test with this message instead of trying to
        // reach the real sign-in service.
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HTTPS_PROXY")),
            "Run the tests with ./test.sh, which starts the Graph stand-in and points HTTPS_PROXY at it.");
        // Returns a new client on each call; callers own and dispose it.
        return new GraphAppClient(Tenant.TenantId, Tenant.ClientId, Certificate);
    }

    private static List<(string? Site, string? Path, string? Principal, string? Kind, string Link, string? SiteKind)> ReadFacts(string db, long runId)
    {
        var facts = new List<(string?, string?, string?, string?, string, string?)>();
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(db));
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The run id is bound as a parameter; LinkType and LinkScope are read separately and
        // joined below.
        cmd.CommandText = "SELECT SiteName, ItemPath, Principal, PermissionKind, LinkType, LinkScope, SiteKind FROM PermissionFact WHERE AuditRunId = @run;";
        cmd.Parameters.AddWithValue("@run", runId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // An empty LinkType means there is no sharing link. GetString throws on NULL, so every
            // column read here must be non-null for the run's rows.
            var link = r.GetString(4).Length == 0 ? "" : $"{r.GetString(4)}/{r.GetString(5)}";
            facts.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), link, r.GetString(6)));
        }

        return facts;
    }

    private static (string, string) ReadTenant()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up parent folders until one holds ConnectAudit.sln; at the filesystem root Parent
        // is null and the throw ends the search.
        while (!File.Exists(Path.Combine(dir.FullName, "ConnectAudit.sln")))
        {
            dir = dir.Parent ?? throw new InvalidOperationException("Repository root not found.");
        }

        using var tenant = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir.FullName, "stubs", "GraphStub", "tenant.json")));
        // GetProperty throws if a key is missing from tenant.json; the ! only silences the
        // nullable warning.
        return (tenant.RootElement.GetProperty("tenantId").GetString()!, tenant.RootElement.GetProperty("clientId").GetString()!);
    }
}

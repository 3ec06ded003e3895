/*
 * The storage library's jobs, through its public API as the desktop and the example call it: the
 * database check, the SharePoint and Active Directory reports, the discovery and OU repositories
 * and the README's example.
 */
using System.Reflection;
using ConnectAudit.Storage;
using Microsoft.Data.Sqlite;
using static ConnectAudit.Storage.AdAuditRepository;

namespace ConnectAudit.Tests;

/// <summary>
/// Each test works on SQLite files in its own TempFolder. Some call EnsureCreated first; others
/// begin a run on a fresh path and expect the repository call to work without it.
/// </summary>
public sealed class StorageTests
{
    [Fact]
    public void TestDatabase_ValidatesNewFile_ReportsMissingTableAndMissingFile()
    {
        using var tmp = new TempFolder();
        // The "Data" subfolder does not exist yet, so EnsureCreated is expected to create the
        // folder as well as the file.
        var db = tmp.File("Data/spo-audit.db");
        AuditDatabase.EnsureCreated(db);
        Assert.Equal((true, "Local database OK."), AuditRepository.ValidateSchema(db));

        using (var conn = new SqliteConnection(AuditDatabase.GetConnectionString(db)))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Dropping one table leaves an otherwise valid schema, so only that gap is reported.
            cmd.CommandText = "DROP TABLE OuInventory;";
            cmd.ExecuteNonQuery();
        }

        var (ok, detail) = AuditRepository.ValidateSchema(db);
        Assert.False(ok);
        Assert.Contains("Missing table OuInventory", detail);

        // A path that was never created gives false with a "not found" detail.
        var (okMissing, detailMissing) = AuditRepository.ValidateSchema(tmp.File("none.db"));
        Assert.False(okMissing);
        Assert.Contains("not found", detailMissing);
    }

    [Fact]
    public void SharePointReport_RendersLatestRunWithDifferingSubfolderFlagged()
    {
        using var tmp = new TempFolder();
        var db = tmp.File("audit.db");
        var runId = AuditRepository.BeginAuditRun(db, "Graph");
        // One library gets a root grant and a /Payroll grant with a different principal and
        // access, so /Payroll differs from its parent.
        AuditRepository.InsertPermissionFacts(db, runId, new[]
        {
            new AuditRepository.PermissionFactInsert("Finance", "https://t.sharepoint.com/sites/finance", "Documents", "/",
                "read", "direct", "user: Ann Lee", "", "", "", "Group-connected (no Teams)"),
            new AuditRepository.PermissionFactInsert("Finance", "https://t.sharepoint.com/sites/finance", "Documents", "/Payroll",
                "write", "direct", "user: Bob Ray", "", "", "", "Group-connected (no Teams)"),
        });
        // The run is completed before it is looked up as the latest.
        AuditRepository.CompleteAuditRun(db, runId);

        Assert.Equal(runId, AuditRepository.GetLatestAuditRunId(db));
        var html = AuditRepository.BuildSharePointHtml(db, runId);
        Assert.Contains("Ann Lee", html);
        Assert.Contains("Bob Ray", html);
        Assert.Contains("/Payroll", html);
        Assert.Contains("≠ parent", html);
    }

    [Fact]
    public void AdReport_RendersLatestCompletedRun()
    {
        using var tmp = new TempFolder();
        var db = tmp.File("audit.db");
        // The DNs tie the rows together: the membership, the group and the group member all refer
        // to these same two strings.
        const string userDn = "CN=Ann Lee,OU=Sales,DC=corp,DC=local";
        const string groupDn = "CN=Sales Team,OU=Groups,DC=corp,DC=local";
        var runId = BeginRun(db, "DC=corp,DC=local", "All OUs");
        InsertUsers(db, runId, new[] { new AdUserInsert("alee", "alee@corp.local", "Ann Lee", userDn, "Sales", true) });
        InsertUserMemberships(db, runId, new[] { new AdUserMembershipInsert(userDn, groupDn) });
        InsertGroups(db, runId, new[] { new AdGroupInsert(groupDn, "salesteam", "Sales Team", "Security", "Global") });
        InsertGroupMembers(db, runId, new[] { new AdGroupMemberInsert(groupDn, userDn, "Ann Lee", "user") });
        InsertOuGpoLinks(db, runId, new[]
        {
            new AdOuGpoLinkInsert("OU=Sales,DC=corp,DC=local", "Sales", "CN={1},CN=Policies", "Baseline Policy", 1, true),
            new AdOuGpoLinkInsert("OU=Sales,DC=corp,DC=local", "Sales", "CN={2},CN=Policies", "Drive Maps", 2, false),
        });
        InsertGpoSecurityFilterLinks(db, runId, new[] { new AdGpoSecurityFilterInsert("CN={2},CN=Policies", "Drive Maps", "CORP\\Sales Team") });
        var shareId = InsertFileShare(db, runId, new AdFileShareInsert("FILES01", "Finance", "D:\\Finance", null!));
        InsertFileShareAcls(db, runId, new[]
        {
            new AdFileShareAclInsert(shareId, "ShareRoot", "/", "CORP\\Sales Team", "Allow", "ReadAndExecute", false),
            new AdFileShareAclInsert(shareId, "Subfolder", "/Payroll", "CORP\\alee", "Allow", "FullControl", false),
        });
        // A share whose ACL could not be captured has no rows, alone on its server.
        InsertFileShare(db, runId, new AdFileShareInsert("FILES02", "Archive", "E:\\Archive", "Access is denied."));
        InsertPrinters(db, runId, new[] { new AdPrinterInsert("PRINT01", "Floor2-Laser", "Floor2", "HP Universal", "IP_10", "Idle", "Floor 2", null!) });
        // Only a run marked Completed is eligible for GetLatestCompletedRunId.
        CompleteRun(db, runId, "Completed");
        // A later run that never completed is not the latest completed one.
        BeginRun(db, "DC=corp,DC=local");

        Assert.Equal(runId, GetLatestCompletedRunId(db));
        var html = BuildHtml(db, runId);
        // The AD report marks differing folders with ASCII "!=", while the SharePoint report uses
        // "≠".
        foreach (var text in new[] { "Ann Lee", "Sales Team", "Baseline Policy (enforced)", "Drive Maps", "Floor2-Laser", @"\\FILES01\Finance\Payroll", "!= parent" })
        {
            Assert.Contains(text, html);
        }

        Assert.DoesNotContain("Drive Maps (enforced)", html);

        // The Shares filter runs once on page load; with nothing set, no share or server is hidden,
        // so the capture error and its 'no ACL rows' note stay in view.
        File.WriteAllText(tmp.File("ad.html"), html);
        // The page is written to disk because the browser loads it by file URI; the profile folder
        // keeps browser state inside the temp folder, which is deleted afterwards.
        var dom = DumpDomInHeadlessBrowser(tmp.File("ad.html"), tmp.File("profile"));
        Assert.Contains("Access is denied.", dom);
        Assert.DoesNotContain("fs-share hide", dom);
        Assert.DoesNotContain("fs-server hide", dom);
    }

    /// <summary>
    /// The page's DOM after its scripts ran, from headless Chromium (installed by .ci/run).
    /// </summary>
    private static string DumpDomInHeadlessBrowser(string htmlFile, string profileFolder)
    {
        var start = new System.Diagnostics.ProcessStartInfo("chromium") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument separately, so paths need no quoting. --dump-dom
        // prints the serialized DOM after scripts have run.
        foreach (var arg in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                     "--disable-component-update", "--disable-sync", "--user-data-dir=" + profileFolder, "--dump-dom", new Uri(htmlFile).AbsoluteUri })
        {
            start.ArgumentList.Add(arg);
        }

        using var browser = System.Diagnostics.Process.Start(start)!;
        // Stderr is drained in the background while stdout is read; reading them one after the
        // other could block if the browser fills the stderr pipe first.
        var stderr = browser.StandardError.ReadToEndAsync();
        var dom = browser.StandardOutput.ReadToEnd();
        browser.WaitForExit();
        // Empty output fails the test, with the browser's stderr as the message.
        Assert.True(dom.Length > 0, stderr.Result);
        return dom;
    }

    [Fact]
    public void DiscoveryRepository_LatestSuccessfulRunHoldsLibrariesAndSkippedSites()
    {
        using var tmp = new TempFolder();
        var db = tmp.File("audit.db");
        var repo = new DiscoveryRepository(db);
        // Before the schema exists, the repository must report no successful run as null rather
        // than throw.
        Assert.Null(repo.GetLatestSuccessfulDiscoveryRunId());
        AuditDatabase.EnsureCreated(db);

        // Three runs: one completed, one failed and one never completed; only the first may count
        // as successful.
        var done = repo.BeginDiscoveryRun();
        repo.InsertLibrary(done, "t,1,2", "Finance", "https://t/sites/finance", "drive-1", "Documents", "documentLibrary", "https://t/sites/finance/Shared%20Documents");
        repo.InsertSkippedSite(done, "t,3,4", "Legal", "https://t/sites/legal", "Access denied listing libraries for this site.");
        repo.CompleteDiscoveryRun(done, "Completed", 2, 1, null);
        var failed = repo.BeginDiscoveryRun();
        repo.CompleteDiscoveryRun(failed, "Failed", 0, 0, "boom");
        repo.BeginDiscoveryRun();

        Assert.Equal(done, repo.GetLatestSuccessfulDiscoveryRunId());
        // The library row comes first and the skipped-site row second, so the index checks rely on
        // that order.
        var rows = repo.GetLibrariesForRun(done);
        Assert.Equal(2, rows.Count);
        Assert.True(rows[0].IsScannable);
        Assert.Equal(("Ready", "drive-1", "documentLibrary", "t,1,2"), (rows[0].Status, rows[0].DriveId, rows[0].DriveType, rows[0].SiteIdGraph));
        Assert.False(rows[1].IsScannable);
        Assert.Equal(("Legal", "Access denied listing libraries for this site."), (rows[1].SiteName, rows[1].StatusMessage));
        // The skipped row's status only has to differ from Ready; its exact value is not checked.
        Assert.NotEqual("Ready", rows[1].Status);
    }

    [Fact]
    public void OuDiscoveryRepository_LatestSuccessfulRunReturnsOusWithNames()
    {
        using var tmp = new TempFolder();
        var db = tmp.File("audit.db");
        AuditDatabase.EnsureCreated(db);
        var repo = new OuDiscoveryRepository(db);
        var done = repo.BeginRun();
        repo.InsertOu(done, "OU=Sales,DC=corp,DC=local", "Sales");
        // A null OU name is allowed and read back as null.
        repo.InsertOu(done, "OU=HR,DC=corp,DC=local", null);
        repo.CompleteRun(done, "Completed", 2, null);
        // A later cancelled run with its own OU must change neither the latest successful run nor
        // the OU list.
        var cancelled = repo.BeginRun();
        repo.InsertOu(cancelled, "OU=Other,DC=corp,DC=local", "Other");
        repo.CompleteRun(cancelled, "Cancelled", 1, "Cancelled.");

        Assert.Equal(done, repo.GetLatestSuccessfulDiscoveryRunId());
        var ous = repo.GetOusForRun(done);
        // The (string?) cast makes both tuples share one nullable element type; the sequence must
        // also keep insertion order.
        Assert.Equal(new[] { ("OU=Sales,DC=corp,DC=local", (string?)"Sales"), ("OU=HR,DC=corp,DC=local", null) },
            ous.Select(o => (o.DistinguishedName, o.Name)));
    }

    [Fact]
    public void Example_SeedsSampleRunAndWritesItsReport()
    {
        using var tmp = new TempFolder();
        var db = tmp.File("example.db");
        // The example is loaded by assembly name and its entry point is invoked by reflection, so
        // the test runs exactly what its Main does.
        var entry = Assembly.Load("ConnectAudit.Example").EntryPoint!;
        // Main's single string[] parameter is wrapped in an object[]; the boxed int it returns is
        // the exit code.
        var exit = entry.Invoke(null, new object[] { new[] { db } });

        Assert.Equal(0, exit);
        // The example is expected to write example.html next to the database it was given.
        var html = File.ReadAllText(tmp.File("example.html"));
        Assert.Contains("Sample User", html);
        Assert.Contains("Demo Site", html);
    }
}

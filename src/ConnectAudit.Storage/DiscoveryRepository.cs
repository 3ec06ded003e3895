/*
 * Records SharePoint library discovery runs and the libraries each run inventoried. A run starts
 * with BeginDiscoveryRun as 'InProgress', gets one LibraryInventory row per library (InsertLibrary)
 * or per site that could not be read (InsertSkippedSite), and is closed by CompleteDiscoveryRun
 * with its final status and counts. The library grid and the permission scan read the newest
 * 'Completed' run back as LibraryInventoryRow. Each method opens and disposes its own connection,
 * so the instance holds only the file path.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ConnectAudit.Storage;

/// <summary>
/// Reads and writes the DiscoveryRun and LibraryInventory tables that AuditDatabase creates.
/// </summary>
public sealed class DiscoveryRepository
{
    /// <summary>InventoryStatus of a library that was listed; any other value marks a skipped site.</summary>
    private const string InventoryStatusOk = "Ok";

    private const string InventoryStatusSkipped = "Skipped";

    private readonly string _databaseFilePath;

    public DiscoveryRepository(string databaseFilePath)
    {
        _databaseFilePath = databaseFilePath;
    }

    /// <summary>
    /// Opens a run as 'InProgress' with a UTC start time and returns its id; callers create the
    /// database with AuditDatabase.EnsureCreated first.
    /// </summary>
    public long BeginDiscoveryRun()
    {
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(_databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO DiscoveryRun (StartedUtc, Status)
VALUES (datetime('now'), 'InProgress');
""";
        cmd.ExecuteNonQuery();
        // last_insert_rowid() is scoped to the connection, so it runs on the same one.
        cmd.CommandText = "SELECT last_insert_rowid();";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Stores one inventoried library (a Graph drive) of a site under the run.</summary>
    public void InsertLibrary(
        long runId,
        string? siteIdGraph,
        string? siteName,
        string? siteWebUrl,
        string? driveId,
        string? libraryName,
        string? driveType,
        string? webUrl)
        => InsertInventoryRow(runId, siteIdGraph, siteName, siteWebUrl, driveId, libraryName, driveType, webUrl, InventoryStatusOk, null);

    /// <summary>
    /// Stores a site whose libraries could not be listed: no drive, a 'Skipped' status and the
    /// reason, so the grid can show it as a row that cannot be scanned.
    /// </summary>
    public void InsertSkippedSite(long runId, string? siteIdGraph, string? siteName, string? siteWebUrl, string reason)
        => InsertInventoryRow(runId, siteIdGraph, siteName, siteWebUrl, null, null, null, null, InventoryStatusSkipped, reason);

    /// <summary>
    /// Stamps the completion time, status, counts and message; only the status 'Completed' makes
    /// the run visible to GetLatestSuccessfulDiscoveryRunId.
    /// </summary>
    public void CompleteDiscoveryRun(long runId, string status, int siteCount, int libraryCount, string? errorMessage)
    {
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(_databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
UPDATE DiscoveryRun
SET CompletedUtc = datetime('now'),
    Status = @status,
    SiteCount = @sites,
    LibraryCount = @libraries,
    ErrorMessage = @error
WHERE DiscoveryRunId = @id;
""";
        cmd.Parameters.AddWithValue("@status", status);
        cmd.Parameters.AddWithValue("@sites", siteCount);
        cmd.Parameters.AddWithValue("@libraries", libraryCount);
        cmd.Parameters.AddWithValue("@error", (object?)errorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", runId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the highest DiscoveryRunId whose status is 'Completed', or null when there is no
    /// such run or no file; runs left 'InProgress', 'Cancelled' or 'Failed' are skipped.
    /// </summary>
    public long? GetLatestSuccessfulDiscoveryRunId()
    {
        if (!File.Exists(_databaseFilePath))
        {
            return null;
        }

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(_databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT DiscoveryRunId
FROM DiscoveryRun
WHERE Status = 'Completed'
ORDER BY DiscoveryRunId DESC
LIMIT 1;
""";
        var val = cmd.ExecuteScalar();
        return val is null || val is DBNull ? null : Convert.ToInt64(val, CultureInfo.InvariantCulture);
    }

    /// <summary>Returns every row of the run in insertion order, skipped sites included.</summary>
    public IReadOnlyList<LibraryInventoryRow> GetLibrariesForRun(long runId)
    {
        var rows = new List<LibraryInventoryRow>();
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(_databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT InventoryStatus, SiteName, LibraryName, DriveType, SiteWebUrl, WebUrl, StatusMessage, SiteIdGraph, DriveId
FROM LibraryInventory
WHERE DiscoveryRunId = @run
ORDER BY Id;
""";
        cmd.Parameters.AddWithValue("@run", runId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string? Text(int i) => r.IsDBNull(i) ? null : r.GetString(i);
            var inventoried = string.Equals(r.GetString(0), InventoryStatusOk, StringComparison.OrdinalIgnoreCase);
            rows.Add(new LibraryInventoryRow(
                inventoried ? "Ready" : InventoryStatusSkipped,
                Text(1),
                Text(2),
                Text(3),
                Text(4),
                Text(5),
                Text(6),
                Text(7),
                Text(8)));
        }

        return rows;
    }

    private void InsertInventoryRow(
        long runId,
        string? siteIdGraph,
        string? siteName,
        string? siteWebUrl,
        string? driveId,
        string? libraryName,
        string? driveType,
        string? webUrl,
        string inventoryStatus,
        string? statusMessage)
    {
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(_databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO LibraryInventory (DiscoveryRunId, SiteIdGraph, SiteName, SiteWebUrl, DriveId, LibraryName, DriveType, WebUrl, InventoryStatus, StatusMessage, DiscoveredUtc)
VALUES (@run, @siteId, @siteName, @siteUrl, @driveId, @library, @driveType, @webUrl, @status, @message, datetime('now'));
""";
        cmd.Parameters.AddWithValue("@run", runId);
        cmd.Parameters.AddWithValue("@siteId", (object?)siteIdGraph ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@siteName", (object?)siteName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@siteUrl", (object?)siteWebUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@driveId", (object?)driveId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@library", (object?)libraryName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@driveType", (object?)driveType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@webUrl", (object?)webUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status", inventoryStatus);
        cmd.Parameters.AddWithValue("@message", (object?)statusMessage ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// One LibraryInventory row as the library grid shows it (its columns are generated from these
/// properties, in this order) and as the permission scan reads it. Status is "Ready" for an
/// inventoried library and "Skipped" for a site that could not be read, whose reason is in
/// StatusMessage.
/// </summary>
public sealed record LibraryInventoryRow(
    string Status,
    string? SiteName,
    string? LibraryName,
    string? DriveType,
    string? SiteWebUrl,
    string? WebUrl,
    string? StatusMessage,
    string? SiteIdGraph,
    string? DriveId)
{
    /// <summary>Only an inventoried library with a drive id can be scanned; the grid paints the others red.</summary>
    public bool IsScannable => Status == "Ready" && !string.IsNullOrWhiteSpace(DriveId);
}

/*
 * Records organizational-unit scans: BeginRun opens a run as 'InProgress', InsertOu stores each OU
 * as the directory search yields it, and CompleteRun closes the run with its status and count. The
 * OU grid reads back the newest 'Completed' run. Each method opens and disposes its own
 * connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ConnectAudit.Storage;

/// <summary>
/// Reads and writes the OuDiscoveryRun and OuInventory tables that AuditDatabase creates.
/// </summary>
public sealed class OuDiscoveryRepository
{
    private readonly string _databaseFilePath;

    public OuDiscoveryRepository(string databaseFilePath)
    {
        _databaseFilePath = databaseFilePath;
    }

    /// <summary>Opens a run as 'InProgress' and returns its id.</summary>
    public long BeginRun()
    {
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(_databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO OuDiscoveryRun (StartedUtc, Status)
VALUES (datetime('now'), 'InProgress');
""";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "SELECT last_insert_rowid();";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void InsertOu(long runId, string distinguishedName, string? name)
    {
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(_databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO OuInventory (OuDiscoveryRunId, DistinguishedName, Name, DiscoveredUtc)
VALUES (@run, @dn, @name, datetime('now'));
""";
        cmd.Parameters.AddWithValue("@run", runId);
        cmd.Parameters.AddWithValue("@dn", distinguishedName);
        cmd.Parameters.AddWithValue("@name", (object?)name ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Only the status 'Completed' makes the run visible to GetLatestSuccessfulDiscoveryRunId.</summary>
    public void CompleteRun(long runId, string status, int ouCount, string? errorMessage)
    {
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(_databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
UPDATE OuDiscoveryRun
SET CompletedUtc = datetime('now'),
    Status = @status,
    OuCount = @count,
    ErrorMessage = @error
WHERE OuDiscoveryRunId = @id;
""";
        cmd.Parameters.AddWithValue("@status", status);
        cmd.Parameters.AddWithValue("@count", ouCount);
        cmd.Parameters.AddWithValue("@error", (object?)errorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", runId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Returns the newest 'Completed' OU run, or null when there is none or no file.</summary>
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
SELECT OuDiscoveryRunId
FROM OuDiscoveryRun
WHERE Status = 'Completed'
ORDER BY OuDiscoveryRunId DESC
LIMIT 1;
""";
        var val = cmd.ExecuteScalar();
        return val is null || val is DBNull ? null : Convert.ToInt64(val, CultureInfo.InvariantCulture);
    }

    /// <summary>Returns the run's OUs in insertion order.</summary>
    public IReadOnlyList<OuInventoryRow> GetOusForRun(long runId)
    {
        var rows = new List<OuInventoryRow>();
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(_databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT Id, DistinguishedName, Name
FROM OuInventory
WHERE OuDiscoveryRunId = @run
ORDER BY Id;
""";
        cmd.Parameters.AddWithValue("@run", runId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            rows.Add(new OuInventoryRow(
                r.GetInt64(0),
                r.IsDBNull(1) ? "" : r.GetString(1),
                r.IsDBNull(2) ? null : r.GetString(2)));
        }

        return rows;
    }
}

/// <summary>One stored OU; the OU grid wraps it in a selectable row.</summary>
public sealed record OuInventoryRow(long Id, string DistinguishedName, string? Name);

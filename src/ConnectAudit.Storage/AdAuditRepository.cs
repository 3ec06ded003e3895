/*
 * Records directory audit runs and the data captured in each run in a SQLite file. BeginRun opens
 * a run and returns its id, which every insert method writes into AdAuditRunId. CompleteRun later
 * sets the run's final status and completion time, and GetLatestCompletedRunId finds the newest
 * run whose status is exactly 'Completed'. Each method opens and disposes its own connection, so
 * calls share only the file path and the run id. The bulk inserts write all rows in one
 * transaction with one reused command, and InsertFileShare returns the new share's row id, which
 * callers place in each AdFileShareAclInsert.ShareId before calling InsertFileShareAcls.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ConnectAudit.Storage;

public static partial class AdAuditRepository
{
    /// <summary>
    /// Only this method calls AuditDatabase.EnsureCreated, so it must run before any other method
    /// here touches a new file. The run starts as 'InProgress', and SQLite's datetime('now') stores
    /// the start time as UTC text.
    /// </summary>
    public static long BeginRun(string databaseFilePath, string domainName, string? notes = null)
    {
        AuditDatabase.EnsureCreated(databaseFilePath);
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO AdAuditRun (StartedUtc, Status, DomainName, Notes)
VALUES (datetime('now'), 'InProgress', @domain, @notes);
""";
        // domainName is declared non-nullable, but a null passed anyway is still stored as NULL
        // rather than failing.
        cmd.Parameters.AddWithValue("@domain", (object?)domainName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@notes", (object?)notes ?? DBNull.Value);
        cmd.ExecuteNonQuery();

        // last_insert_rowid() is scoped to the connection, so it must run on this same connection
        // right after the INSERT to return the new run's id.
        cmd.CommandText = "SELECT last_insert_rowid();";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Nothing checks that runId exists, so an unknown id updates zero rows without an error. Notes
    /// is overwritten, so passing null clears any notes set in BeginRun. Status is free text, and
    /// only the exact value 'Completed' makes the run visible to GetLatestCompletedRunId.
    /// </summary>
    public static void CompleteRun(string databaseFilePath, long runId, string status, string? notes = null)
    {
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
UPDATE AdAuditRun
SET CompletedUtc = datetime('now'),
    Status = @status,
    Notes = @notes
WHERE AdAuditRunId = @id;
""";
        cmd.Parameters.AddWithValue("@status", status);
        cmd.Parameters.AddWithValue("@notes", (object?)notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", runId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Returns the newest <c>AdAuditRunId</c> with <c>Status = 'Completed'</c>, or null.</summary>
    public static long? GetLatestCompletedRunId(string databaseFilePath)
    {
        // A missing file is treated as having no completed runs, and the method returns before any
        // connection is opened.
        if (!File.Exists(databaseFilePath))
        {
            return null;
        }

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        // "Newest" means the highest AdAuditRunId, not the latest timestamp. Runs left
        // 'InProgress' or closed with any other status are skipped, so after completed runs 3 and
        // 5 and an in-progress run 6, the result is 5.
        cmd.CommandText = """
SELECT AdAuditRunId
FROM AdAuditRun
WHERE Status = 'Completed'
ORDER BY AdAuditRunId DESC
LIMIT 1;
""";
        var val = cmd.ExecuteScalar();
        // ExecuteScalar returns null when no row matches, and both null and DBNull map to a null
        // result.
        return val is null || val is DBNull ? null : Convert.ToInt64(val, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes one AdUser row per input under runId. An empty list returns before any connection is
    /// opened.
    /// </summary>
    public static void InsertUsers(string databaseFilePath, long runId, IReadOnlyList<AdUserInsert> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        // All rows commit together. If any insert throws, the using disposes the uncommitted
        // transaction and none of the rows from this call are saved.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO AdUser (AdAuditRunId, SamAccountName, UserPrincipalName, DisplayName, DistinguishedName, OuName, Enabled)
VALUES (@run, @sam, @upn, @disp, @dn, @ou, @enabled);
""";
        // Each parameter is created once with a fixed SQLite type, and only its value is replaced
        // for each row, so the same command text is reused for every insert.
        var pRun = cmd.Parameters.Add("@run", SqliteType.Integer);
        var pSam = cmd.Parameters.Add("@sam", SqliteType.Text);
        var pUpn = cmd.Parameters.Add("@upn", SqliteType.Text);
        var pDisp = cmd.Parameters.Add("@disp", SqliteType.Text);
        var pDn = cmd.Parameters.Add("@dn", SqliteType.Text);
        var pOu = cmd.Parameters.Add("@ou", SqliteType.Text);
        var pEn = cmd.Parameters.Add("@enabled", SqliteType.Integer);
        // The run id is the same for every row, so it is bound once outside the loop.
        pRun.Value = runId;

        foreach (var r in rows)
        {
            // Null string properties are bound as DBNull, so they are stored as SQL NULL rather
            // than empty text.
            pSam.Value = (object?)r.SamAccountName ?? DBNull.Value;
            pUpn.Value = (object?)r.UserPrincipalName ?? DBNull.Value;
            pDisp.Value = (object?)r.DisplayName ?? DBNull.Value;
            pDn.Value = (object?)r.DistinguishedName ?? DBNull.Value;
            pOu.Value = (object?)r.OuName ?? DBNull.Value;
            // SQLite has no boolean type, so Enabled is stored as the integer 1 or 0.
            pEn.Value = r.Enabled ? 1 : 0;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Stores one row per user-to-group pair, keyed by distinguished names. Nothing here checks
    /// that those users or groups were also inserted for this run.
    /// </summary>
    public static void InsertUserMemberships(string databaseFilePath, long runId, IReadOnlyList<AdUserMembershipInsert> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO AdUserGroupMembership (AdAuditRunId, UserDistinguishedName, GroupDistinguishedName)
VALUES (@run, @udn, @gdn);
""";
        var pRun = cmd.Parameters.Add("@run", SqliteType.Integer);
        var pUdn = cmd.Parameters.Add("@udn", SqliteType.Text);
        var pGdn = cmd.Parameters.Add("@gdn", SqliteType.Text);
        pRun.Value = runId;

        foreach (var r in rows)
        {
            pUdn.Value = (object?)r.UserDistinguishedName ?? DBNull.Value;
            pGdn.Value = (object?)r.GroupDistinguishedName ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Stores group metadata for the run. GroupCategory and GroupScope are written as whatever text
    /// the caller supplies.
    /// </summary>
    public static void InsertGroups(string databaseFilePath, long runId, IReadOnlyList<AdGroupInsert> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO AdGroup (AdAuditRunId, DistinguishedName, SamAccountName, DisplayName, GroupCategory, GroupScope)
VALUES (@run, @dn, @sam, @disp, @cat, @scope);
""";
        var pRun = cmd.Parameters.Add("@run", SqliteType.Integer);
        var pDn = cmd.Parameters.Add("@dn", SqliteType.Text);
        var pSam = cmd.Parameters.Add("@sam", SqliteType.Text);
        var pDisp = cmd.Parameters.Add("@disp", SqliteType.Text);
        var pCat = cmd.Parameters.Add("@cat", SqliteType.Text);
        var pScope = cmd.Parameters.Add("@scope", SqliteType.Text);
        pRun.Value = runId;

        foreach (var r in rows)
        {
            pDn.Value = (object?)r.DistinguishedName ?? DBNull.Value;
            pSam.Value = (object?)r.SamAccountName ?? DBNull.Value;
            pDisp.Value = (object?)r.DisplayName ?? DBNull.Value;
            pCat.Value = (object?)r.GroupCategory ?? DBNull.Value;
            pScope.Value = (object?)r.GroupScope ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Stores group members by distinguished name, together with the member's name and object
    /// class, so that members which are not users can be kept too.
    /// </summary>
    public static void InsertGroupMembers(string databaseFilePath, long runId, IReadOnlyList<AdGroupMemberInsert> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO AdGroupMember (AdAuditRunId, GroupDistinguishedName, MemberDistinguishedName, MemberName, MemberObjectClass)
VALUES (@run, @gdn, @mdn, @mname, @mclass);
""";
        var pRun = cmd.Parameters.Add("@run", SqliteType.Integer);
        var pGdn = cmd.Parameters.Add("@gdn", SqliteType.Text);
        var pMdn = cmd.Parameters.Add("@mdn", SqliteType.Text);
        var pMn = cmd.Parameters.Add("@mname", SqliteType.Text);
        var pMc = cmd.Parameters.Add("@mclass", SqliteType.Text);
        pRun.Value = runId;

        foreach (var r in rows)
        {
            pGdn.Value = (object?)r.GroupDistinguishedName ?? DBNull.Value;
            pMdn.Value = (object?)r.MemberDistinguishedName ?? DBNull.Value;
            pMn.Value = (object?)r.MemberName ?? DBNull.Value;
            pMc.Value = (object?)r.MemberObjectClass ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Inserts a single share row without a transaction and returns its row id. For example, if the
    /// new row gets id 7, the ACL rows for that share must carry ShareId 7.
    /// </summary>
    public static long InsertFileShare(string databaseFilePath, long runId, AdFileShareInsert row)
    {
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO AdFileShare (AdAuditRunId, ServerName, ShareName, LocalPath, CaptureError)
VALUES (@run, @server, @share, @path, @err);
""";
        // CaptureError lets a share whose details could not be read still be recorded, with the
        // other fields possibly null.
        cmd.Parameters.AddWithValue("@run", runId);
        cmd.Parameters.AddWithValue("@server", (object?)row.ServerName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@share", (object?)row.ShareName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@path", (object?)row.LocalPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@err", (object?)row.CaptureError ?? DBNull.Value);
        cmd.ExecuteNonQuery();

        // The id comes from last_insert_rowid() on this same connection, as in BeginRun.
        cmd.CommandText = "SELECT last_insert_rowid();";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// ShareId is written exactly as given, so callers must use the id returned by InsertFileShare.
    /// The same empty-list, single-transaction and rollback rules as InsertUsers apply.
    /// </summary>
    public static void InsertFileShareAcls(string databaseFilePath, long runId, IReadOnlyList<AdFileShareAclInsert> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO AdFileShareAcl (AdAuditRunId, ShareId, PathType, RelativePath, Principal, AccessType, Rights, IsInherited)
VALUES (@run, @shareId, @pathType, @relPath, @principal, @accessType, @rights, @inherited);
""";
        var pRun = cmd.Parameters.Add("@run", SqliteType.Integer);
        var pShareId = cmd.Parameters.Add("@shareId", SqliteType.Integer);
        var pPathType = cmd.Parameters.Add("@pathType", SqliteType.Text);
        var pRelPath = cmd.Parameters.Add("@relPath", SqliteType.Text);
        var pPrincipal = cmd.Parameters.Add("@principal", SqliteType.Text);
        var pAccess = cmd.Parameters.Add("@accessType", SqliteType.Text);
        var pRights = cmd.Parameters.Add("@rights", SqliteType.Text);
        var pInherit = cmd.Parameters.Add("@inherited", SqliteType.Integer);
        pRun.Value = runId;

        foreach (var r in rows)
        {
            // ShareId is a long and is bound directly, because it can never be null.
            pShareId.Value = r.ShareId;
            pPathType.Value = (object?)r.PathType ?? DBNull.Value;
            pRelPath.Value = (object?)r.RelativePath ?? DBNull.Value;
            pPrincipal.Value = (object?)r.Principal ?? DBNull.Value;
            pAccess.Value = (object?)r.AccessType ?? DBNull.Value;
            pRights.Value = (object?)r.Rights ?? DBNull.Value;
            // IsInherited is stored as the integer 1 or 0.
            pInherit.Value = r.IsInherited ? 1 : 0;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Stores one row per printer, including any CaptureError text, so a printer that failed to
    /// capture fully still leaves a row.
    /// </summary>
    public static void InsertPrinters(string databaseFilePath, long runId, IReadOnlyList<AdPrinterInsert> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO AdPrinter (AdAuditRunId, ServerName, PrinterName, ShareName, DriverName, PortName, PrinterStatus, Location, CaptureError)
VALUES (@run, @server, @name, @share, @driver, @port, @status, @location, @err);
""";
        var pRun = cmd.Parameters.Add("@run", SqliteType.Integer);
        var pServer = cmd.Parameters.Add("@server", SqliteType.Text);
        var pName = cmd.Parameters.Add("@name", SqliteType.Text);
        var pShare = cmd.Parameters.Add("@share", SqliteType.Text);
        var pDrv = cmd.Parameters.Add("@driver", SqliteType.Text);
        var pPort = cmd.Parameters.Add("@port", SqliteType.Text);
        var pSt = cmd.Parameters.Add("@status", SqliteType.Text);
        var pLoc = cmd.Parameters.Add("@location", SqliteType.Text);
        var pErr = cmd.Parameters.Add("@err", SqliteType.Text);
        pRun.Value = runId;

        foreach (var r in rows)
        {
            pServer.Value = (object?)r.ServerName ?? DBNull.Value;
            pName.Value = (object?)r.PrinterName ?? DBNull.Value;
            pShare.Value = (object?)r.ShareName ?? DBNull.Value;
            pDrv.Value = (object?)r.DriverName ?? DBNull.Value;
            pPort.Value = (object?)r.PortName ?? DBNull.Value;
            pSt.Value = (object?)r.PrinterStatus ?? DBNull.Value;
            pLoc.Value = (object?)r.Location ?? DBNull.Value;
            pErr.Value = (object?)r.CaptureError ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Stores one row per OU-to-GPO link for the run, under the same transaction rules as the other
    /// bulk inserts.
    /// </summary>
    public static void InsertOuGpoLinks(string databaseFilePath, long runId, IReadOnlyList<AdOuGpoLinkInsert> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO AdOuGpoLink (AdAuditRunId, OuDistinguishedName, OuName, GpoDistinguishedName, GpoDisplayName, LinkOrder, IsEnforced)
VALUES (@run, @oudn, @ouname, @gpodn, @gponame, @order, @enforced);
""";
        var pRun = cmd.Parameters.Add("@run", SqliteType.Integer);
        var pOuDn = cmd.Parameters.Add("@oudn", SqliteType.Text);
        var pOuName = cmd.Parameters.Add("@ouname", SqliteType.Text);
        var pGpoDn = cmd.Parameters.Add("@gpodn", SqliteType.Text);
        var pGpoName = cmd.Parameters.Add("@gponame", SqliteType.Text);
        var pOrder = cmd.Parameters.Add("@order", SqliteType.Integer);
        var pEnforced = cmd.Parameters.Add("@enforced", SqliteType.Integer);
        pRun.Value = runId;

        foreach (var r in rows)
        {
            pOuDn.Value = (object?)r.OuDistinguishedName ?? DBNull.Value;
            pOuName.Value = (object?)r.OuName ?? DBNull.Value;
            pGpoDn.Value = (object?)r.GpoDistinguishedName ?? DBNull.Value;
            pGpoName.Value = (object?)r.GpoDisplayName ?? DBNull.Value;
            // LinkOrder is stored exactly as supplied, with no check on its range or for
            // duplicates within an OU.
            pOrder.Value = r.LinkOrder;
            // IsEnforced is stored as the integer 1 or 0.
            pEnforced.Value = r.IsEnforced ? 1 : 0;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }
}

/*
 * Records permission-audit runs and their grant rows in a local SQLite file, and turns one run
 * into a single self-contained HTML report. Callers open a run with BeginAuditRun, add rows to it
 * with InsertPermissionFacts and close it with CompleteAuditRun. ValidateSchema checks that the
 * expected tables exist, and InsertSampleData seeds a run without any discovery.
 * BuildSharePointHtml reads one run back as records whose text columns are never null and passes
 * them to the nested builder. The builder groups rows by site, library and normalized folder path,
 * merges each principal's roles, and compares every folder's grants with its parent folder and the
 * library root. It then writes the HTML, CSS and a script for search, flagged-only filtering,
 * jumping to folders and a structure overview. Each public method opens and disposes its own
 * connection, so no state carries over between calls.
 */
using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ConnectAudit.Storage;

/// <summary>
/// Stateless entry points. Every method takes the database path and builds its connection through
/// AuditDatabase.GetConnectionString, so calls can come from any thread or process in any order,
/// except that a run id must exist before rows are inserted for it or it is completed.
/// </summary>
public static class AuditRepository
{
    /// <summary>
    /// Returns a success flag and a message meant for the user instead of throwing. The result is
    /// Ok only when the file exists and all fifteen listed tables are present.
    /// </summary>
    public static (bool Ok, string Detail) ValidateSchema(string databaseFilePath)
    {
        try
        {
            // The file is checked before any connection is opened, so a missing file is reported
            // with setup advice instead of as a missing-table error.
            if (!File.Exists(databaseFilePath))
                return (false, $"Database file not found: {databaseFilePath}. Launch Connect Audit once or run ConnectAudit.Ingest.exe seed.");

            using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
            conn.Open();
            using var cmd = conn.CreateCommand();
            // This IN list and the array walked below must name the same tables. A table added to
            // only one of them is either never fetched, so it is always reported missing, or never
            // required.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name IN (\r\n" +
                              "    'AuditRun','PermissionFact','DiscoveryRun','LibraryInventory','AuditRequest',\r\n" +
                              "    'AdAuditRun','AdUser','AdUserGroupMembership','AdGroup','AdGroupMember',\r\n" +
                              "    'AdFileShare','AdFileShareAcl','AdPrinter',\r\n" +
                              "    'OuDiscoveryRun','OuInventory'\r\n" +
                              ");";
            // Table names are matched case-insensitively, so a table created with different casing
            // still counts as present.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                    found.Add(r.GetString(0));
            }

            // Tables are checked in this fixed order and only the first missing one is reported.
            // For example, a file lacking both AdUser and OuInventory reports AdUser alone.
            foreach (var t in new[] { "AuditRun", "PermissionFact", "DiscoveryRun", "LibraryInventory", "AuditRequest",
                                      "AdAuditRun", "AdUser", "AdUserGroupMembership", "AdGroup", "AdGroupMember",
                                      "AdFileShare", "AdFileShareAcl", "AdPrinter", "OuDiscoveryRun", "OuInventory" })
            {
                if (!found.Contains(t))
                    return (false, $"Missing table {t}. Delete the db file and restart to recreate schema.");
            }

            return (true, "Local database OK.");
        }
        catch (Exception ex)
        {
            // Any failure, such as an unreadable file or a failed open or query, becomes a false
            // result carrying the exception message, so callers never need a try block around this
            // method.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Inserts a new AuditRun row with a start time and returns its id. That id is the key later
    /// passed to InsertPermissionFacts, CompleteAuditRun and the HTML export.
    /// </summary>
    public static long BeginAuditRun(string databaseFilePath, string source, string? notes = null)
    {
        // EnsureCreated runs before the insert, as it does in InsertSampleData and
        // BuildSharePointHtml. InsertPermissionFacts and CompleteAuditRun skip it and depend on a
        // run having been begun first.
        AuditDatabase.EnsureCreated(databaseFilePath);
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        // SQLite's datetime('now') is UTC text in the fixed-width form YYYY-MM-DD HH:MM:SS. This
        // lets GetLatestAuditRunId sort on the text and still get chronological order.
        cmd.CommandText = """
INSERT INTO AuditRun (StartedUtc, Source, Notes)
VALUES (datetime('now'), @src, @notes);
""";
        cmd.Parameters.AddWithValue("@src", source);
        // A C# null cannot be bound as a parameter value, so missing notes are sent as DBNull and
        // stored as SQL NULL.
        cmd.Parameters.AddWithValue("@notes", (object?)notes ?? DBNull.Value);
        cmd.ExecuteNonQuery();
        // last_insert_rowid is scoped to the connection. Reusing the same connection and command
        // therefore returns the id of the row just inserted; the earlier parameters stay attached
        // but this statement does not use them.
        cmd.CommandText = "SELECT last_insert_rowid();";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Input shape for one permission grant. Every field may be null and is stored as NULL.
    /// SiteKind is last and optional so callers without a site classification can omit it.
    /// </summary>
    public sealed record PermissionFactInsert(
        string? SiteName,
        string? SiteWebUrl,
        string? LibraryName,
        string? ItemPath,
        string? Roles,
        string? PermissionKind,
        string? Principal,
        string? Detail,
        string? LinkType,
        string? LinkScope,
        string? SiteKind = null);

    /// <summary>
    /// Writes all rows for one run inside a single transaction, reusing one prepared command whose
    /// parameter values are swapped for each row.
    /// </summary>
    public static void InsertPermissionFacts(string databaseFilePath, long auditRunId, IReadOnlyList<PermissionFactInsert> rows)
    {
        // An empty list returns before any connection is opened, so nothing is written and no
        // error is raised.
        if (rows.Count == 0)
            return;

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        // All inserts share this transaction. If any insert throws, the transaction is disposed
        // without Commit and none of the batch is kept, so a run never holds a partial batch from
        // one call.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO PermissionFact (
    AuditRunId, SiteName, SiteWebUrl, LibraryName, ItemPath, Roles, PermissionKind,
    Principal, Detail, LinkType, LinkScope, SiteKind
) VALUES (
    @run, @sn, @su, @ln, @ip, @roles, @pk, @pr, @det, @lt, @ls, @sk
);
""";
        // Parameters are created once with fixed SQLite types and only their values change inside
        // the loop. Each parameter name must match its placeholder in the INSERT text.
        var pRun = cmd.Parameters.Add("@run", SqliteType.Integer);
        var pSn = cmd.Parameters.Add("@sn", SqliteType.Text);
        var pSu = cmd.Parameters.Add("@su", SqliteType.Text);
        var pLn = cmd.Parameters.Add("@ln", SqliteType.Text);
        var pIp = cmd.Parameters.Add("@ip", SqliteType.Text);
        var pRo = cmd.Parameters.Add("@roles", SqliteType.Text);
        var pPk = cmd.Parameters.Add("@pk", SqliteType.Text);
        var pPr = cmd.Parameters.Add("@pr", SqliteType.Text);
        var pDe = cmd.Parameters.Add("@det", SqliteType.Text);
        var pLt = cmd.Parameters.Add("@lt", SqliteType.Text);
        var pLs = cmd.Parameters.Add("@ls", SqliteType.Text);
        var pSk = cmd.Parameters.Add("@sk", SqliteType.Text);

        // The run id is the same for every row, so it is set once outside the loop.
        pRun.Value = auditRunId;
        foreach (var row in rows)
        {
            // Every nullable field maps to DBNull when null. Assigning a raw null here would leave
            // the parameter without a usable value.
            pSn.Value = (object?)row.SiteName ?? DBNull.Value;
            pSu.Value = (object?)row.SiteWebUrl ?? DBNull.Value;
            pLn.Value = (object?)row.LibraryName ?? DBNull.Value;
            pIp.Value = (object?)row.ItemPath ?? DBNull.Value;
            pRo.Value = (object?)row.Roles ?? DBNull.Value;
            pPk.Value = (object?)row.PermissionKind ?? DBNull.Value;
            pPr.Value = (object?)row.Principal ?? DBNull.Value;
            pDe.Value = (object?)row.Detail ?? DBNull.Value;
            pLt.Value = (object?)row.LinkType ?? DBNull.Value;
            pLs.Value = (object?)row.LinkScope ?? DBNull.Value;
            pSk.Value = (object?)row.SiteKind ?? DBNull.Value;
            // This insert supplies no CapturedUtc value, although the report reads that column
            // back later.
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Stamps the completion time and replaces Notes. Passing null clears any notes written by
    /// BeginAuditRun. An unknown id updates zero rows and raises no error.
    /// </summary>
    public static void CompleteAuditRun(string databaseFilePath, long auditRunId, string? notes = null)
    {
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
UPDATE AuditRun
SET CompletedUtc = datetime('now'),
    Notes = @notes
WHERE AuditRunId = @id;
""";
        cmd.Parameters.AddWithValue("@notes", (object?)notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", auditRunId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the id of the run with the newest start time, or null when there is no file or no
    /// runs. Unlike the other writers, it never creates the database.
    /// </summary>
    public static long? GetLatestAuditRunId(string databaseFilePath)
    {
        if (!File.Exists(databaseFilePath))
            return null;

        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The sort works on the fixed-width UTC text written by datetime('now'), so the lexical
        // order matches the time order.
        cmd.CommandText = "SELECT AuditRunId FROM AuditRun ORDER BY StartedUtc DESC LIMIT 1;";
        var o = cmd.ExecuteScalar();
        // ExecuteScalar yields null when the table has no rows. DBNull is checked too, so both
        // cases map to a null result.
        if (o is null || o is DBNull)
            return null;
        return Convert.ToInt64(o);
    }

    /// <summary>Inserts one run with one row so HTML export can be tested without remote discovery.</summary>
    public static long InsertSampleData(string databaseFilePath)
    {
        // Both inserts run in one transaction, so the seed either leaves a run together with its
        // row, or leaves nothing.
        AuditDatabase.EnsureCreated(databaseFilePath);
        using var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using var tx = conn.BeginTransaction();
        long runId;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO AuditRun (StartedUtc, CompletedUtc, Source, Notes)
VALUES (datetime('now'), datetime('now'), 'Seed', 'Sample data for HTML export test');
""";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "SELECT last_insert_rowid();";
            runId = Convert.ToInt64(cmd.ExecuteScalar());
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The single row sits at item path '/', so the report treats it as the library root
            // grant. Its empty detail, link and scope strings are stored as empty text, not NULL.
            cmd.CommandText = """
INSERT INTO PermissionFact (AuditRunId, SiteName, SiteWebUrl, LibraryName, ItemPath, Roles, PermissionKind, Principal, Detail, LinkType, LinkScope, SiteKind)
VALUES (@run, 'Demo Site', 'https://contoso.sharepoint.com/sites/demo', 'Documents', '/', 'read', 'direct', 'user: Sample User', '', '', '', 'Group-connected (no Teams)');
""";
            cmd.Parameters.AddWithValue("@run", runId);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return runId;
    }

    /// <summary>
    /// Writes the report as UTF-8 with a byte-order mark and replaces any existing file at the
    /// output path.
    /// </summary>
    public static void ExportHtml(string databaseFilePath, long auditRunId, string outputFilePath)
    {
        var html = BuildSharePointHtml(databaseFilePath, auditRunId);
        File.WriteAllText(outputFilePath, html, new UTF8Encoding(true));
    }

    /// <summary>
    /// Loads every row of one run and renders the full HTML page as a string. ExportHtml calls
    /// this, and other callers can use it to show the report without writing a file.
    /// </summary>
    public static string BuildSharePointHtml(string databaseFilePath, long auditRunId)
    {
        // EnsureCreated runs before the read, so an id with no rows produces a report with the
        // empty-state message instead of a query failure.
        AuditDatabase.EnsureCreated(databaseFilePath);
        var rows = new List<PermissionRow>();
        using (var conn = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath)))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // COALESCE turns a NULL SiteKind into empty text before it reaches the reader. The
            // ORDER BY only fixes the initial order, because the builder regroups and re-sorts by
            // site, library, path and principal.
            cmd.CommandText = """
SELECT SiteName, SiteWebUrl, LibraryName, ItemPath, Roles, PermissionKind,
       Principal, Detail, LinkType, LinkScope, COALESCE(SiteKind, ''), CapturedUtc
FROM PermissionFact
WHERE AuditRunId = @id
ORDER BY SiteName, LibraryName, ItemPath, Principal;
""";
            cmd.Parameters.AddWithValue("@id", auditRunId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Each column is read by ordinal in the SELECT order, and a NULL becomes an empty
                // string. Downstream code therefore sees no nulls, although its helpers still
                // guard with K and E.
                rows.Add(new PermissionRow(
                    r.IsDBNull(0) ? "" : r.GetString(0),
                    r.IsDBNull(1) ? "" : r.GetString(1),
                    r.IsDBNull(2) ? "" : r.GetString(2),
                    r.IsDBNull(3) ? "" : r.GetString(3),
                    r.IsDBNull(4) ? "" : r.GetString(4),
                    r.IsDBNull(5) ? "" : r.GetString(5),
                    r.IsDBNull(6) ? "" : r.GetString(6),
                    r.IsDBNull(7) ? "" : r.GetString(7),
                    r.IsDBNull(8) ? "" : r.GetString(8),
                    r.IsDBNull(9) ? "" : r.GetString(9),
                    r.IsDBNull(10) ? "" : r.GetString(10),
                    r.IsDBNull(11) ? "" : r.GetString(11)));
            }
        }

        return HtmlReportBuilder.Build(auditRunId, rows);
    }

    /// <summary>
    /// Read-side form of a stored grant. All fields are non-null text, and CapturedUtc is kept as
    /// the stored string, never parsed.
    /// </summary>
    private sealed record PermissionRow(
        string SiteName,
        string SiteWebUrl,
        string LibraryName,
        string ItemPath,
        string Roles,
        string PermissionKind,
        string Principal,
        string Detail,
        string LinkType,
        string LinkScope,
        string SiteKind,
        string CapturedUtc);

    /// <summary>
    /// Renders one run's rows as a single HTML document. All helpers are pure functions of the rows
    /// passed in, apart from the generation timestamp.
    /// </summary>
    private static class HtmlReportBuilder
    {
        /// <summary>
        /// Every value taken from the database goes through this before it is written into markup
        /// or attributes; null is written as nothing.
        /// </summary>
        private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// Sites are keyed by web URL when one is present and by name otherwise. Two rows with the
        /// same URL but different site names therefore land in one site section, whose title comes
        /// from its first row.
        /// </summary>
        private static string SiteKey(PermissionRow r)
            => string.IsNullOrWhiteSpace(r.SiteWebUrl) ? r.SiteName : r.SiteWebUrl;

        /// <summary>Hides "unavailable" and generic unknown-site-type labels from the export.</summary>
        private static string? SiteKindForDisplay(string? stored)
        {
            // A blank kind, one containing the unavailable-type phrase, or the exact generic
            // unknown label returns null. A null kind means the site header shows no badge at all.
            if (string.IsNullOrWhiteSpace(stored))
                return null;
            if (stored.Contains("site type unavailable", StringComparison.OrdinalIgnoreCase))
                return null;
            if (string.Equals(stored, "SharePoint (unknown site type)", StringComparison.OrdinalIgnoreCase))
                return null;
            return stored;
        }

        /// <summary>
        /// Checks run top to bottom and the first substring match wins. A kind that contains
        /// several of these words gets the class of whichever check comes first.
        /// </summary>
        private static string BadgeClass(string? kind)
        {
            if (string.IsNullOrWhiteSpace(kind))
                return "badge badge-neutral";
            if (kind.Contains("Teams", StringComparison.OrdinalIgnoreCase))
                return "badge badge-teams";
            if (kind.Contains("Personal", StringComparison.OrdinalIgnoreCase))
                return "badge badge-onedrive";
            if (kind.Contains("Group-connected", StringComparison.OrdinalIgnoreCase))
                return "badge badge-group";
            if (kind.Contains("unknown", StringComparison.OrdinalIgnoreCase))
                return "badge badge-neutral";
            if (kind.Contains("SharePoint site", StringComparison.OrdinalIgnoreCase))
                return "badge badge-sp";
            return "badge badge-neutral";
        }

        /// <summary>
        /// Counts non-empty segments after trimming slashes. For example, "/a/b/" gives 2, "a"
        /// gives 1, and both "/" and blank give 0. BuildPathTree uses this to visit parents before
        /// children.
        /// </summary>
        private static int PathDepth(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || path == "/")
                return 0;
            return path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>Library-relative path for display (library name followed by the item path).</summary>
        private static string LibraryRelativeFullPath(PermissionRow r)
        {
            // A blank library name becomes "(Library)" and a missing leading slash is added. For
            // example, library "Docs" with item path "a/b" gives "Docs/a/b", which is used as the
            // hover title on each row's path cell.
            var lib = string.IsNullOrWhiteSpace(r.LibraryName) ? "(Library)" : r.LibraryName.Trim();
            var ip = string.IsNullOrWhiteSpace(r.ItemPath) ? "/" : r.ItemPath;
            if (!ip.StartsWith('/'))
                ip = "/" + ip;
            return lib + ip;
        }

        /// <summary>
        /// Orders rows shallowest first, then by path ignoring case.
        /// </summary>
        private static IEnumerable<PermissionRow> OrderRowsByPathDepthThenPath(IEnumerable<PermissionRow> rows)
            => rows.OrderBy(r => PathDepth(r.ItemPath)).ThenBy(r => r.ItemPath, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null-to-empty helper used in grouping keys, signatures and search text, so those never
        /// contain the text "null".
        /// </summary>
        private static string K(string? s) => s ?? "";

        /// <summary>
        /// Produces the path key that rows are grouped and looked up by. Blank input and "/" both
        /// give "/", "a/b" gives "/a/b", and "//a" stays unchanged. Surrounding spaces are trimmed
        /// and a trailing slash is kept.
        /// </summary>
        private static string NormalizePathKey(string? path)
        {
            var p = (path ?? "").Trim();
            if (string.IsNullOrEmpty(p) || p == "/")
                return "/";
            if (!p.StartsWith('/'))
                return "/" + p.TrimStart('/');
            return p;
        }

        /// <summary>Lower rank = higher sort priority (Owner → Write → Read → others).</summary>
        private static int RoleSortRank(string role)
        {
            // Role names are compared after trimming and lowercasing, so " Owner " ranks 0. Any
            // role other than owner, write or read ranks 50 and sorts after those three.
            var r = role.Trim().ToLowerInvariant();
            return r switch
            {
                "owner" => 0,
                "write" => 1,
                "read" => 2,
                _ => 50
            };
        }

        /// <summary>Merges every grant role for one principal into a single display string (split commas, dedupe, sort by rank).</summary>
        private static string MergeRoleStrings(IEnumerable<string?> roleColumns)
        {
            // The set ignores case, so "Read" and "read" from different rows count once, and the
            // first spelling seen is kept.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var col in roleColumns)
            {
                // A comma-separated role cell is split into separate roles. For example, the
                // inputs "Read, write" and "owner" give the set {Read, write, owner}.
                foreach (var part in K(col).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (part.Length > 0)
                        set.Add(part);
                }
            }

            if (set.Count == 0)
                return "";

            // Sorts by rank and then alphabetically. The example above joins to "owner, write,
            // Read", and an input with no roles at all gives the empty string.
            return string.Join(", ", set.OrderBy(RoleSortRank).ThenBy(r => r, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>One row per same direct-permission principal and grant shape at the same path: Owner, Write, Read collapse into one combined Roles string.</summary>
        private static List<PermissionRow> MergeRowsSamePrincipalAndGrant(IEnumerable<PermissionRow> rows)
        {
            // Expects rows for a single principal, which is how Build calls it. The rows are
            // bucketed by path and grant shape, and each bucket becomes one row whose roles are
            // merged.
            var merged = new List<PermissionRow>();
            // The key leaves out Principal and Roles. For example, two rows for the same principal
            // at "/x" with kind "direct", roles "read" and "write", and identical link, scope and
            // detail become one row with roles "write, read".
            var groups = rows.GroupBy(r => (NormalizePathKey(r.ItemPath), K(r.PermissionKind), K(r.LinkType), K(r.LinkScope), K(r.Detail)));
            foreach (var g in groups)
            {
                var list = g.ToList();
                var roles = MergeRoleStrings(list.Select(r => r.Roles));
                // The newest capture time wins by ordinal text comparison, which matches time
                // order while all values share one fixed-width format.
                var cap = list.MaxBy(r => r.CapturedUtc, StringComparer.Ordinal)!.CapturedUtc;
                var template = list[0];
                // The first row supplies site, library and principal, while the path is replaced
                // by the normalized key. The Path column therefore shows "/a" even when the stored
                // item path was "a".
                merged.Add(template with { ItemPath = g.Key.Item1, Roles = roles, CapturedUtc = cap });
            }

            return merged;
        }

        /// <summary>Parent folder key of a path, or null for the library root.</summary>
        private static string? ParentPathKey(string fullPath)
        {
            // Returns the key of the immediate parent folder. For example, "/a/b" gives "/a", "/a"
            // gives "/" because the last slash is at index 0, and "/" gives null because the root
            // has no parent.
            var f = NormalizePathKey(fullPath);
            if (f == "/")
                return null;
            var trimmed = f.TrimEnd('/');
            var pos = trimmed.LastIndexOf('/');
            return pos <= 0 ? "/" : trimmed.Substring(0, pos);
        }

        /// <summary>Stable string used to compare grant sets between tree nodes (same path may appear as multiple rows).</summary>
        private static string PermissionSignature(IReadOnlyList<PermissionRow> rows)
        {
            // Builds a string that compares equal for two nodes exactly when they hold the same
            // grants, whatever order their rows arrive in. Each row becomes six tab-separated
            // fields, and the rows are sorted and joined with newlines.
            if (rows.Count == 0)
                return "";
            // The sort ignores case, but the field text is kept as is. Two nodes that differ only
            // in letter case therefore still produce different signatures and are flagged as
            // differing.
            return string.Join(
                "\n",
                rows.OrderBy(r => K(r.Principal), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => K(r.PermissionKind), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => K(r.LinkType), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => K(r.LinkScope), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => K(r.Roles), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => K(r.Detail), StringComparer.OrdinalIgnoreCase)
                    .Select(r => $"{K(r.Principal)}\t{K(r.Roles)}\t{K(r.PermissionKind)}\t{K(r.LinkType)}\t{K(r.LinkScope)}\t{K(r.Detail)}"));
        }

        /// <summary>
        /// Value form of one grant. Its six fields together identify a grant for the diffing below;
        /// site, library, path and capture time are deliberately not part of it.
        /// </summary>
        private readonly struct GrantLine
        {
            public GrantLine(
                string Principal,
                string Roles,
                string PermissionKind,
                string LinkType,
                string LinkScope,
                string Detail)
            {
                this.Principal = Principal;
                this.Roles = Roles;
                this.PermissionKind = PermissionKind;
                this.LinkType = LinkType;
                this.LinkScope = LinkScope;
                this.Detail = Detail;
            }

            public string Principal { get; init; }
            public string Roles { get; init; }
            public string PermissionKind { get; init; }
            public string LinkType { get; init; }
            public string LinkScope { get; init; }
            public string Detail { get; init; }
        }

        /// <summary>
        /// Per-folder comparison results against the parent folder and the library root. Missing
        /// and added hold whole grants, while changed holds the principal with a summary before and
        /// after.
        /// </summary>
        private sealed class PathGrantDiff
        {
            public List<GrantLine> MissingVsParent { get; } = new();
            public List<GrantLine> AddedVsParent { get; } = new();
            public List<(string Principal, string OldGrant, string NewGrant)> ChangedVsParent { get; } = new();
            public List<GrantLine> MissingVsRoot { get; } = new();
            public List<GrantLine> AddedVsRoot { get; } = new();
            public List<(string Principal, string OldGrant, string NewGrant)> ChangedVsRoot { get; } = new();

            /// <summary>
            /// True when any of the six lists is non-empty. This decides whether the inline counts
            /// and the detail panel are written at all.
            /// </summary>
            public bool HasAny =>
                MissingVsParent.Count > 0 || AddedVsParent.Count > 0 || ChangedVsParent.Count > 0
                || MissingVsRoot.Count > 0 || AddedVsRoot.Count > 0 || ChangedVsRoot.Count > 0;
        }

        /// <summary>
        /// Bit flags for one table row. Added and changed can both be set against the same
        /// baseline, and the parent bits and root bits are set independently.
        /// </summary>
        [Flags]
        private enum RowDiffFlags
        {
            None = 0,
            AddedVsParent = 1 << 1,
            ChangedVsParent = 1 << 2,
            AddedVsRoot = 1 << 4,
            ChangedVsRoot = 1 << 5
        }

        /// <summary>
        /// Copies the six identifying fields, with null turned into empty text.
        /// </summary>
        private static GrantLine ToGrantLine(PermissionRow r)
            => new(K(r.Principal), K(r.Roles), K(r.PermissionKind), K(r.LinkType), K(r.LinkScope), K(r.Detail));

        /// <summary>
        /// Exact identity of a grant. The keys are compared ordinally, so a difference in case or
        /// spacing in any of the six fields counts as a different grant.
        /// </summary>
        private static string GrantLineKey(GrantLine g)
            => $"{g.Principal}\t{g.Roles}\t{g.PermissionKind}\t{g.LinkType}\t{g.LinkScope}\t{g.Detail}";

        /// <summary>
        /// Gives a set of grant keys so that membership checks in the diff loops are constant time.
        /// </summary>
        private static HashSet<string> GrantLineKeys(IReadOnlyList<PermissionRow> rows)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in rows)
                set.Add(GrantLineKey(ToGrantLine(r)));
            return set;
        }

        /// <summary>
        /// Trims the principal and shows "(Unknown principal)" when nothing is left.
        /// </summary>
        private static string PrincipalDisplay(string? principal)
        {
            var p = principal?.Trim();
            return string.IsNullOrEmpty(p) ? "(Unknown principal)" : p;
        }

        /// <summary>
        /// Describes everything one principal holds within a row list, matching the principal
        /// case-insensitively. For example, a principal with roles "read" and kind "direct" gives
        /// "read · direct". Scope and detail are left out, and a principal with no rows gives
        /// "(none)".
        /// </summary>
        private static string SummarizePrincipalGrants(IEnumerable<PermissionRow> rows, string principal)
        {
            var parts = rows
                .Where(r => string.Equals(K(r.Principal), principal, StringComparison.OrdinalIgnoreCase))
                .Select(ToGrantLine)
                .DistinctBy(GrantLineKey)
                .OrderBy(g => g.Roles, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var bits = new List<string>();
                    if (!string.IsNullOrEmpty(g.Roles))
                        bits.Add(g.Roles);
                    if (!string.IsNullOrEmpty(g.PermissionKind))
                        bits.Add(g.PermissionKind);
                    if (!string.IsNullOrEmpty(g.LinkType))
                        bits.Add(g.LinkType);
                    // A grant with no roles, kind or link still produces a visible entry instead
                    // of an empty string.
                    return bits.Count > 0 ? string.Join(" · ", bits) : "(grant)";
                })
                .ToList();

            return parts.Count > 0 ? string.Join("; ", parts) : "(none)";
        }

        /// <summary>
        /// Compares the grants of one folder with its parent's and with the library root's. It
        /// returns exact-key differences and a per-principal summary of changes for each baseline.
        /// </summary>
        private static PathGrantDiff ComputeGrantDiff(
            IReadOnlyList<PermissionRow> current,
            IReadOnlyList<PermissionRow> parent,
            IReadOnlyList<PermissionRow> root)
        {
            var diff = new PathGrantDiff();
            {
                // With all three lists empty there is nothing to compare, so an empty diff with
                // HasAny false is returned.
                if (current.Count == 0 && parent.Count == 0 && root.Count == 0)
                    return diff;

                var parentKeys = GrantLineKeys(parent);
                var currentKeys = GrantLineKeys(current);
                var rootKeys = GrantLineKeys(root);

                // A grant is missing when the baseline has its exact key and the current folder
                // does not. Added is the same test in the other direction. DistinctBy stops
                // duplicate rows from being listed twice.
                foreach (var g in parent.Select(ToGrantLine).DistinctBy(GrantLineKey))
                {
                    if (!currentKeys.Contains(GrantLineKey(g)))
                        diff.MissingVsParent.Add(g);
                }

                foreach (var g in current.Select(ToGrantLine).DistinctBy(GrantLineKey))
                {
                    if (!parentKeys.Contains(GrantLineKey(g)))
                        diff.AddedVsParent.Add(g);
                }

                foreach (var g in root.Select(ToGrantLine).DistinctBy(GrantLineKey))
                {
                    if (!currentKeys.Contains(GrantLineKey(g)))
                        diff.MissingVsRoot.Add(g);
                }

                foreach (var g in current.Select(ToGrantLine).DistinctBy(GrantLineKey))
                {
                    if (!rootKeys.Contains(GrantLineKey(g)))
                        diff.AddedVsRoot.Add(g);
                }

                // A principal counts as changed only when it appears on both sides and its
                // summaries differ, ignoring case. For example, a principal with "read · direct"
                // on the parent and "write · direct" here shows up once in missing, once in added,
                // and as one changed entry from "read · direct" to "write · direct".
                foreach (var principal in parent.Select(r => K(r.Principal))
                             .Union(current.Select(r => K(r.Principal)), StringComparer.OrdinalIgnoreCase)
                             .Where(p => p.Length > 0)
                             .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var oldSum = SummarizePrincipalGrants(parent, principal);
                    var newSum = SummarizePrincipalGrants(current, principal);
                    if (!string.Equals(oldSum, newSum, StringComparison.OrdinalIgnoreCase)
                        && parent.Any(p => string.Equals(K(p.Principal), principal, StringComparison.OrdinalIgnoreCase))
                        && current.Any(c => string.Equals(K(c.Principal), principal, StringComparison.OrdinalIgnoreCase)))
                        diff.ChangedVsParent.Add((PrincipalDisplay(principal), oldSum, newSum));
                }

                // Repeats the same per-principal rule against the library root rows.
                foreach (var principal in root.Select(r => K(r.Principal))
                             .Union(current.Select(r => K(r.Principal)), StringComparer.OrdinalIgnoreCase)
                             .Where(p => p.Length > 0)
                             .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var oldSum = SummarizePrincipalGrants(root, principal);
                    var newSum = SummarizePrincipalGrants(current, principal);
                    if (!string.Equals(oldSum, newSum, StringComparison.OrdinalIgnoreCase)
                        && root.Any(p => string.Equals(K(p.Principal), principal, StringComparison.OrdinalIgnoreCase))
                        && current.Any(c => string.Equals(K(c.Principal), principal, StringComparison.OrdinalIgnoreCase)))
                        diff.ChangedVsRoot.Add((PrincipalDisplay(principal), oldSum, newSum));
                }

                return diff;
            }
        }

        /// <summary>
        /// Flags a single row against the two baselines. It rebuilds the key sets on each call, so
        /// it costs one pass over the parent and root rows per table row.
        /// </summary>
        private static RowDiffFlags ClassifyRow(
            PermissionRow row,
            IReadOnlyList<PermissionRow> parent,
            IReadOnlyList<PermissionRow> root)
        {
            var flags = RowDiffFlags.None;
            var key = GrantLineKey(ToGrantLine(row));
            var principal = K(row.Principal);
            var parentKeys = GrantLineKeys(parent);
            var rootKeys = GrantLineKeys(root);

            // The row is only judged when the baseline has rows. It is added when its exact key is
            // absent, and also changed when the same principal holds some other grant on that
            // baseline.
            if (parent.Count > 0 && !parentKeys.Contains(key))
            {
                flags |= RowDiffFlags.AddedVsParent;
                if (parent.Any(p => string.Equals(K(p.Principal), principal, StringComparison.OrdinalIgnoreCase)))
                    flags |= RowDiffFlags.ChangedVsParent;
            }

            if (root.Count > 0 && !rootKeys.Contains(key))
            {
                flags |= RowDiffFlags.AddedVsRoot;
                if (root.Any(p => string.Equals(K(p.Principal), principal, StringComparison.OrdinalIgnoreCase)))
                    flags |= RowDiffFlags.ChangedVsRoot;
            }

            return flags;
        }

        /// <summary>
        /// Changed outranks added, so a row flagged both ways gets the amber changed styling.
        /// Returns an empty string when no flag is set, and the caller then writes a plain tr.
        /// </summary>
        private static string RowDiffCssClass(RowDiffFlags flags)
        {
            if (flags == RowDiffFlags.None)
                return "";
            if ((flags & (RowDiffFlags.ChangedVsParent | RowDiffFlags.ChangedVsRoot)) != 0)
                return "perm-row-changed";
            if ((flags & (RowDiffFlags.AddedVsParent | RowDiffFlags.AddedVsRoot)) != 0)
                return "perm-row-added";
            return "";
        }

        /// <summary>
        /// Writes at most one badge per baseline, and changed takes precedence over added. The
        /// count checks mirror ClassifyRow, so a baseline without rows never gets a badge, and
        /// "match" is written whenever no badge results.
        /// </summary>
        private static string FormatRowDiffBadges(RowDiffFlags flags, IReadOnlyList<PermissionRow> parent, IReadOnlyList<PermissionRow> root)
        {
            if (flags == RowDiffFlags.None)
                return "<span class=\"perm-status perm-status-same\">match</span>";

            var badges = new List<string>();
            if (parent.Count > 0)
            {
                if ((flags & RowDiffFlags.ChangedVsParent) != 0)
                {
                    badges.Add("<span class=\"perm-status perm-status-changed\" title=\"Different effective grants than the parent folder.\">≠ parent</span>");
                }
                else if ((flags & RowDiffFlags.AddedVsParent) != 0)
                {
                    badges.Add("<span class=\"perm-status perm-status-added\" title=\"Grant not on the parent folder in this export.\">+ parent</span>");
                }
            }

            if (root.Count > 0)
            {
                if ((flags & RowDiffFlags.ChangedVsRoot) != 0)
                {
                    badges.Add("<span class=\"perm-status perm-status-changed\" title=\"Different effective grants than library root (/).\">≠ root</span>");
                }
                else if ((flags & RowDiffFlags.AddedVsRoot) != 0)
                {
                    badges.Add("<span class=\"perm-status perm-status-added\" title=\"Grant not at library root (/) in this export.\">+ root</span>");
                }
            }

            return badges.Count > 0 ? string.Join(" ", badges) : "<span class=\"perm-status perm-status-same\">match</span>";
        }

        /// <summary>
        /// Writes compact counts into the folder's summary line. Only missing, changed and added
        /// against the parent, plus missing against the root, appear here; the other root
        /// differences are shown only in the panel.
        /// </summary>
        private static void WritePathDiffSummaryInSummary(StringWriter sw, PathGrantDiff diff)
        {
            sw.Write(" <span class=\"perm-diff-inline\">");
            if (diff.MissingVsParent.Count > 0)
                sw.Write($"<span class=\"perm-inline-missing\" title=\"Grants on the parent folder that are not on this folder\">{diff.MissingVsParent.Count} missing vs parent</span> ");
            if (diff.ChangedVsParent.Count > 0)
                sw.Write($"<span class=\"perm-inline-changed\" title=\"Principals with different roles or grant shape vs parent\">{diff.ChangedVsParent.Count} changed vs parent</span> ");
            if (diff.AddedVsParent.Count > 0)
                sw.Write($"<span class=\"perm-inline-added\" title=\"Grants only on this folder, not on parent\">{diff.AddedVsParent.Count} only here</span> ");
            if (diff.MissingVsRoot.Count > 0)
                sw.Write($"<span class=\"perm-inline-missing\" title=\"Grants at library root not on this folder\">{diff.MissingVsRoot.Count} missing vs root</span>");
            sw.Write("</span>");
        }

        /// <summary>
        /// Writes one section for each non-empty difference list, in the order parent first and
        /// then root, with missing, changed and added for each.
        /// </summary>
        private static void WriteGrantDiffPanel(StringWriter sw, PathGrantDiff diff)
        {
            if (!diff.HasAny)
                return;

            sw.WriteLine("<div class=\"perm-diff-panel\" aria-label=\"Permission differences at this folder\">");
            sw.WriteLine("<div class=\"perm-diff-panel-title\">What changed at this folder</div>");

            if (diff.MissingVsParent.Count > 0)
                WriteGrantDiffSection(sw, "Not here (was on parent)", diff.MissingVsParent, "perm-chip-missing", "These grants appear on the parent folder but not on this folder in this export.");
            if (diff.ChangedVsParent.Count > 0)
                WriteGrantDiffChangedSection(sw, "Changed vs parent", diff.ChangedVsParent, "perm-chip-changed");
            if (diff.AddedVsParent.Count > 0)
                WriteGrantDiffSection(sw, "Only here (not on parent)", diff.AddedVsParent, "perm-chip-added", "These grants appear here but not on the parent folder in this export.");
            if (diff.MissingVsRoot.Count > 0)
                WriteGrantDiffSection(sw, "Not here (was at library root)", diff.MissingVsRoot, "perm-chip-missing", "These grants appear at library root (/) but not on this folder.");
            if (diff.ChangedVsRoot.Count > 0)
                WriteGrantDiffChangedSection(sw, "Changed vs library root", diff.ChangedVsRoot, "perm-chip-changed");
            if (diff.AddedVsRoot.Count > 0)
                WriteGrantDiffSection(sw, "Only here (not at library root)", diff.AddedVsRoot, "perm-chip-added", "These grants appear here but not at library root (/) in this export.");

            sw.WriteLine("</div>");
        }

        private static void WriteGrantDiffSection(
            StringWriter sw,
            string heading,
            IReadOnlyList<GrantLine> lines,
            string chipClass,
            string description)
        {
            sw.WriteLine("<section class=\"perm-diff-section\">");
            sw.WriteLine($"<h4>{E(heading)} <span class=\"perm-diff-count\">({lines.Count})</span></h4>");
            sw.WriteLine($"<p class=\"perm-diff-hint\">{E(description)}</p>");
            sw.WriteLine("<ul class=\"perm-diff-list\">");
            // Lists at most twelve grants and then a line with the remaining count. For example,
            // 15 grants show 12 items and "…and 3 more". The heading count always shows the full
            // total.
            foreach (var g in lines.Take(12))
            {
                sw.Write("<li><span class=\"perm-diff-chip ");
                sw.Write(chipClass);
                sw.Write("\">");
                sw.Write(E(PrincipalDisplay(g.Principal)));
                sw.Write("</span> ");
                sw.Write(E(FormatGrantLineDetail(g)));
                sw.WriteLine("</li>");
            }

            // Only written when entries were cut off, so a list of twelve or fewer ends without a
            // remainder line.
            if (lines.Count > 12)
                sw.WriteLine($"<li class=\"perm-diff-more\">…and {lines.Count - 12} more</li>");

            sw.WriteLine("</ul></section>");
        }

        private static void WriteGrantDiffChangedSection(
            StringWriter sw,
            string heading,
            IReadOnlyList<(string Principal, string OldGrant, string NewGrant)> items,
            string chipClass)
        {
            sw.WriteLine("<section class=\"perm-diff-section\">");
            sw.WriteLine($"<h4>{E(heading)} <span class=\"perm-diff-count\">({items.Count})</span></h4>");
            sw.WriteLine("<ul class=\"perm-diff-list perm-diff-list-changed\">");
            // Changed lists stop at ten entries, a lower cap than the twelve used for grant lists.
            foreach (var (principal, oldGrant, newGrant) in items.Take(10))
            {
                sw.Write("<li><span class=\"perm-diff-chip ");
                sw.Write(chipClass);
                sw.Write("\">");
                sw.Write(E(principal));
                sw.Write("</span> <span class=\"perm-diff-from\">");
                sw.Write(E(oldGrant));
                sw.Write("</span> <span class=\"perm-diff-arrow\" aria-hidden=\"true\">→</span> <span class=\"perm-diff-to\">");
                sw.Write(E(newGrant));
                sw.WriteLine("</span></li>");
            }

            if (items.Count > 10)
                sw.WriteLine($"<li class=\"perm-diff-more\">…and {items.Count - 10} more</li>");

            sw.WriteLine("</ul></section>");
        }

        /// <summary>
        /// Fuller than SummarizePrincipalGrants: it also adds scope and detail, joined with middle
        /// dots, and shows "(grant)" when all five fields are empty.
        /// </summary>
        private static string FormatGrantLineDetail(GrantLine line)
        {
            var bits = new List<string>();
            if (!string.IsNullOrEmpty(line.Roles))
                bits.Add(line.Roles);
            if (!string.IsNullOrEmpty(line.PermissionKind))
                bits.Add(line.PermissionKind);
            if (!string.IsNullOrEmpty(line.LinkType))
                bits.Add(line.LinkType);
            if (!string.IsNullOrEmpty(line.LinkScope))
                bits.Add(line.LinkScope);
            if (!string.IsNullOrEmpty(line.Detail))
                bits.Add(line.Detail);
            return bits.Count > 0 ? string.Join(" · ", bits) : "(grant)";
        }

        /// <summary>
        /// One folder in a library's tree. FullPath is the slash-joined path from the root, and
        /// Rows holds only the grants stored at exactly this path.
        /// </summary>
        private sealed class PathTreeNode
        {
            public string FullPath { get; init; } = "/";
            public string SegmentDisplay { get; init; } = "/";
            /// <summary>
            /// Children are keyed by segment ignoring case and kept sorted, so subfolders always
            /// render in alphabetical order and two segments differing only in case share one node.
            /// </summary>
            public SortedDictionary<string, PathTreeNode> Children { get; } =
                new(StringComparer.OrdinalIgnoreCase);

            public List<PermissionRow> Rows { get; } = new();
        }

        /// <summary>
        /// Builds the folder tree from the merged rows grouped by path key. Folders that have no
        /// rows of their own, but have descendants with rows, become nodes without rows.
        /// </summary>
        private static PathTreeNode BuildPathTree(Dictionary<string, List<PermissionRow>> byPath)
        {
            var root = new PathTreeNode { FullPath = "/", SegmentDisplay = "/" };

            // Keys are visited shallowest first, so a parent's rows are added before any deeper
            // path passes through it. The result does not depend on dictionary order.
            foreach (var path in byPath.Keys.OrderBy(PathDepth).ThenBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                if (!byPath.TryGetValue(path, out var rows) || rows.Count == 0)
                    continue;

                if (path == "/")
                {
                    root.Rows.AddRange(rows);
                    continue;
                }

                // For example, key "/a/b" walks segments "a" then "b" and creates "/a" and then
                // "/a/b" as needed. The rows attach only to the "/a/b" node.
                var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                var node = root;
                var acc = "";
                foreach (var seg in segments)
                {
                    acc += "/" + seg;
                    if (!node.Children.TryGetValue(seg, out var child))
                    {
                        child = new PathTreeNode { FullPath = acc, SegmentDisplay = seg };
                        node.Children[seg] = child;
                    }

                    node = child;
                }

                node.Rows.AddRange(rows);
            }

            return root;
        }

        /// <summary>
        /// The root is never flagged. Any other folder is flagged when its signature differs from
        /// the root's, or from its parent's when the parent path has rows of its own.
        /// </summary>
        private static bool PathNodeHasConcerns(
            PathTreeNode node,
            string rootSig,
            Dictionary<string, List<PermissionRow>> byPath)
        {
            if (node.FullPath == "/")
                return false;
            var sig = PermissionSignature(node.Rows);
            var parent = ParentPathKey(node.FullPath);
            var vsParent = false;
            // A parent folder without rows is absent from byPath, so the parent comparison is
            // skipped and only the root comparison decides. When the root has no rows, its
            // signature is empty and every folder with rows is flagged.
            if (parent != null && byPath.TryGetValue(parent, out var prows))
                vsParent = sig != PermissionSignature(prows);
            return vsParent || sig != rootSig;
        }

        /// <summary>
        /// Builds the plain-text tooltip for a folder in the jump list. For example, it might read
        /// "differs from parent folder; differs from library root (/); 2 missing vs parent." It
        /// ends with a period and is empty for the root or an unflagged folder.
        /// </summary>
        private static string BuildPathConcernDescription(
            PathTreeNode node,
            string rootSig,
            Dictionary<string, List<PermissionRow>> byPath)
        {
            if (node.FullPath == "/")
                return "";

            var sig = PermissionSignature(node.Rows);
            var parts = new List<string>();
            var parentKey = ParentPathKey(node.FullPath);
            IReadOnlyList<PermissionRow> parentRows = Array.Empty<PermissionRow>();
            if (parentKey != null && byPath.TryGetValue(parentKey, out var prows))
            {
                parentRows = prows;
                if (sig != PermissionSignature(prows))
                    parts.Add("differs from parent folder");
            }

            if (sig != rootSig)
                parts.Add("differs from library root (/)");

            // The detailed counts reuse ComputeGrantDiff with an empty parent list when the parent
            // has no rows, so the counts can exist even when the folder is not flagged against its
            // parent.
            var rootRows = byPath.GetValueOrDefault("/") ?? new List<PermissionRow>();
            var detailed = ComputeGrantDiff(node.Rows, parentRows, rootRows);
            if (detailed.MissingVsParent.Count > 0)
                parts.Add($"{detailed.MissingVsParent.Count} missing vs parent");
            if (detailed.ChangedVsParent.Count > 0)
                parts.Add($"{detailed.ChangedVsParent.Count} changed vs parent");
            if (detailed.AddedVsParent.Count > 0)
                parts.Add($"{detailed.AddedVsParent.Count} only at this folder (vs parent)");
            if (detailed.MissingVsRoot.Count > 0)
                parts.Add($"{detailed.MissingVsRoot.Count} missing vs library root");

            return parts.Count > 0 ? string.Join("; ", parts) + "." : "";
        }

        /// <summary>
        /// Counts flagged folders in the whole subtree with a depth-first walk. The library summary
        /// and the jump list header both show this number.
        /// </summary>
        private static int CountPathNodesWithConcerns(
            PathTreeNode node,
            string rootSig,
            Dictionary<string, List<PermissionRow>> byPath)
        {
            var n = PathNodeHasConcerns(node, rootSig, byPath) ? 1 : 0;
            foreach (var ch in node.Children.Values)
                n += CountPathNodesWithConcerns(ch, rootSig, byPath);
            return n;
        }

        /// <summary>
        /// Writes the parent and root warning flags into a folder's summary. The tests match
        /// PathNodeHasConcerns, so the visible flags and the flagged styling agree.
        /// </summary>
        private static void AppendPathConcernFlags(
            StringWriter sw,
            string fullPath,
            string sig,
            string rootSig,
            Dictionary<string, List<PermissionRow>> byPath)
        {
            if (fullPath == "/")
                return;
            var parent = ParentPathKey(fullPath);
            if (parent != null && byPath.TryGetValue(parent, out var prows) && sig != PermissionSignature(prows))
                sw.Write(" <span class=\"flag flag-warn\" title=\"Effective grants differ from the parent folder in this report (possible unique or broken inheritance on this item).\">≠ parent</span>");
            if (sig != rootSig)
                sw.Write(" <span class=\"flag flag-alert\" title=\"Effective grants differ from this library root (/) in this report.\">≠ root</span>");
        }

        /// <summary>Stable hash for element ids when two folders share the same display name on different parents.</summary>
        private static string PathAnchorSuffix(string? fullPath)
        {
            // The path is normalized before hashing, so "a/b" and "/a/b" get the same id. The
            // first six SHA-256 bytes become twelve lowercase hex characters. The caller adds the
            // site and library prefix, so equal paths in different libraries still get distinct
            // ids.
            var key = NormalizePathKey(fullPath);
            var bytes = Encoding.UTF8.GetBytes("path|" + key);
            var hash = System.Security.Cryptography.SHA256.HashData(bytes);
            return Convert.ToHexString(hash.AsSpan(0, 6)).ToLowerInvariant();
        }

        /// <summary>
        /// Collects the text the client-side search matches for this folder: site, library, path,
        /// the combined library and path label, and each row's principal, roles, detail, kind and
        /// link. Scope and capture time are not included.
        /// </summary>
        private static string BuildPathNodeSearchBlob(PathTreeNode node, string siteName, string libraryName)
        {
            var sb = new StringBuilder(256);
            sb.Append(siteName).Append(' ');
            sb.Append(libraryName).Append(' ');
            sb.Append(node.FullPath).Append(' ');
            var libLabel = string.IsNullOrWhiteSpace(libraryName) ? "(Library)" : libraryName.Trim();
            var ip = string.IsNullOrWhiteSpace(node.FullPath) ? "/" : node.FullPath;
            if (!ip.StartsWith('/'))
                ip = "/" + ip;
            // The combined form, such as "Docs/a/b", is included so a search term that spans the
            // library name and the path still matches.
            sb.Append(libLabel).Append(ip).Append(' ');
            foreach (var r in node.Rows)
            {
                sb.Append(K(r.Principal)).Append(' ');
                sb.Append(K(r.Roles)).Append(' ');
                sb.Append(K(r.Detail)).Append(' ');
                sb.Append(K(r.PermissionKind)).Append(' ');
                sb.Append(K(r.LinkType)).Append(' ');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Walks the tree depth-first in the same order WritePathTree renders it. Each node is
        /// paired with the element id its details block will receive.
        /// </summary>
        private static List<(PathTreeNode Node, string Id)> FlattenPathTreeWithIds(PathTreeNode root, string pathIdPrefix)
        {
            var list = new List<(PathTreeNode Node, string Id)>();

            void Walk(PathTreeNode n)
            {
                // This id must be built exactly as pathAnchor is in WritePathTree, because the
                // jump buttons locate folders by these ids.
                list.Add((n, pathIdPrefix + "-" + PathAnchorSuffix(n.FullPath)));
                foreach (var child in n.Children.Values)
                    Walk(child);
            }

            Walk(root);
            return list;
        }

        /// <summary>Scrollable path jump list for quick navigation per library.</summary>
        private static void WritePathJumpNav(
            StringWriter sw,
            IReadOnlyList<(PathTreeNode Node, string Id)> pathNav,
            string rootSig,
            Dictionary<string, List<PermissionRow>> byPath,
            int concernPaths,
            int siteIdx,
            int libIdx)
        {
            // An empty root node is left out of the list. A list containing only such a node
            // produces no jump panel.
            var show = pathNav.Where(x => x.Node.FullPath != "/" || x.Node.Rows.Count > 0 || x.Node.Children.Count > 0).ToList();
            if (show.Count == 0)
                return;

            // Site and library indices make the search box id unique on the page. The status
            // paragraph's id is derived from it, and aria-describedby points to that id.
            var searchInputId = $"path-jump-search-{siteIdx}-{libIdx}";
            sw.WriteLine($"<details class=\"nav-paths\" open data-folder-count=\"{show.Count}\">");
            sw.Write("<summary class=\"nav-paths-summary\">");
            sw.Write("<span class=\"nav-paths-title\">Jump to folder</span>");
            sw.Write($"<span class=\"nav-paths-count\">{E(show.Count.ToString("N0", CultureInfo.InvariantCulture))} folder{(show.Count == 1 ? "" : "s")}</span>");
            if (concernPaths > 0)
                sw.Write($" <span class=\"nav-paths-count\" style=\"color:#b45309;\">· {concernPaths} flagged</span>");
            sw.WriteLine("</summary>");
            sw.WriteLine("<div class=\"nav-paths-body\">");
            if (concernPaths > 0)
                sw.WriteLine("<p class=\"nav-paths-legend\">Flagged paths are highlighted. Use search or <strong>Flagged only</strong> to narrow a large list.</p>");
            else
                sw.WriteLine("<p class=\"nav-paths-legend\">Search folders in this library, then click to jump.</p>");
            sw.WriteLine("<div class=\"nav-paths-toolbar\">");
            sw.WriteLine($"<input type=\"search\" id=\"{E(searchInputId)}\" class=\"nav-paths-search\" placeholder=\"Filter folders in this library…\" autocomplete=\"off\" aria-describedby=\"{E(searchInputId)}-status\">");
            sw.WriteLine("<label class=\"nav-paths-flagged-only\"><input type=\"checkbox\" class=\"nav-paths-flagged-only-cb\"> Flagged only</label>");
            sw.WriteLine("</div>");
            sw.WriteLine($"<p id=\"{E(searchInputId)}-status\" class=\"nav-paths-status\" aria-live=\"polite\"></p>");
            sw.WriteLine("<div class=\"nav-paths-scroll\" tabindex=\"0\" role=\"region\" aria-label=\"Folder jump list\">");
            sw.WriteLine("<div class=\"nav-paths-links\">");

            foreach (var (node, id) in show)
            {
                // Each button carries its target id for navigation and its path for the panel's
                // own filter. The nav-path-flagged class both highlights the button and lets the
                // flagged-only filters select it.
                var tip = BuildPathConcernDescription(node, rootSig, byPath);
                var titleAttr = string.IsNullOrEmpty(tip) ? "" : $" title=\"{E(tip)}\"";
                var flaggedClass = PathNodeHasConcerns(node, rootSig, byPath) ? " nav-path-flagged" : "";
                sw.Write($"<button type=\"button\" class=\"nav-jump{flaggedClass}\" data-target-id=\"{E(id)}\" data-jump-path=\"{E(node.FullPath)}\"{titleAttr}>{E(node.FullPath)}</button>");
            }

            sw.WriteLine("</div>");
            sw.WriteLine("<p class=\"nav-paths-empty\">No folders match the filter.</p>");
            sw.WriteLine("</div></div></details>");
        }

        /// <summary>
        /// Writes one folder as a details block and then recurses into its children inside that
        /// block's body. This nesting is what the script's child selectors and the structure
        /// overview depend on.
        /// </summary>
        private static void WritePathTree(
            StringWriter sw,
            PathTreeNode node,
            string rootSig,
            Dictionary<string, List<PermissionRow>> byPath,
            IReadOnlyList<PermissionRow> rootRows,
            string libraryNameForTooltip,
            string pathIdPrefix,
            int depth,
            string siteNameForSearch)
        {
            // A library whose tree has nothing at all gets a single message instead of an empty
            // root block.
            if (node.FullPath == "/" && node.Rows.Count == 0 && node.Children.Count == 0)
            {
                sw.WriteLine("<p class=\"path-empty\">No permission rows for this library.</p>");
                return;
            }

            var sig = PermissionSignature(node.Rows);
            var fullPathTip = (string.IsNullOrWhiteSpace(libraryNameForTooltip)
                ? "(Library)"
                : libraryNameForTooltip.Trim()) + node.FullPath;

            // Only the library root starts open; deeper folders start collapsed. The depth value
            // feeds the CSS variable that sets the left indent.
            var pathAnchor = pathIdPrefix + "-" + PathAnchorSuffix(node.FullPath);

            var pathUrlFlag = PathNodeHasConcerns(node, rootSig, byPath) ? " path-node-flagged" : "";
            var searchBlob = BuildPathNodeSearchBlob(node, siteNameForSearch, libraryNameForTooltip);
            sw.WriteLine(node.FullPath == "/"
                ? $"<details class=\"path-node{pathUrlFlag}\" open id=\"{pathAnchor}\" style=\"--path-depth:{depth}\" data-search=\"{E(searchBlob)}\">"
                : $"<details class=\"path-node{pathUrlFlag}\" id=\"{pathAnchor}\" style=\"--path-depth:{depth}\" data-search=\"{E(searchBlob)}\">");
            sw.Write("<summary class=\"path-summary\">");
            sw.Write($"<code class=\"path-code\" title=\"{E(fullPathTip)}\">{E(node.FullPath)}</code>");
            sw.Write($" <span class=\"lib-meta\">· {node.Rows.Count} grant row{(node.Rows.Count == 1 ? "" : "s")}</span>");
            if (node.Children.Count > 0)
                sw.Write($" <span class=\"lib-meta\">· {node.Children.Count} subfolder{(node.Children.Count == 1 ? "" : "s")}</span>");
            AppendPathConcernFlags(sw, node.FullPath, sig, rootSig, byPath);

            var parent = ParentPathKey(node.FullPath);
            IReadOnlyList<PermissionRow> parentRows = Array.Empty<PermissionRow>();
            if (parent != null && byPath.TryGetValue(parent, out var pr))
                parentRows = pr;

            // The root has nothing above it to compare with, so it gets neither the inline counts
            // nor the difference panel.
            PathGrantDiff? grantDiff = node.FullPath == "/"
                ? null
                : ComputeGrantDiff(node.Rows, parentRows, rootRows);

            if (grantDiff != null && grantDiff.HasAny)
                WritePathDiffSummaryInSummary(sw, grantDiff);
            sw.WriteLine("</summary>");

            sw.WriteLine("<div class=\"path-node-body details-animate\"><div class=\"details-animate-inner\">");
            if (grantDiff != null && grantDiff.HasAny)
                WriteGrantDiffPanel(sw, grantDiff);

            if (node.Rows.Count > 0)
            {
                // The comparison column appears only for non-root folders that have a parent or
                // root baseline with rows. Without it, every row is treated as having no flags and
                // rendered plainly.
                var showDeltaCol = node.FullPath != "/" && (parentRows.Count > 0 || rootRows.Count > 0);
                sw.WriteLine("<table class=\"perm\"><thead><tr>");
                foreach (var h in new[] { "Path", "Who has access", "Roles", "Kind", "Extra identifiers", "Link", "Scope", "Captured (UTC)" })
                    sw.Write($"<th>{E(h)}</th>");
                if (showDeltaCol)
                    sw.Write($"<th>Vs parent / root</th>");
                sw.WriteLine("</tr></thead><tbody>");
                // Rows are sorted by principal, roles and kind, ignoring case, so the same
                // principal's entries sit together in the table.
                foreach (var r in node.Rows
                             .OrderBy(x => K(x.Principal), StringComparer.OrdinalIgnoreCase)
                             .ThenBy(x => K(x.Roles), StringComparer.OrdinalIgnoreCase)
                             .ThenBy(x => K(x.PermissionKind), StringComparer.OrdinalIgnoreCase))
                {
                    var libRel = LibraryRelativeFullPath(r);
                    var principalText = string.IsNullOrWhiteSpace(r.Principal) ? "(Unknown principal)" : r.Principal;
                    var flags = showDeltaCol ? ClassifyRow(r, parentRows, rootRows) : RowDiffFlags.None;
                    var rowClass = RowDiffCssClass(flags);
                    sw.Write(string.IsNullOrEmpty(rowClass) ? "<tr>" : $"<tr class=\"{rowClass}\">");
                    sw.Write($"<td class=\"path-cell\" title=\"{E(libRel)}\"><code>{E(r.ItemPath)}</code></td>");
                    // Rows with any difference flag show the principal in bold inside a cell class
                    // the stylesheet targets.
                    sw.Write(flags == RowDiffFlags.None
                        ? $"<td>{E(principalText)}</td>"
                        : $"<td class=\"perm-principal-diff\"><strong>{E(principalText)}</strong></td>");
                    sw.Write($"<td>{E(r.Roles)}</td>");
                    sw.Write($"<td>{E(r.PermissionKind)}</td>");
                    sw.Write($"<td>{E(r.Detail)}</td>");
                    sw.Write($"<td>{E(r.LinkType)}</td>");
                    sw.Write($"<td>{E(r.LinkScope)}</td>");
                    sw.Write($"<td>{E(r.CapturedUtc)}</td>");
                    if (showDeltaCol)
                        sw.Write($"<td class=\"perm-change\">{FormatRowDiffBadges(flags, parentRows, rootRows)}</td>");
                    sw.WriteLine("</tr>");
                }

                sw.WriteLine("</tbody></table>");
            }
            else if (node.Children.Count == 0)
            {
                sw.WriteLine("<p class=\"path-empty\">No permission rows for this path.</p>");
            }

            // Children follow the table inside the same body and are indented one level deeper.
            foreach (var child in node.Children.Values)
                WritePathTree(sw, child, rootSig, byPath, rootRows, libraryNameForTooltip, pathIdPrefix, depth + 1, siteNameForSearch);
            sw.WriteLine("</div></div></details>");
        }

        /// <summary>
        /// Produces the full page. This is the head with inline CSS, the header and controls, the
        /// site navigation, and the site, library and folder tree. Then come the structure modal,
        /// the back-to-top button and the script. The controls, modal and button are written only
        /// when there are rows; otherwise the page shows just the empty-state message.
        /// </summary>
        public static string Build(long auditRunId, IReadOnlyList<PermissionRow> rows)
        {
            // The generation time uses the universal sortable format, which ends in Z, and is
            // shown in the header next to a "UTC" label.
            var now = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);
            using var sw = new StringWriter(CultureInfo.InvariantCulture);
            sw.WriteLine("<!DOCTYPE html>");
            sw.WriteLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
            sw.WriteLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
            sw.WriteLine("<title>SharePoint permission export</title>");
            sw.WriteLine("<style>");
            sw.WriteLine(":root{--bg:#f5f7fb;--surface:#ffffff;--surface2:#eef2ff;--border:#d6deee;--text:#0f172a;--muted:#64748b;--accent:#4f46e5;--accent2:#7c3aed;--success:#059669;--radius:12px;--shadow:0 8px 24px rgba(15,23,42,.08);}");
            sw.WriteLine("*{box-sizing:border-box;}");
            sw.WriteLine("body{margin:0;font-family:Segoe UI,Inter,system-ui,-apple-system,sans-serif;background:radial-gradient(circle at top right,#eef2ff 0,#f8fafc 38%,#f5f7fb 100%);color:var(--text);min-height:100vh;line-height:1.45;}");
            sw.WriteLine(".wrap{width:100%;max-width:none;margin:0;padding:20px 24px 44px;}");
            sw.WriteLine("#top{scroll-margin-top:8px;}");
            sw.WriteLine("header.page-hdr{margin-bottom:20px;}");
            sw.WriteLine("h1{font-size:1.5rem;font-weight:650;margin:0 0 8px;letter-spacing:-.02em;}");
            sw.WriteLine(".sub{color:var(--muted);font-size:.9rem;margin:0 0 16px;}");
            sw.WriteLine(".page-controls{margin-bottom:14px;}");
            sw.WriteLine(".controls-card{border:1px solid var(--border);border-radius:var(--radius);background:var(--surface);box-shadow:var(--shadow);overflow:hidden;}");
            sw.WriteLine(".controls-head{display:flex;flex-wrap:wrap;align-items:center;justify-content:space-between;gap:8px 12px;padding:10px 14px;background:linear-gradient(180deg,var(--surface2),var(--surface));border-bottom:1px solid var(--border);}");
            sw.WriteLine(".controls-head-title{font-size:.8rem;font-weight:700;color:var(--text);letter-spacing:.02em;}");
            sw.WriteLine(".controls-actions{display:flex;flex-wrap:wrap;gap:6px;}");
            sw.WriteLine(".controls-actions button,.controls-actions .toolbar-icon-btn{background:#fff;border:1px solid var(--border);color:var(--text);padding:6px 12px;border-radius:8px;font-size:.8rem;cursor:pointer;font-weight:600;font-family:inherit;}");
            sw.WriteLine(".controls-actions button:hover,.controls-actions .toolbar-icon-btn:hover{background:#f8faff;border-color:var(--accent);color:var(--accent);}");
            sw.WriteLine(".controls-filter{display:flex;flex-wrap:wrap;align-items:center;gap:8px 10px;padding:10px 14px;}");
            sw.WriteLine(".controls-filter .filter-label{margin:0;}");
            sw.WriteLine(".controls-filter .filter-input{min-width:140px;max-width:420px;}");
            sw.WriteLine(".filter-flagged-only{display:inline-flex;align-items:center;gap:6px;font-size:.8rem;font-weight:600;color:#92400e;cursor:pointer;user-select:none;white-space:nowrap;padding:6px 10px;border-radius:8px;border:1px solid rgba(217,119,6,.4);background:rgba(251,191,36,.12);}");
            sw.WriteLine(".filter-flagged-only:has(input:checked){background:rgba(251,191,36,.24);border-color:#b45309;}");
            sw.WriteLine(".filter-flagged-only input{width:15px;height:15px;accent-color:#d97706;cursor:pointer;margin:0;}");
            sw.WriteLine(".filter-status{font-size:.75rem;color:var(--muted);margin:0;padding:0 14px 10px;line-height:1.35;}");
            sw.WriteLine(".controls-legend{display:flex;flex-wrap:wrap;align-items:center;gap:6px 8px;padding:8px 14px 10px;border-top:1px solid var(--border);background:#fafbff;font-size:.72rem;color:var(--muted);}");
            sw.WriteLine(".controls-legend-label{font-weight:600;color:var(--text);margin-right:2px;}");
            sw.WriteLine(".legend-pill{display:inline-block;padding:2px 8px;border-radius:999px;font-size:.68rem;font-weight:600;}");
            sw.WriteLine(".legend-missing{color:#b91c1c;background:rgba(254,226,226,.85);border:1px solid rgba(239,68,68,.35);}");
            sw.WriteLine(".legend-changed{color:#92400e;background:rgba(254,243,199,.9);border:1px solid rgba(217,119,6,.35);}");
            sw.WriteLine(".legend-added{color:#166534;background:rgba(220,252,231,.9);border:1px solid rgba(34,197,94,.35);}");
            // The script hides elements by adding search-hidden, and these rules use !important so
            // the hiding wins over the details display rules.
            sw.WriteLine("details.site.search-hidden,details.lib.search-hidden,details.path-node.search-hidden,details.nav-paths.search-hidden{display:none !important;}");
            // In flagged-only mode, an ancestor folder kept only to reach a flagged descendant is
            // forced open. Its own table, panel and empty message are hidden and its summary is
            // dimmed, so only the route to the flagged folder shows.
            sw.WriteLine("body.report-flagged-only details.path-node.flagged-ancestor-shell>.path-node-body.details-animate{grid-template-rows:1fr !important;}");
            sw.WriteLine("body.report-flagged-only details.path-node.flagged-ancestor-shell>.path-node-body>.details-animate-inner>.perm-diff-panel,");
            sw.WriteLine("body.report-flagged-only details.path-node.flagged-ancestor-shell>.path-node-body>.details-animate-inner>table.perm,");
            sw.WriteLine("body.report-flagged-only details.path-node.flagged-ancestor-shell>.path-node-body>.details-animate-inner>p.path-empty{display:none !important;}");
            sw.WriteLine("body.report-flagged-only details.path-node.flagged-ancestor-shell>summary.path-summary{opacity:.72;}");
            sw.WriteLine("body.report-flagged-only details.path-node.flagged-ancestor-shell>summary.path-summary .lib-meta,");
            sw.WriteLine("body.report-flagged-only details.path-node.flagged-ancestor-shell>summary.path-summary .perm-diff-inline{display:none;}");
            sw.WriteLine("body.report-flagged-only .nav-sites .nav-jump.search-hidden{display:none;}");
            sw.WriteLine(".back-to-top{position:fixed;bottom:24px;right:24px;z-index:300;width:46px;height:46px;border-radius:50%;border:1px solid var(--border);background:var(--surface);box-shadow:0 10px 28px rgba(15,23,42,.2);cursor:pointer;font-size:1.2rem;font-weight:700;color:var(--accent);opacity:0;visibility:hidden;transform:translateY(10px);transition:opacity .22s ease,visibility .22s ease,transform .22s ease;font-family:inherit;line-height:1;}");
            sw.WriteLine(".back-to-top:hover{background:#f8faff;border-color:var(--accent);transform:translateY(0) scale(1.04);}");
            sw.WriteLine(".back-to-top.back-to-top-visible{opacity:1;visibility:visible;transform:translateY(0);}");
            sw.WriteLine("@media (prefers-reduced-motion:reduce){.back-to-top{transition:none;}}");
            sw.WriteLine(".nav-sites{display:flex;flex-wrap:wrap;align-items:center;gap:8px 12px;padding:12px 14px;margin-bottom:18px;border:1px solid var(--border);border-radius:var(--radius);background:var(--surface);box-shadow:var(--shadow);}");
            sw.WriteLine(".nav-sites-title{font-size:.72rem;font-weight:700;text-transform:uppercase;letter-spacing:.08em;color:var(--muted);margin-right:6px;}");
            sw.WriteLine(".nav-sites button.nav-jump{color:var(--accent);text-decoration:none;font-size:.88rem;padding:4px 0;border-bottom:1px solid transparent;background:transparent;border:0;border-radius:0;cursor:pointer;font-family:inherit;font-weight:inherit;}");
            sw.WriteLine(".nav-sites button.nav-jump:hover{border-bottom-color:var(--accent);}");
            sw.WriteLine(".nav-sites .sep{color:var(--border);user-select:none;}");
            sw.WriteLine(".tree{display:flex;flex-direction:column;gap:20px;}");
            sw.WriteLine("details.site{border:1px solid var(--border);border-radius:var(--radius);background:var(--surface);box-shadow:var(--shadow);scroll-margin-top:12px;}");
            sw.WriteLine("details.site>summary.site-summary{list-style:none;cursor:pointer;padding:12px 18px;display:flex;flex-wrap:wrap;align-items:center;gap:10px 14px;position:sticky;top:0;z-index:60;background:linear-gradient(180deg,#f8fbff 0%,#f2f6ff 100%);border-bottom:1px solid var(--border);box-shadow:0 2px 10px rgba(15,23,42,.08);}");
            sw.WriteLine("details.site>summary.site-summary::-webkit-details-marker{display:none;}");
            sw.WriteLine("details.site>summary.site-summary::before{content:'▸';font-size:.75rem;color:var(--accent);transition:transform .32s cubic-bezier(0.33,1,0.68,1);display:inline-block;width:1em;flex-shrink:0;}");
            sw.WriteLine("details.site[open]>summary.site-summary::before{transform:rotate(90deg);}");
            sw.WriteLine(".site-title{font-weight:600;font-size:1.08rem;flex:1;min-width:140px;}");
            sw.WriteLine(".site-url{font-size:.8rem;color:var(--muted);word-break:break-all;max-width:100%;padding:0 14px 10px 18px;}");
            sw.WriteLine(".site-url a{color:var(--accent);text-decoration:none;}");
            sw.WriteLine(".site-url a:hover{text-decoration:underline;}");
            sw.WriteLine(".badge{display:inline-block;padding:3px 10px;border-radius:999px;font-size:.72rem;font-weight:600;letter-spacing:.02em;text-transform:uppercase;}");
            sw.WriteLine(".badge-teams{background:rgba(124,58,237,.13);color:#5b21b6;border:1px solid rgba(124,58,237,.32);}");
            sw.WriteLine(".badge-group{background:rgba(79,70,229,.12);color:#3730a3;border:1px solid rgba(79,70,229,.28);}");
            sw.WriteLine(".badge-onedrive{background:rgba(5,150,105,.12);color:#065f46;border:1px solid rgba(5,150,105,.25);}");
            sw.WriteLine(".badge-sp{background:#f8fafc;color:var(--muted);border:1px solid var(--border);}");
            sw.WriteLine(".badge-neutral{background:#f8fafc;color:var(--muted);border:1px solid var(--border);}");
            // Expanding and collapsing is animated by moving grid rows between 0fr and 1fr. The
            // inner wrapper needs min-height 0 and hidden overflow for the collapsed state to
            // shrink to nothing.
            sw.WriteLine("details.site>.site-body.details-animate{display:grid;grid-template-rows:0fr;transition:grid-template-rows .34s cubic-bezier(0.33,1,0.68,1);}");
            sw.WriteLine("details.site[open]>.site-body.details-animate{grid-template-rows:1fr;}");
            sw.WriteLine(".site-body.details-animate>.details-animate-inner{min-height:0;overflow:hidden;display:flex;flex-direction:column;gap:12px;padding:10px 12px 16px;}");
            sw.WriteLine("details.lib{margin-left:0;border:1px solid var(--border);border-radius:10px;background:#f9fbff;scroll-margin-top:4.5rem;}");
            sw.WriteLine("details.lib>summary.lib-summary{list-style:none;cursor:pointer;padding:10px 14px;font-size:.92rem;font-weight:600;color:var(--text);display:flex;flex-wrap:wrap;align-items:center;gap:8px;background:#f2f6ff;border-radius:10px 10px 0 0;border-bottom:1px solid var(--border);}");
            sw.WriteLine("details.lib:not([open])>summary.lib-summary{border-radius:8px;border-bottom:none;}");
            sw.WriteLine("details.lib>summary.lib-summary::-webkit-details-marker{display:none;}");
            sw.WriteLine("details.lib>summary.lib-summary::before{content:'▸';font-size:.65rem;color:var(--accent);margin-right:4px;display:inline-block;width:1em;transition:transform .3s cubic-bezier(0.33,1,0.68,1);}");
            sw.WriteLine("details.lib[open]>summary.lib-summary::before{transform:rotate(90deg);}");
            sw.WriteLine("details.lib>.table-wrap.path-tree-root.details-animate{display:grid;grid-template-rows:0fr;transition:grid-template-rows .32s cubic-bezier(0.33,1,0.68,1);}");
            sw.WriteLine("details.lib[open]>.table-wrap.path-tree-root.details-animate{grid-template-rows:1fr;}");
            sw.WriteLine(".table-wrap.path-tree-root.details-animate>.details-animate-inner{min-height:0;overflow-x:auto;overflow-y:hidden;padding:0 8px 12px 12px;}");
            sw.WriteLine(".lib-meta{font-weight:400;color:var(--muted);font-size:.8rem;}");
            sw.WriteLine("details.nav-paths{margin:0 8px 10px 8px;border:1px solid rgba(79,70,229,.28);border-radius:10px;background:rgba(79,70,229,.04);}");
            sw.WriteLine("details.nav-paths>summary.nav-paths-summary{list-style:none;cursor:pointer;display:flex;flex-wrap:wrap;align-items:center;gap:8px 12px;padding:10px 12px;font-size:.82rem;font-weight:600;color:var(--text);}");
            sw.WriteLine("details.nav-paths>summary.nav-paths-summary::-webkit-details-marker{display:none;}");
            sw.WriteLine("details.nav-paths>summary.nav-paths-summary::before{content:'▸';font-size:.65rem;color:var(--accent);margin-right:2px;transition:transform .2s ease;}");
            sw.WriteLine("details.nav-paths[open]>summary.nav-paths-summary::before{transform:rotate(90deg);}");
            sw.WriteLine(".nav-paths-title{font-size:.7rem;font-weight:700;text-transform:uppercase;letter-spacing:.07em;color:var(--accent);}");
            sw.WriteLine(".nav-paths-count{font-size:.75rem;font-weight:600;color:var(--muted);}");
            sw.WriteLine(".nav-paths-body{padding:0 12px 12px;display:flex;flex-direction:column;gap:8px;}");
            sw.WriteLine(".nav-paths-legend{font-size:.72rem;color:var(--muted);line-height:1.35;margin:0;}");
            sw.WriteLine(".nav-paths-toolbar{display:flex;flex-wrap:wrap;align-items:center;gap:8px 12px;}");
            sw.WriteLine(".nav-paths-search{flex:1;min-width:180px;padding:8px 10px;border:1px solid var(--border);border-radius:8px;font-size:.82rem;background:#fff;}");
            sw.WriteLine(".nav-paths-search:focus{outline:2px solid var(--accent);outline-offset:1px;border-color:var(--accent);}");
            sw.WriteLine(".nav-paths-flagged-only{display:inline-flex;align-items:center;gap:6px;font-size:.78rem;color:var(--muted);cursor:pointer;user-select:none;white-space:nowrap;}");
            sw.WriteLine(".nav-paths-flagged-only input{accent-color:var(--accent);}");
            sw.WriteLine(".nav-paths-status{font-size:.72rem;color:var(--muted);margin:0;min-height:1.1em;}");
            sw.WriteLine(".nav-paths-scroll{max-height:min(280px,40vh);overflow-y:auto;overflow-x:hidden;border:1px solid var(--border);border-radius:8px;background:#fff;box-shadow:inset 0 1px 2px rgba(15,23,42,.04);}");
            sw.WriteLine(".nav-paths-links{display:flex;flex-direction:column;gap:1px;padding:4px;}");
            sw.WriteLine(".nav-paths button.nav-jump{display:block;width:100%;box-sizing:border-box;color:var(--text);font-size:.78rem;line-height:1.35;padding:5px 8px 5px 10px;border-radius:5px;background:transparent;border:0;border-left:3px solid transparent;cursor:pointer;font-family:inherit;text-align:left;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;}");
            sw.WriteLine(".nav-paths button.nav-jump:hover{background:rgba(79,70,229,.08);border-left-color:var(--accent);color:var(--accent);}");
            sw.WriteLine(".nav-paths button.nav-jump.nav-filter-hidden{display:none;}");
            sw.WriteLine(".nav-paths button.nav-jump.search-hidden{display:none;}");
            sw.WriteLine(".nav-paths button.nav-jump.nav-path-flagged{background:rgba(251,191,36,.14);color:#92400e;border-left-color:#d97706;font-weight:600;}");
            sw.WriteLine(".nav-paths button.nav-jump.nav-path-flagged:hover{background:rgba(251,191,36,.24);color:#78350f;}");
            sw.WriteLine(".nav-paths button.nav-jump.nav-path-flagged::before{content:'! ';font-size:.62rem;font-weight:800;color:#b45309;}");
            sw.WriteLine(".nav-paths-empty{padding:16px 12px;text-align:center;color:var(--muted);font-size:.8rem;font-style:italic;display:none;}");
            sw.WriteLine(".nav-paths-empty.nav-paths-empty-visible{display:block;}");
            sw.WriteLine("details.path-node.jump-flash{outline:2px solid var(--accent);outline-offset:2px;}");
            sw.WriteLine("table.perm{width:100%;border-collapse:collapse;font-size:.82rem;}");
            sw.WriteLine("table.perm th,table.perm td{border:1px solid var(--border);padding:8px 10px;text-align:left;vertical-align:top;}");
            sw.WriteLine("table.perm th{background:var(--surface2);color:var(--muted);font-weight:600;font-size:.75rem;text-transform:uppercase;letter-spacing:.04em;}");
            sw.WriteLine("table.perm tr:nth-child(even) td{background:#fbfcff;}");
            sw.WriteLine("table.perm tr.perm-row-added td{background:rgba(220,252,231,.55)!important;border-top:1px solid rgba(34,197,94,.2);border-bottom:1px solid rgba(34,197,94,.2);}");
            sw.WriteLine("table.perm tr.perm-row-changed td{background:rgba(254,243,199,.6)!important;border-top:1px solid rgba(217,119,6,.25);border-bottom:1px solid rgba(217,119,6,.25);}");
            sw.WriteLine("table.perm tr.perm-row-added td:first-child,table.perm tr.perm-row-changed td:first-child{border-left:4px solid #d97706;}");
            sw.WriteLine("table.perm tr.perm-row-added td:first-child{border-left-color:#16a34a;}");
            sw.WriteLine("td.perm-principal-diff strong{color:#0f172a;}");
            sw.WriteLine("td.perm-change{white-space:nowrap;font-size:.78rem;}");
            sw.WriteLine(".perm-status{display:inline-block;padding:2px 7px;border-radius:5px;font-size:.65rem;font-weight:700;text-transform:uppercase;letter-spacing:.04em;margin:1px 2px 1px 0;}");
            sw.WriteLine(".perm-status-same{color:var(--muted);background:#f1f5f9;border:1px solid var(--border);}");
            sw.WriteLine(".perm-status-added{color:#166534;background:rgba(34,197,94,.14);border:1px solid rgba(34,197,94,.35);}");
            sw.WriteLine(".perm-status-changed{color:#92400e;background:rgba(251,191,36,.22);border:1px solid rgba(217,119,6,.4);}");
            sw.WriteLine(".perm-diff-inline{display:inline-flex;flex-wrap:wrap;gap:4px 8px;margin-left:4px;}");
            sw.WriteLine(".perm-inline-missing,.perm-inline-changed,.perm-inline-added{font-size:.72rem;font-weight:650;padding:2px 8px;border-radius:6px;}");
            sw.WriteLine(".perm-inline-missing{color:#b91c1c;background:rgba(254,226,226,.7);border:1px solid rgba(239,68,68,.3);}");
            sw.WriteLine(".perm-inline-changed{color:#92400e;background:rgba(254,243,199,.85);border:1px solid rgba(217,119,6,.35);}");
            sw.WriteLine(".perm-inline-added{color:#166534;background:rgba(220,252,231,.85);border:1px solid rgba(34,197,94,.35);}");
            sw.WriteLine(".perm-diff-panel{margin:0 0 12px;padding:12px 14px;border-radius:10px;border:1px solid rgba(217,119,6,.4);background:linear-gradient(180deg,rgba(255,251,235,.95),rgba(254,243,199,.35));}");
            sw.WriteLine(".perm-diff-panel-title{font-size:.78rem;font-weight:700;text-transform:uppercase;letter-spacing:.06em;color:#92400e;margin:0 0 10px;}");
            sw.WriteLine(".perm-diff-section{margin:0 0 12px;}");
            sw.WriteLine(".perm-diff-section:last-child{margin-bottom:0;}");
            sw.WriteLine(".perm-diff-section h4{margin:0 0 4px;font-size:.8rem;color:#78350f;}");
            sw.WriteLine(".perm-diff-count{color:var(--muted);font-weight:600;}");
            sw.WriteLine(".perm-diff-hint{margin:0 0 6px;font-size:.75rem;color:var(--muted);line-height:1.35;}");
            sw.WriteLine(".perm-diff-list{margin:0;padding-left:18px;font-size:.8rem;line-height:1.45;}");
            sw.WriteLine(".perm-diff-list-changed .perm-diff-from{color:#64748b;text-decoration:line-through;}");
            sw.WriteLine(".perm-diff-list-changed .perm-diff-to{color:#0f172a;font-weight:600;}");
            sw.WriteLine(".perm-diff-arrow{color:#b45309;margin:0 4px;font-weight:700;}");
            sw.WriteLine(".perm-diff-chip{display:inline-block;margin-right:6px;padding:1px 7px;border-radius:5px;font-size:.75rem;font-weight:650;}");
            sw.WriteLine(".perm-chip-missing{color:#b91c1c;background:rgba(254,226,226,.75);border:1px solid rgba(239,68,68,.32);}");
            sw.WriteLine(".perm-chip-added{color:#166534;background:rgba(220,252,231,.8);border:1px solid rgba(34,197,94,.32);}");
            sw.WriteLine(".perm-chip-changed{color:#92400e;background:rgba(254,243,199,.85);border:1px solid rgba(217,119,6,.35);}");
            sw.WriteLine(".perm-diff-more{color:var(--muted);font-style:italic;}");
            sw.WriteLine("table.perm code{background:rgba(91,141,239,.12);padding:2px 6px;border-radius:4px;font-size:.78rem;}");
            sw.WriteLine(".path-cell{max-width:240px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;vertical-align:top;}");
            sw.WriteLine(".path-cell code{display:inline-block;max-width:100%;overflow:hidden;text-overflow:ellipsis;vertical-align:bottom;}");
            // The indent grows 14px for each level from the --path-depth value set on each
            // folder's details element.
            sw.WriteLine("details.path-node{border:none;border-left:3px solid rgba(79,70,229,.35);border-radius:0 6px 6px 0;background:rgba(79,70,229,.04);margin:0 0 6px calc(8px + var(--path-depth,0) * 14px);scroll-margin-top:4.5rem;}");
            sw.WriteLine("details.path-node.path-node-flagged{border-left-color:#d97706;background:rgba(251,191,36,.12);box-shadow:inset 0 0 0 1px rgba(217,119,6,.24);}");
            sw.WriteLine("details.path-node.path-node-flagged[open]{background:rgba(251,191,36,.16);}");
            sw.WriteLine("details.path-node[open]{background:rgba(79,70,229,.08);}");
            sw.WriteLine("details.path-node>summary.path-summary{list-style:none;cursor:pointer;padding:8px 12px 8px 10px;font-size:.86rem;display:flex;flex-wrap:wrap;align-items:center;gap:6px;background:transparent;}");
            sw.WriteLine("details.path-node>summary.path-summary::-webkit-details-marker{display:none;}");
            sw.WriteLine("details.path-node>summary.path-summary::before{content:'▸';font-size:.6rem;color:var(--accent);display:inline-block;width:1em;flex-shrink:0;opacity:.85;transition:transform .28s cubic-bezier(0.33,1,0.68,1);}");
            sw.WriteLine("details.path-node[open]>summary.path-summary::before{transform:rotate(90deg);}");
            sw.WriteLine("details.path-node>.path-node-body.details-animate{display:grid;grid-template-rows:0fr;transition:grid-template-rows .28s cubic-bezier(0.33,1,0.68,1);}");
            sw.WriteLine("details.path-node[open]>.path-node-body.details-animate{grid-template-rows:1fr;}");
            sw.WriteLine(".path-node-body.details-animate>.details-animate-inner{min-height:0;overflow-x:auto;overflow-y:hidden;padding:0 10px 10px 14px;border-top:1px solid var(--border);}");
            sw.WriteLine("@media (prefers-reduced-motion:reduce){details.site>.site-body.details-animate,details.lib>.table-wrap.path-tree-root.details-animate,details.path-node>.path-node-body.details-animate{transition:none;}}");
            sw.WriteLine(".path-code{font-size:.84rem;font-weight:500;}");
            sw.WriteLine(".path-empty{margin:6px 0;color:var(--muted);font-size:.82rem;}");
            sw.WriteLine(".flag{display:inline-block;padding:2px 8px;border-radius:4px;font-size:.68rem;font-weight:600;letter-spacing:.02em;}");
            sw.WriteLine(".flag-warn{background:rgba(251,191,36,.2);color:#92400e;border:1px solid rgba(217,119,6,.35);}");
            sw.WriteLine(".flag-alert{background:rgba(248,113,113,.14);color:#b91c1c;border:1px solid rgba(239,68,68,.34);}");
            sw.WriteLine(".filter-label{font-size:.75rem;font-weight:600;color:var(--muted);text-transform:uppercase;letter-spacing:.06em;flex:0 0 auto;}");
            sw.WriteLine(".filter-input{flex:1;min-width:160px;max-width:none;background:#fff;border:1px solid var(--border);color:var(--text);padding:9px 12px;border-radius:10px;font-size:.9rem;}");
            sw.WriteLine(".filter-input:focus{outline:2px solid var(--accent);outline-offset:1px;border-color:var(--accent);}");
            sw.WriteLine(".filter-clear{background:#fff;border:1px solid var(--border);color:var(--text);padding:8px 14px;border-radius:10px;font-size:.82rem;cursor:pointer;font-weight:600;}");
            sw.WriteLine(".filter-clear:hover{background:#f8faff;border-color:var(--accent);color:var(--accent);}");
            sw.WriteLine(".filter-status{font-size:.8rem;color:var(--muted);flex:1 1 160px;min-width:140px;}");
            sw.WriteLine(".search-hidden{display:none !important;}");
            sw.WriteLine(".toolbar-icon-btn{background:#fff;border:1px solid var(--border);color:var(--accent);padding:8px 14px;border-radius:10px;font-size:.85rem;cursor:pointer;font-family:inherit;font-weight:600;}");
            sw.WriteLine(".toolbar-icon-btn:hover{background:#f8faff;border-color:var(--accent);}");
            sw.WriteLine(".modal-overlay{position:fixed;inset:0;z-index:200;background:rgba(15,23,42,.35);backdrop-filter:blur(2px);display:flex;align-items:center;justify-content:center;padding:20px;opacity:0;visibility:hidden;transition:opacity .22s ease,visibility .22s;}");
            sw.WriteLine(".modal-overlay.modal-open{opacity:1;visibility:visible;}");
            sw.WriteLine(".modal-dialog{width:100%;max-width:520px;max-height:min(85vh,720px);background:var(--surface);border:1px solid var(--border);border-radius:12px;box-shadow:0 20px 44px rgba(15,23,42,.22);display:flex;flex-direction:column;}");
            sw.WriteLine(".modal-header{flex-shrink:0;display:flex;align-items:center;justify-content:space-between;gap:12px;padding:14px 18px;border-bottom:1px solid var(--border);background:linear-gradient(180deg,var(--surface2),var(--surface));border-radius:12px 12px 0 0;}");
            sw.WriteLine(".modal-header h2{margin:0;font-size:1.05rem;font-weight:650;color:var(--text);}");
            sw.WriteLine(".modal-close{background:transparent;border:1px solid var(--border);color:var(--muted);width:34px;height:34px;border-radius:8px;font-size:1.25rem;line-height:1;cursor:pointer;display:flex;align-items:center;justify-content:center;padding:0;}");
            sw.WriteLine(".modal-close:hover{color:var(--text);border-color:var(--accent);}");
            sw.WriteLine(".modal-body{overflow-y:auto;padding:16px 20px 20px;font-size:.86rem;color:var(--text);}");
            sw.WriteLine(".modal-tree-site{margin:0 0 22px 0;}");
            sw.WriteLine(".modal-tree-site:last-child{margin-bottom:0;}");
            sw.WriteLine(".modal-tree-site>h3{margin:0 0 10px;font-size:.95rem;font-weight:600;color:var(--accent);letter-spacing:-.01em;}");
            sw.WriteLine(".modal-tree-lib{margin:0 0 14px 0;padding-left:2px;}");
            sw.WriteLine(".modal-tree-lib>h4{margin:10px 0 6px;font-size:.82rem;font-weight:600;color:var(--text);}");
            sw.WriteLine(".modal-tree-lib:first-child>h4{margin-top:0;}");
            sw.WriteLine(".modal-tree-paths ul{margin:4px 0 0 0;padding:0 0 0 18px;list-style:disc;color:var(--muted);}");
            sw.WriteLine(".modal-tree-paths li{margin:2px 0 5px;line-height:1.35;}");
            sw.WriteLine(".modal-tree-paths li>ul{margin-top:4px;}");
            sw.WriteLine(".modal-tree-empty{font-style:italic;color:var(--muted);margin:4px 0 0;font-size:.82rem;}");
            sw.WriteLine(".empty{padding:24px;text-align:center;color:var(--muted);border:1px dashed var(--border);border-radius:var(--radius);}");
            sw.WriteLine("</style></head><body><div class=\"wrap\" id=\"top\">");
            sw.WriteLine("<header class=\"page-hdr\"><h1>SharePoint permission export</h1>");
            // The header count is the raw stored row count for the run. Library summaries instead
            // count rows after roles have been merged.
            sw.WriteLine($"<p class=\"sub\">Audit run <strong>#{auditRunId}</strong> · Generated {E(now)} UTC · {rows.Count} permission row(s)</p></header>");
            if (rows.Count > 0)
            {
                sw.WriteLine("<div class=\"page-controls\">");
                sw.WriteLine("<div class=\"controls-card\" id=\"filter-bar\">");
                sw.WriteLine("<div class=\"controls-head\">");
                sw.WriteLine("<span class=\"controls-head-title\">Find &amp; filter</span>");
                sw.WriteLine("<div class=\"controls-actions\">");
                sw.WriteLine("<button type=\"button\" id=\"btn-expand\">Expand all</button>");
                sw.WriteLine("<button type=\"button\" id=\"btn-collapse\">Collapse all</button>");
                sw.WriteLine("<button type=\"button\" id=\"btn-site-structure\" class=\"toolbar-icon-btn\" title=\"Sites, libraries, and folders (no permissions)\">Site list</button>");
                sw.WriteLine("</div></div>");
                sw.WriteLine("<div class=\"controls-filter\">");
                sw.WriteLine("<label class=\"filter-label\" for=\"global-search\">Search</label>");
                sw.WriteLine("<input type=\"search\" id=\"global-search\" class=\"filter-input\" placeholder=\"Site, library, path, user…\" autocomplete=\"off\" aria-describedby=\"filter-status\">");
                sw.WriteLine("<button type=\"button\" id=\"global-search-clear\" class=\"filter-clear\">Clear</button>");
                sw.WriteLine("<label class=\"filter-flagged-only\"><input type=\"checkbox\" id=\"global-flagged-only\" aria-describedby=\"filter-status\"> Flagged only</label>");
                sw.WriteLine("</div>");
                sw.WriteLine("<p id=\"filter-status\" class=\"filter-status\" aria-live=\"polite\"></p>");
                sw.WriteLine("<div class=\"controls-legend\">");
                sw.WriteLine("<span class=\"controls-legend-label\">Tips:</span>");
                sw.WriteLine("<span>Sites</span><span aria-hidden=\"true\"> · </span><span>Jump to folder</span><span aria-hidden=\"true\"> · </span>");
                sw.WriteLine("<span class=\"legend-pill legend-missing\">Missing</span>");
                sw.WriteLine("<span class=\"legend-pill legend-changed\">Changed</span>");
                sw.WriteLine("<span class=\"legend-pill legend-added\">Only here</span>");
                sw.WriteLine("</div></div></div>");
            }

            if (rows.Count == 0)
            {
                sw.WriteLine("<p class=\"empty\">No permission rows for this audit run.</p>");
            }
            else
            {
                // Sites are ordered by the name of their first row, ignoring case. The index si
                // becomes the "site-{si}" id in both the nav loop and the tree loop, so the two
                // loops must keep iterating bySite in the same order.
                var bySite = rows.GroupBy(SiteKey, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.First().SiteName, StringComparer.OrdinalIgnoreCase).ToList();
                sw.WriteLine("<nav class=\"nav-sites\" aria-label=\"Jump to site\" id=\"nav-sites\">");
                sw.WriteLine("<span class=\"nav-sites-title\">Sites</span>");
                for (var si = 0; si < bySite.Count; si++)
                {
                    var siteRowsNav = bySite[si].ToList();
                    var first = siteRowsNav[0];
                    var label = string.IsNullOrWhiteSpace(first.SiteName) ? "(Unnamed site)" : first.SiteName;
                    if (si > 0)
                        sw.WriteLine("<span class=\"sep\" aria-hidden=\"true\">·</span>");
                    sw.Write($"<button type=\"button\" class=\"nav-jump\" data-target-id=\"site-{si}\">{E(label)}</button>");
                }

                sw.WriteLine("</nav>");
                sw.WriteLine("<div class=\"tree\">");
                for (var si = 0; si < bySite.Count; si++)
                {
                    var siteRows = bySite[si].ToList();
                    var first = siteRows[0];
                    var title = string.IsNullOrWhiteSpace(first.SiteName) ? "(Unnamed site)" : first.SiteName;
                    // The badge comes from the first non-blank kind among the site's rows. That
                    // value is filtered through SiteKindForDisplay, and a hidden kind means no
                    // badge.
                    var kindSample = siteRows.Select(r => r.SiteKind).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                    var kindDisplay = SiteKindForDisplay(kindSample);
                    var badge = BadgeClass(kindDisplay);
                    var siteBlob = title + " " + K(first.SiteWebUrl);
                    // Every site starts open. Its search text holds only the title and URL, and
                    // deeper text lives on the library and folder blocks.
                    sw.WriteLine($"<details class=\"site\" open id=\"site-{si}\" data-search=\"{E(siteBlob)}\">");
                    sw.Write("<summary class=\"site-summary\">");
                    sw.Write($"<span class=\"site-title\">{E(title)}</span>");
                    if (!string.IsNullOrWhiteSpace(kindDisplay))
                        sw.Write($"<span class=\"{badge}\">{E(kindDisplay)}</span>");
                    sw.WriteLine("</summary>");
                    sw.WriteLine("<div class=\"site-body details-animate\"><div class=\"details-animate-inner\">");
                    if (!string.IsNullOrWhiteSpace(first.SiteWebUrl))
                        sw.WriteLine($"<div class=\"site-url\"><a href=\"{E(first.SiteWebUrl)}\" rel=\"noopener noreferrer\">{E(first.SiteWebUrl)}</a></div>");

                    // Libraries are grouped and ordered by name ignoring case. The index li is
                    // part of every id inside the library, so it must stay consistent between the
                    // jump list and the tree.
                    var libGroups = siteRows.GroupBy(r => r.LibraryName, StringComparer.OrdinalIgnoreCase)
                        .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
                    for (var li = 0; li < libGroups.Count; li++)
                    {
                        var libRows = libGroups[li].ToList();
                        var libName = string.IsNullOrWhiteSpace(libRows[0].LibraryName) ? "(Library)" : libRows[0].LibraryName;
                        // Grouping by principal first means MergeRowsSamePrincipalAndGrant only
                        // ever combines roles for one principal. Different principals with
                        // identical grant shapes stay as separate rows.
                        var mergedByPrincipal = libRows.GroupBy(r => r.Principal, StringComparer.OrdinalIgnoreCase)
                            .SelectMany(pg => MergeRowsSamePrincipalAndGrant(pg))
                            .ToList();
                        // Merged rows are grouped by normalized path. The resulting dictionary
                        // supplies each folder's rows, parent lookups and the root baseline at
                        // "/".
                        var byPath = mergedByPrincipal
                            .GroupBy(r => NormalizePathKey(r.ItemPath))
                            .ToDictionary(
                                g => g.Key,
                                g => g.ToList(),
                                StringComparer.OrdinalIgnoreCase);

                        // The root rows and their signature are computed once per library and
                        // reused for every folder's flags, tooltips, diffs and badges.
                        var rootRows = byPath.GetValueOrDefault("/") ?? new List<PermissionRow>();
                        var rootSig = PermissionSignature(rootRows);
                        var pathTree = BuildPathTree(byPath);
                        var concernPaths = CountPathNodesWithConcerns(pathTree, rootSig, byPath);
                        var libSearch = $"{title} {libName} {K(first.SiteWebUrl)}";
                        sw.WriteLine($"<details class=\"lib\" open id=\"site-{si}-lib-{li}\" data-search=\"{E(libSearch)}\">");
                        sw.Write("<summary class=\"lib-summary\">");
                        sw.Write(E(libName));
                        sw.Write($" <span class=\"lib-meta\">· {mergedByPrincipal.Count} grant row{(mergedByPrincipal.Count == 1 ? "" : "s")} (roles combined)</span>");
                        if (concernPaths > 0)
                            sw.Write($" <span class=\"lib-meta\">· <span class=\"flag flag-warn\" style=\"margin:0 4px 0 0;\">!</span>{concernPaths} path{(concernPaths == 1 ? "" : "s")} flagged</span>");
                        sw.WriteLine("</summary>");

                        sw.WriteLine("<div class=\"table-wrap path-tree-root details-animate\"><div class=\"details-animate-inner\">");
                        var pathIdPrefix = $"site-{si}-lib-{li}";
                        var flattenedNav = FlattenPathTreeWithIds(pathTree, pathIdPrefix);
                        // The jump list is written only when some node other than an empty root
                        // exists, which is the same test WritePathJumpNav applies again.
                        bool navHasContent = flattenedNav.Exists(x => x.Node.FullPath != "/" || x.Node.Rows.Count > 0 || x.Node.Children.Count > 0);
                        if (navHasContent && flattenedNav.Count > 0)
                            WritePathJumpNav(sw, flattenedNav, rootSig, byPath, concernPaths, si, li);
                        WritePathTree(sw, pathTree, rootSig, byPath, rootRows, libName, pathIdPrefix, 0, title);
                        sw.WriteLine("</div></div></details>");
                    }

                    sw.WriteLine("</div></div></details>");
                }

                sw.WriteLine("</div>");
            }

            if (rows.Count > 0)
            {
                // The modal body is left empty here and filled by the script from the rendered
                // tree each time the modal opens.
                sw.WriteLine("<div id=\"structure-modal\" class=\"modal-overlay\" aria-hidden=\"true\"><div class=\"modal-dialog\" role=\"dialog\" aria-modal=\"true\" aria-labelledby=\"structure-modal-title\">");
                sw.WriteLine("<div class=\"modal-header\"><h2 id=\"structure-modal-title\">Structure overview</h2><button type=\"button\" class=\"modal-close\" id=\"structure-modal-close\" aria-label=\"Close\">×</button></div>");
                sw.WriteLine("<div class=\"modal-body\" id=\"structure-modal-body\"></div></div></div>");
            }

            if (rows.Count > 0)
                sw.WriteLine("<button type=\"button\" id=\"btn-back-top\" class=\"back-to-top\" aria-label=\"Back to top\" title=\"Back to top\">↑</button>");

            // The script is wrapped in a function so its helpers stay off the global scope. It
            // drives navigation, filtering and the modal entirely through classes, ids and data
            // attributes written above.
            sw.WriteLine("<script>");
            sw.WriteLine("(function(){");
            sw.WriteLine("function setAllDetails(o){document.querySelectorAll('.wrap details').forEach(function(d){d.open=o;});}");
            // Opening every details ancestor makes a target inside collapsed sites, libraries or
            // folders visible. Removing search-hidden up the same chain undoes any active filter
            // along that path.
            sw.WriteLine("function openDetailsChain(el){var n=el;while(n){if(n.tagName==='DETAILS')n.open=true;n=n.parentElement;}}");
            sw.WriteLine("function unhideJumpChain(el){var n=el;while(n){n.classList.remove('search-hidden');n=n.parentElement;}}");
            sw.WriteLine("function flashJumpTarget(el){if(!el)return;el.classList.add('jump-flash');window.setTimeout(function(){el.classList.remove('jump-flash');},1400);}");
            // The scroll waits two animation frames so the newly opened details have laid out
            // before the target is scrolled into view. The outline flash is removed after 1.4
            // seconds.
            sw.WriteLine("function revealHashTarget(el){if(!el)return;unhideJumpChain(el);openDetailsChain(el);flashJumpTarget(el);window.requestAnimationFrame(function(){window.requestAnimationFrame(function(){el.scrollIntoView({behavior:'auto',block:'start',inline:'nearest'});});});}");
            // Setting the hash also fires hashchange, which reveals the same target again. The
            // equality check prevents the hash from being set a second time in a loop.
            sw.WriteLine("function jumpToTargetId(id){if(!id)return;var target=document.getElementById(id);if(!target)return;unhideJumpChain(target);if(location.hash!=='#'+id)try{location.hash=id;}catch(e){}revealHashTarget(target);}");
            sw.WriteLine("function revealFromHash(){var h=location.hash;if(!h||h.length<2)return;jumpToTargetId(h.slice(1));}");
            sw.WriteLine("function applyReportFilters(){");
            sw.WriteLine("var inp=document.getElementById('global-search');");
            sw.WriteLine("var flaggedCb=document.getElementById('global-flagged-only');");
            sw.WriteLine("var raw=inp?inp.value:'';");
            // The search text is lowercased and split on whitespace into terms. allIn then
            // requires every term to appear in a block's search text; for example, "docs reader"
            // matches only text containing both words.
            sw.WriteLine("var terms=(raw||'').trim().toLowerCase().split(/\\s+/).filter(function(t){return t.length>0;});");
            sw.WriteLine("var flaggedOnly=!!(flaggedCb&&flaggedCb.checked);");
            sw.WriteLine("var tree=document.querySelector('.tree');");
            sw.WriteLine("var st=document.getElementById('filter-status');");
            sw.WriteLine("if(!tree){refreshPathJumpPanels();return;}");
            sw.WriteLine("function allIn(blob){if(terms.length===0)return true;for(var i=0;i<terms.length;i++)if(blob.indexOf(terms[i])===-1)return false;return true;}");
            // Every filter pass starts by clearing all hidden marks, so each pass works from the
            // current input alone and not from the previous result.
            sw.WriteLine("tree.querySelectorAll('.search-hidden').forEach(function(el){el.classList.remove('search-hidden');});");
            sw.WriteLine("document.querySelectorAll('.nav-sites .nav-jump,.nav-paths .nav-jump').forEach(function(a){a.classList.remove('search-hidden');});");
            // updPath evaluates children before their parent and returns whether the folder stays
            // visible. A folder is shown when it matches itself or any descendant is visible.
            sw.WriteLine("function updPath(n){var kids=[],qsb=n.querySelectorAll(':scope > .path-node-body > .details-animate-inner > details.path-node');for(var i=0;i<qsb.length;i++)kids.push(qsb[i]);var cv=false;kids.forEach(function(c){if(updPath(c))cv=true;});");
            // In flagged-only mode, the search text is ignored for folders. A flagged folder
            // shows, an unflagged folder shows as a dimmed shell if a descendant is visible, and
            // anything else is hidden.
            sw.WriteLine("var b=(n.getAttribute('data-search')||'').toLowerCase();var sm=allIn(b);var isFlagged=n.classList.contains('path-node-flagged');n.classList.remove('flagged-ancestor-shell');if(flaggedOnly){if(isFlagged){n.classList.remove('search-hidden');return true;}if(cv){n.classList.remove('search-hidden');n.classList.add('flagged-ancestor-shell');return true;}n.classList.add('search-hidden');return false;}");
            sw.WriteLine("var sh=sm||cv;n.classList.toggle('search-hidden',!sh);return sh;}");
            // If a site's own text matches and flagged-only is off, the whole site is shown
            // unfiltered. Otherwise each library is tested, and the site hides when no library
            // remains visible.
            sw.WriteLine("tree.querySelectorAll(':scope > details.site').forEach(function(site){var sb=(site.getAttribute('data-search')||'').toLowerCase();if(allIn(sb)&&!flaggedOnly){site.classList.remove('search-hidden');site.querySelectorAll('details.lib,details.path-node').forEach(function(el){el.classList.remove('search-hidden');});return;}");
            sw.WriteLine("var la=false;site.querySelectorAll(':scope > .site-body > .details-animate-inner > details.lib').forEach(function(lib){var lb=(lib.getAttribute('data-search')||'').toLowerCase();if(allIn(lb)&&!flaggedOnly){lib.classList.remove('search-hidden');lib.querySelectorAll('details.path-node').forEach(function(p){p.classList.remove('search-hidden');});la=true;return;}");
            // A library with no folder blocks can only match on its own text, and never in
            // flagged-only mode.
            sw.WriteLine("var roots=lib.querySelectorAll(':scope .path-tree-root > .details-animate-inner > details.path-node');if(roots.length===0){var libShow=allIn(lb)&&!flaggedOnly;lib.classList.toggle('search-hidden',!libShow);if(libShow)la=true;return;}");
            sw.WriteLine("var pv=false;for(var ri=0;ri<roots.length;ri++){if(updPath(roots[ri]))pv=true;}var libVisible=pv||(allIn(lb)&&!flaggedOnly);lib.classList.toggle('search-hidden',!libVisible);la=la||libVisible;});site.classList.toggle('search-hidden',!la);});");
            // Nav buttons whose target is hidden are hidden too. In flagged-only mode, unflagged
            // folder buttons are also hidden.
            sw.WriteLine("document.querySelectorAll('.nav-sites .nav-jump[data-target-id],.nav-paths .nav-jump[data-target-id]').forEach(function(a){var id=a.getAttribute('data-target-id');var t=id?document.getElementById(id):null;var inPaths=!!a.closest('.nav-paths');var hideTarget=!!(t&&t.classList.contains('search-hidden'));var hideFlag=flaggedOnly&&inPaths&&!a.classList.contains('nav-path-flagged');a.classList.toggle('search-hidden',hideTarget||hideFlag);});");
            // In flagged-only mode, a whole jump panel is hidden when none of its buttons remain.
            // Outside that mode, panels stay even if every button is hidden.
            sw.WriteLine("document.querySelectorAll('details.nav-paths').forEach(function(panel){var any=panel.querySelector('.nav-paths-links .nav-jump:not(.search-hidden):not(.nav-filter-hidden)');panel.classList.toggle('search-hidden',flaggedOnly&&!any);});");
            // The global checkbox is copied into every panel's flagged-only checkbox so the two
            // never disagree after a global change.
            sw.WriteLine("document.querySelectorAll('.nav-paths-flagged-only-cb').forEach(function(cb){cb.checked=flaggedOnly;});");
            sw.WriteLine("document.body.classList.toggle('report-flagged-only',flaggedOnly);");
            sw.WriteLine("if(flaggedOnly){tree.querySelectorAll('details.path-node.flagged-ancestor-shell').forEach(function(pd){pd.setAttribute('open','');});}");
            // The status line reports either the visible flagged folders, or the visible folders
            // and sites, and is announced through aria-live.
            sw.WriteLine("if(st){var vs=document.querySelectorAll('.tree > details.site:not(.search-hidden)').length;var vp=document.querySelectorAll('.tree details.path-node:not(.search-hidden)').length;var vf=document.querySelectorAll('.tree details.path-node.path-node-flagged:not(.search-hidden)').length;var parts=[];if(flaggedOnly)parts.push(vf+' flagged folder'+(vf===1?'':'s'));else parts.push(vp+' folder'+(vp===1?'':'s')+' in '+vs+' site'+(vs===1?'':'s'));st.textContent=parts.join('');}");
            sw.WriteLine("refreshPathJumpPanels();}");
            sw.WriteLine("function initBackToTop(){var btn=document.getElementById('btn-back-top');if(!btn)return;function onScroll(){btn.classList.toggle('back-to-top-visible',window.scrollY>400);}window.addEventListener('scroll',onScroll,{passive:true});btn.addEventListener('click',function(){var top=document.getElementById('top');if(top)top.scrollIntoView({behavior:'smooth',block:'start'});});onScroll();}");
            // Each jump panel filters its buttons by a substring of the path and by its own
            // checkbox, while respecting the global hiding. Its apply function is stored on the
            // element so that global filtering can re-run it.
            sw.WriteLine("function initPathJumpPanels(){document.querySelectorAll('details.nav-paths').forEach(function(panel){var inp=panel.querySelector('.nav-paths-search');var flaggedCb=panel.querySelector('.nav-paths-flagged-only-cb');var status=panel.querySelector('.nav-paths-status');var empty=panel.querySelector('.nav-paths-empty');var links=panel.querySelectorAll('.nav-paths-links .nav-jump');function apply(){var q=(inp&&inp.value||'').trim().toLowerCase();var flaggedOnly=!!(flaggedCb&&flaggedCb.checked);var shown=0;links.forEach(function(btn){var path=(btn.getAttribute('data-jump-path')||btn.textContent||'').toLowerCase();var isFlagged=btn.classList.contains('nav-path-flagged');var hiddenByGlobal=btn.classList.contains('search-hidden');var match=!q||path.indexOf(q)!==-1;var ok=match&&(!flaggedOnly||isFlagged)&&!hiddenByGlobal;btn.classList.toggle('nav-filter-hidden',!ok);if(ok)shown++;});if(status){var total=links.length;status.textContent=shown===total?(total+' folders'):(shown+' of '+total+' folders');}if(empty)empty.classList.toggle('nav-paths-empty-visible',shown===0);}panel._applyPathJumpFilter=apply;if(inp){inp.addEventListener('input',apply);inp.addEventListener('search',apply);}if(flaggedCb)flaggedCb.addEventListener('change',apply);apply();});}");
            sw.WriteLine("function refreshPathJumpPanels(){document.querySelectorAll('details.nav-paths').forEach(function(p){if(p._applyPathJumpFilter)p._applyPathJumpFilter();});}");
            // On load, the hash target is revealed, the panels are initialized before the first
            // global filter pass, and then the global filters are applied once.
            sw.WriteLine("document.addEventListener('DOMContentLoaded',function(){revealFromHash();initPathJumpPanels();initBackToTop();");
            sw.WriteLine("var inp=document.getElementById('global-search'),clr=document.getElementById('global-search-clear'),flg=document.getElementById('global-flagged-only');");
            sw.WriteLine("if(inp){inp.addEventListener('input',applyReportFilters);inp.addEventListener('search',applyReportFilters);}");
            sw.WriteLine("if(clr&&inp){clr.onclick=function(){inp.value='';applyReportFilters();};}");
            sw.WriteLine("if(flg){flg.addEventListener('change',applyReportFilters);}applyReportFilters();});");
            sw.WriteLine("window.addEventListener('hashchange',revealFromHash);");
            // A single capture-phase listener handles every jump button, including those inside
            // the modal or the panels. It cancels the default action and navigates by the target
            // id.
            sw.WriteLine("document.addEventListener('click',function(ev){var btn=ev.target.closest('button.nav-jump[data-target-id]');if(!btn)return;ev.preventDefault();jumpToTargetId(btn.getAttribute('data-target-id'));},true);");
            sw.WriteLine("var e=document.getElementById('btn-expand'),c=document.getElementById('btn-collapse');");
            sw.WriteLine("if(e)e.onclick=function(){setAllDetails(true);};if(c)c.onclick=function(){setAllDetails(false);};");
            // The library label is the summary text before the first middle dot, which drops the
            // grant and flag counts appended after it.
            sw.WriteLine("function libSummaryLabel(s){if(!s)return'';var t=s.textContent.trim();var i=t.indexOf('·');return(i===-1?t:t.slice(0,i)).trim();}");
            // pathBranch turns one folder block into a list item labelled with its path and
            // recurses into direct child folder blocks, so the overview mirrors the rendered
            // nesting, including folders hidden by a filter.
            sw.WriteLine("function pathBranch(pd){var code=pd.querySelector(':scope > summary .path-code');var label=code?code.textContent.trim():'(folder)';var inner=pd.querySelector(':scope > .path-node-body > .details-animate-inner');");
            sw.WriteLine("var kids=inner?inner.querySelectorAll(':scope > details.path-node'):[];var li=document.createElement('li');li.textContent=label;if(kids.length){var ul=document.createElement('ul');for(var i=0;i<kids.length;i++)ul.appendChild(pathBranch(kids[i]));li.appendChild(ul);}return li;}");
            sw.WriteLine("function libStructure(lib){var sec=document.createElement('div');sec.className='modal-tree-lib';var h=document.createElement('h4');h.textContent=libSummaryLabel(lib.querySelector('summary.lib-summary'));sec.appendChild(h);");
            sw.WriteLine("var wrap=lib.querySelector('.path-tree-root > .details-animate-inner');var roots=wrap?wrap.querySelectorAll(':scope > details.path-node'):[];var holder=document.createElement('div');holder.className='modal-tree-paths';");
            sw.WriteLine("if(roots.length===0){var em=document.createElement('p');em.className='modal-tree-empty';em.textContent='No folder tree in this export for this library.';holder.appendChild(em);}else{var u=document.createElement('ul');for(var j=0;j<roots.length;j++)u.appendChild(pathBranch(roots[j]));holder.appendChild(u);}sec.appendChild(holder);return sec;}");
            // The overview is rebuilt from the page on every open, so it never goes stale.
            sw.WriteLine("function buildStructureOverview(){var body=document.getElementById('structure-modal-body');if(!body)return;body.textContent='';var tr=document.querySelector('.tree');if(!tr){body.textContent='No data.';return;}var sites=tr.querySelectorAll(':scope > details.site');if(!sites.length){body.textContent='No sites.';return;}");
            sw.WriteLine("for(var s=0;s<sites.length;s++){var site=sites[s];var block=document.createElement('div');block.className='modal-tree-site';var h3=document.createElement('h3');var st=site.querySelector('.site-title');h3.textContent=st?st.textContent.trim():'Site';block.appendChild(h3);");
            sw.WriteLine("var libs=site.querySelectorAll(':scope > .site-body > .details-animate-inner > details.lib');if(!libs.length){var pe=document.createElement('p');pe.className='modal-tree-empty';pe.textContent='No libraries in this export.';block.appendChild(pe);}else{for(var L=0;L<libs.length;L++)block.appendChild(libStructure(libs[L]));}body.appendChild(block);}}");
            // Opening shows the overlay, flips aria-hidden and moves focus to the close button.
            // Closing reverses the class and attribute.
            sw.WriteLine("function openStructureModal(){var mod=document.getElementById('structure-modal');if(!mod)return;buildStructureOverview();mod.classList.add('modal-open');mod.setAttribute('aria-hidden','false');var cb=document.getElementById('structure-modal-close');if(cb)cb.focus();}");
            sw.WriteLine("function closeStructureModal(){var mod=document.getElementById('structure-modal');if(!mod)return;mod.classList.remove('modal-open');mod.setAttribute('aria-hidden','true');}");
            sw.WriteLine("var btnStruct=document.getElementById('btn-site-structure'),structMod=document.getElementById('structure-modal');");
            // The modal closes from its close button, from a click on the backdrop itself (clicks
            // inside the dialog are ignored), or from Escape while it is open.
            sw.WriteLine("if(btnStruct&&structMod){btnStruct.addEventListener('click',openStructureModal);var x=document.getElementById('structure-modal-close');if(x)x.addEventListener('click',closeStructureModal);structMod.addEventListener('click',function(ev){if(ev.target===structMod)closeStructureModal();});");
            sw.WriteLine("document.addEventListener('keydown',function(ev){if(ev.key==='Escape'&&structMod.classList.contains('modal-open'))closeStructureModal();});}");
            sw.WriteLine("})();");
            sw.WriteLine("</script>");
            sw.WriteLine("</div></body></html>");

            // The StringWriter uses the invariant culture, so any numbers written through it do
            // not depend on the machine's locale.
            return sw.ToString();
        }
    }
}

/*
 * Creates and upgrades the local SQLite audit store, and builds the paths and connection strings
 * used to reach it. Callers get a path from GetDefaultDatabasePath and pass it to EnsureCreated
 * once before use. They then open their own connections with GetConnectionString. EnsureCreated
 * makes the folder, runs one batch of CREATE TABLE/INDEX IF NOT EXISTS statements, then calls
 * ApplyMigrations on the same open connection to add columns that older files lack. Nothing is
 * dropped or rewritten, so running it against an existing file keeps all stored rows.
 */
using Microsoft.Data.Sqlite;

namespace ConnectAudit.Storage;

/// <summary>
/// SQLite storage for SharePoint audit and library-inventory discovery runs (.NET owns schema and connection strings).
/// </summary>
public static class AuditDatabase
{
    /// <summary>
    /// Together with DataDirectoryName this forms the default location, so renaming either points
    /// existing installs at a path with no file, where a fresh empty database gets created.
    /// </summary>
    public const string DatabaseFileName = "spo-audit.db";

    public const string DataDirectoryName = "Data";

    /// <summary>
    /// Returns the default database path under <c>&lt;app-or-solution-relative base&gt;/Data/spo-audit.db</c>.
    /// </summary>
    public static string GetDefaultDatabasePath(string applicationBaseDirectory)
    {
        // Example: base C:\app gives C:\app\Data\spo-audit.db. The Data folder is not created
        // here; EnsureCreated does that.
        return Path.Combine(Path.Combine(applicationBaseDirectory, DataDirectoryName), DatabaseFileName);
    }

    public static string GetConnectionString(string databaseFilePath)
    {
        // ReadWriteCreate lets opening a connection create the file when it is absent, which is
        // how EnsureCreated brings a new database into being; any connection built from this
        // string will likewise create a file at whatever path it is given.
        SqliteConnectionStringBuilder b = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFilePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        };
        return b.ToString();
    }

    /// <summary>
    /// Ensures the database file and core tables exist.
    /// </summary>
    public static void EnsureCreated(string databaseFilePath)
    {
        // A bare file name such as spo-audit.db yields an empty directory, so the folder step is
        // skipped and SQLite resolves the file against the process working directory.
        string? dir = Path.GetDirectoryName(databaseFilePath);
        if (!string.IsNullOrEmpty(dir))
        {
            // Returns quietly when the folder already exists, so repeat calls are harmless; SQLite
            // does not create missing parent folders itself, and opening would fail without this.
            Directory.CreateDirectory(dir);
        }

        // Every statement uses IF NOT EXISTS, so on an up-to-date file the batch changes nothing
        // and it only fills in whole tables and indexes that are missing. It never alters an
        // existing table, which is why a new column on an old table also needs an entry in
        // ApplyMigrations. Any index on such a column must be created after migrations, because
        // this batch runs first and would fail on an older file that lacks the column.
        const string schemaSql = """
CREATE TABLE IF NOT EXISTS AuditRun (
    AuditRunId INTEGER PRIMARY KEY AUTOINCREMENT,
    StartedUtc TEXT NOT NULL,
    CompletedUtc TEXT NULL,
    Source TEXT NOT NULL DEFAULT 'PowerShell',
    Notes TEXT NULL,
    TenantIdHint TEXT NULL
);

CREATE TABLE IF NOT EXISTS PermissionFact (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AuditRunId INTEGER NOT NULL,
    SiteName TEXT NULL,
    SiteWebUrl TEXT NULL,
    LibraryName TEXT NULL,
    ItemPath TEXT NULL,
    Roles TEXT NULL,
    PermissionKind TEXT NULL,
    Principal TEXT NULL,
    Detail TEXT NULL,
    LinkType TEXT NULL,
    LinkScope TEXT NULL,
    SiteKind TEXT NULL,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AuditRunId) REFERENCES AuditRun(AuditRunId)
);

CREATE INDEX IF NOT EXISTS IX_PermissionFact_AuditRunId ON PermissionFact(AuditRunId);
CREATE INDEX IF NOT EXISTS IX_AuditRun_StartedUtc ON AuditRun(StartedUtc DESC);

CREATE TABLE IF NOT EXISTS DiscoveryRun (
    DiscoveryRunId INTEGER PRIMARY KEY AUTOINCREMENT,
    StartedUtc TEXT NOT NULL,
    CompletedUtc TEXT NULL,
    Status TEXT NOT NULL DEFAULT 'InProgress',
    SiteCount INTEGER NULL,
    LibraryCount INTEGER NULL,
    ErrorMessage TEXT NULL
);

CREATE TABLE IF NOT EXISTS LibraryInventory (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DiscoveryRunId INTEGER NOT NULL,
    SiteIdGraph TEXT NULL,
    SiteName TEXT NULL,
    SiteWebUrl TEXT NULL,
    DriveId TEXT NULL,
    LibraryName TEXT NULL,
    DriveType TEXT NULL,
    WebUrl TEXT NULL,
    InventoryStatus TEXT NOT NULL DEFAULT 'Ok',
    StatusMessage TEXT NULL,
    DiscoveredUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (DiscoveryRunId) REFERENCES DiscoveryRun(DiscoveryRunId)
);

CREATE INDEX IF NOT EXISTS IX_LibraryInventory_DiscoveryRunId ON LibraryInventory(DiscoveryRunId);

CREATE TABLE IF NOT EXISTS AuditRequest (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RequestedUtc TEXT NOT NULL,
    Scope TEXT NOT NULL,
    DiscoveryRunId INTEGER NOT NULL,
    LibraryInventoryIds TEXT NULL,
    Status TEXT NOT NULL DEFAULT 'Queued',
    Notes TEXT NULL
);

CREATE TABLE IF NOT EXISTS AdAuditRun (
    AdAuditRunId INTEGER PRIMARY KEY AUTOINCREMENT,
    StartedUtc TEXT NOT NULL,
    CompletedUtc TEXT NULL,
    Status TEXT NOT NULL DEFAULT 'InProgress',
    DomainName TEXT NULL,
    Notes TEXT NULL
);

CREATE TABLE IF NOT EXISTS AdUser (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AdAuditRunId INTEGER NOT NULL,
    SamAccountName TEXT NULL,
    UserPrincipalName TEXT NULL,
    DisplayName TEXT NULL,
    DistinguishedName TEXT NULL,
    OuName TEXT NULL,
    Enabled INTEGER NOT NULL DEFAULT 1,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AdAuditRunId) REFERENCES AdAuditRun(AdAuditRunId)
);

CREATE TABLE IF NOT EXISTS AdUserGroupMembership (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AdAuditRunId INTEGER NOT NULL,
    UserDistinguishedName TEXT NULL,
    GroupDistinguishedName TEXT NULL,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AdAuditRunId) REFERENCES AdAuditRun(AdAuditRunId)
);

CREATE TABLE IF NOT EXISTS AdGroup (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AdAuditRunId INTEGER NOT NULL,
    DistinguishedName TEXT NULL,
    SamAccountName TEXT NULL,
    DisplayName TEXT NULL,
    GroupCategory TEXT NULL,
    GroupScope TEXT NULL,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AdAuditRunId) REFERENCES AdAuditRun(AdAuditRunId)
);

CREATE TABLE IF NOT EXISTS AdGroupMember (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AdAuditRunId INTEGER NOT NULL,
    GroupDistinguishedName TEXT NULL,
    MemberDistinguishedName TEXT NULL,
    MemberName TEXT NULL,
    MemberObjectClass TEXT NULL,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AdAuditRunId) REFERENCES AdAuditRun(AdAuditRunId)
);

CREATE TABLE IF NOT EXISTS AdFileShare (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AdAuditRunId INTEGER NOT NULL,
    ServerName TEXT NULL,
    ShareName TEXT NULL,
    LocalPath TEXT NULL,
    CaptureError TEXT NULL,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AdAuditRunId) REFERENCES AdAuditRun(AdAuditRunId)
);

CREATE TABLE IF NOT EXISTS AdFileShareAcl (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AdAuditRunId INTEGER NOT NULL,
    ShareId INTEGER NOT NULL,
    PathType TEXT NULL,
    RelativePath TEXT NULL,
    Principal TEXT NULL,
    AccessType TEXT NULL,
    Rights TEXT NULL,
    IsInherited INTEGER NOT NULL DEFAULT 0,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AdAuditRunId) REFERENCES AdAuditRun(AdAuditRunId),
    FOREIGN KEY (ShareId) REFERENCES AdFileShare(Id)
);

CREATE TABLE IF NOT EXISTS AdPrinter (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AdAuditRunId INTEGER NOT NULL,
    ServerName TEXT NULL,
    PrinterName TEXT NULL,
    ShareName TEXT NULL,
    DriverName TEXT NULL,
    PortName TEXT NULL,
    PrinterStatus TEXT NULL,
    Location TEXT NULL,
    CaptureError TEXT NULL,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AdAuditRunId) REFERENCES AdAuditRun(AdAuditRunId)
);

CREATE TABLE IF NOT EXISTS AdOuGpoLink (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AdAuditRunId INTEGER NOT NULL,
    OuDistinguishedName TEXT NULL,
    OuName TEXT NULL,
    GpoDistinguishedName TEXT NULL,
    GpoDisplayName TEXT NULL,
    LinkOrder INTEGER NOT NULL DEFAULT 0,
    IsEnforced INTEGER NOT NULL DEFAULT 0,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AdAuditRunId) REFERENCES AdAuditRun(AdAuditRunId)
);

CREATE TABLE IF NOT EXISTS AdGpoSecurityFilter (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AdAuditRunId INTEGER NOT NULL,
    GpoDistinguishedName TEXT NULL,
    GpoDisplayName TEXT NULL,
    Principal TEXT NULL,
    CapturedUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (AdAuditRunId) REFERENCES AdAuditRun(AdAuditRunId)
);

CREATE INDEX IF NOT EXISTS IX_AdAuditRun_StartedUtc ON AdAuditRun(StartedUtc DESC);
CREATE INDEX IF NOT EXISTS IX_AdUser_RunId ON AdUser(AdAuditRunId);
CREATE INDEX IF NOT EXISTS IX_AdUserMembership_RunId ON AdUserGroupMembership(AdAuditRunId);
CREATE INDEX IF NOT EXISTS IX_AdGroup_RunId ON AdGroup(AdAuditRunId);
CREATE INDEX IF NOT EXISTS IX_AdGroupMember_RunId ON AdGroupMember(AdAuditRunId);
CREATE INDEX IF NOT EXISTS IX_AdFileShare_RunId ON AdFileShare(AdAuditRunId);
CREATE INDEX IF NOT EXISTS IX_AdFileShareAcl_RunId ON AdFileShareAcl(AdAuditRunId);
CREATE INDEX IF NOT EXISTS IX_AdPrinter_RunId ON AdPrinter(AdAuditRunId);
CREATE INDEX IF NOT EXISTS IX_AdOuGpoLink_RunId ON AdOuGpoLink(AdAuditRunId);
CREATE INDEX IF NOT EXISTS IX_AdGpoSecurityFilter_RunId ON AdGpoSecurityFilter(AdAuditRunId);

CREATE TABLE IF NOT EXISTS OuDiscoveryRun (
    OuDiscoveryRunId INTEGER PRIMARY KEY AUTOINCREMENT,
    StartedUtc TEXT NOT NULL,
    CompletedUtc TEXT NULL,
    Status TEXT NOT NULL DEFAULT 'InProgress',
    OuCount INTEGER NULL,
    ErrorMessage TEXT NULL
);

CREATE TABLE IF NOT EXISTS OuInventory (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    OuDiscoveryRunId INTEGER NOT NULL,
    DistinguishedName TEXT NULL,
    Name TEXT NULL,
    DiscoveredUtc TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (OuDiscoveryRunId) REFERENCES OuDiscoveryRun(OuDiscoveryRunId)
);

CREATE INDEX IF NOT EXISTS IX_OuInventory_OuDiscoveryRunId ON OuInventory(OuDiscoveryRunId);
""";

        // Uses the same settings callers use, so the create mode in GetConnectionString is what
        // produces the file on first run.
        string cs = GetConnectionString(databaseFilePath);
        using (SqliteConnection conn = new SqliteConnection(cs))
        {
            conn.Open();
            using (SqliteCommand c = conn.CreateCommand())
            {
                c.CommandText = schemaSql;
                // Runs every statement in the batch in one call without an explicit transaction;
                // if it stops partway, tables already made stay, and a rerun skips them and
                // continues.
                c.ExecuteNonQuery();
            }

            // Must follow the schema batch. On a new file the tables already have these columns,
            // so each check finds them and skips. On an older file the batch left existing tables
            // untouched, and this adds the missing columns.
            ApplyMigrations(conn);
        }
    }

    /// <summary>
    /// Each entry checks before altering, so the list can run on every startup; older files may
    /// still need any entry, so entries are kept and new ones appended.
    /// </summary>
    private static void ApplyMigrations(SqliteConnection conn)
    {
        AddColumnIfMissing(conn, "PermissionFact", "SiteKind", "TEXT NULL");
        // SQLite only accepts adding a NOT NULL column when it carries a non-null default;
        // existing LibraryInventory rows receive 'Ok'.
        AddColumnIfMissing(conn, "LibraryInventory", "InventoryStatus", "TEXT NOT NULL DEFAULT 'Ok'");
        AddColumnIfMissing(conn, "LibraryInventory", "StatusMessage", "TEXT NULL");
    }

    /// <summary>
    /// Adds one column when the table does not yet have it. table and column go into the SQL text
    /// verbatim, so pass only the plain identifiers used in the schema.
    /// </summary>
    private static void AddColumnIfMissing(SqliteConnection conn, string table, string column, string ddlType)
    {
        using SqliteCommand q = conn.CreateCommand();
        q.CommandText =
            $"""
             SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = @name;
             """;
        q.Parameters.AddWithValue("@name", column);
        // COUNT(*) comes back boxed as a 64-bit integer; with unique column names it is 0 or 1
        // here.
        long n = Convert.ToInt64(q.ExecuteScalar());
        if (n > 0)
        {
            return;
        }

        using SqliteCommand ddl = conn.CreateCommand();
        // ddlType is appended as written, e.g. "TEXT NULL" gives ALTER TABLE PermissionFact ADD
        // COLUMN SiteKind TEXT NULL.
        ddl.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {ddlType};";
        ddl.ExecuteNonQuery();
    }
}

/*
 * Writes one audit run's GPO security-filter links into AdGpoSecurityFilter, opening its own
 * connection and sending every row through one reused parameterized command inside a single
 * transaction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace ConnectAudit.Storage;

public static partial class AdAuditRepository
{
    /// <summary>
    /// Links a GPO to a principal it applies to through its security filtering.
    /// </summary>
    public static void InsertGpoSecurityFilterLinks(
        string databaseFilePath, long runId, IReadOnlyList<AdGpoSecurityFilterInsert> rows)
    {
        // An empty list returns before any connection is opened, so the database is never touched.
        if (rows.Count == 0)
        {
            return;
        }

        using SqliteConnection conn = new(AuditDatabase.GetConnectionString(databaseFilePath));
        conn.Open();
        using SqliteTransaction transaction = conn.BeginTransaction();
        using SqliteCommand cmd = conn.CreateCommand();
        // Microsoft.Data.Sqlite requires the command to be bound explicitly to the connection's
        // pending transaction before it will execute.
        cmd.Transaction = transaction;
        cmd.CommandText = """
INSERT INTO AdGpoSecurityFilter (AdAuditRunId, GpoDistinguishedName, GpoDisplayName, Principal)
VALUES (@run, @gpodn, @gponame, @principal);
""";
        SqliteParameter pRun = cmd.Parameters.Add("@run", SqliteType.Integer);
        SqliteParameter pGpoDn = cmd.Parameters.Add("@gpodn", SqliteType.Text);
        SqliteParameter pGpoName = cmd.Parameters.Add("@gponame", SqliteType.Text);
        SqliteParameter pPrincipal = cmd.Parameters.Add("@principal", SqliteType.Text);

        // The run id is identical for every row, so it is set once outside the loop.
        pRun.Value = runId;
        foreach (AdGpoSecurityFilterInsert row in rows)
        {
            // The object cast lets ?? mix string and DBNull, so missing fields become SQL NULL.
            pGpoDn.Value = row.GpoDistinguishedName ?? (object)DBNull.Value;
            pGpoName.Value = row.GpoDisplayName ?? (object)DBNull.Value;
            pPrincipal.Value = row.Principal ?? (object)DBNull.Value;
            cmd.ExecuteNonQuery();
        }

        // This is reached only if every insert succeeded; an exception earlier disposes the
        // uncommitted transaction, which discards all rows.
        transaction.Commit();
    }
}

/*
 * Runs one permission audit over a list of discovered libraries and saves the results in SQLite.
 * RunAsync opens an audit run, then for each library resolves a site kind, reads the root
 * permissions and walks folders breadth-first through GraphAppClient. Every permission, empty
 * result, skip or failure becomes a row. Rows go through a batch writer that inserts when its
 * buffer fills or after a set number of folder scopes. A final flush in finally comes before the
 * audit run is closed with a note.
 */
using System.Collections.Generic;
using ConnectAudit.Storage;

namespace ConnectAudit.Desktop;

/// <summary>Walks each discovered library with Microsoft Graph: library root permissions plus folder-level items (bounded depth).</summary>
internal static class PermissionScanService
{
    /// <summary>Folder depth below each library root (Graph children listing).</summary>
    private const int MaxFolderDepth = 20;

    /// <summary>Team site libraries: up to this many folder scopes (plus one root row for permissions).</summary>
    private const int MaxFoldersPerTeamSiteLibrary = 5000;

    /// <summary>Personal (My OneDrive) libraries: lower cap to limit Graph calls.</summary>
    private const int MaxFoldersPerPersonalLibrary = 1200;

    /// <summary>Rows buffered before a SQLite <c>BEGIN … COMMIT</c> batch.</summary>
    private const int BatchFlushRowCount = 500;

    /// <summary>Also flush after this many folder scopes (root + each enumerated folder).</summary>
    private const int BatchFlushEveryFolders = 25;

    /// <summary>
    /// Returns the audit run ID, the number of input libraries (not only the successful ones), the
    /// rows actually written and the count of skip or error markers; an empty list throws before
    /// any run is created.
    /// </summary>
    internal static async Task<(long AuditRunId, int LibrariesScanned, int PermissionRows, int WarningCount)> RunAsync(
        string databasePath,
        GraphAppClient graph,
        IReadOnlyList<LibraryInventoryRow> libraries,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (libraries.Count == 0)
            throw new InvalidOperationException("No libraries to scan.");

        // A zero delay with an already-cancelled token throws at once, before an audit run row is
        // created.
        await Task.Delay(0, cancellationToken).ConfigureAwait(false);

        var auditRunId = AuditRepository.BeginAuditRun(
            databasePath,
            "Graph",
            "Library root and subfolder permissions (Microsoft Graph)");

        var writer = new PermissionFactBatchWriter(databasePath, auditRunId);
        // Counts every skipped or error marker row added; it is returned as the warning count.
        var errors = 0;
        // Caches site-kind labels per trimmed Graph site ID, ignoring case, so libraries on the
        // same site need one lookup.
        var siteKindBySiteId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? completionNote = null;
        // Set only when every library was processed without an unhandled exception; finally uses
        // it to choose the completion note.
        var runCompleted = false;

        try
        {
            for (var i = 0; i < libraries.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var lib = libraries[i];
                progress?.Report($"Library ({i + 1}/{libraries.Count}): {lib.LibraryName ?? lib.DriveId ?? "—"}");

                // The site kind is resolved before the drive ID check so that even a skipped row
                // carries it.
                var siteKind = await ResolveSiteKindAsync(lib, siteKindBySiteId, graph, cancellationToken)
                    .ConfigureAwait(false);

                // A row without a drive ID cannot be queried, so it becomes a single skipped
                // marker at path "/".
                if (string.IsNullOrWhiteSpace(lib.DriveId))
                {
                    errors++;
                    Add(lib.SiteName, lib.SiteWebUrl, lib.LibraryName ?? "(Library)", "/", "", "skipped", "[Skipped]",
                        "No drive ID in discovery row.", "", "", siteKind);
                    writer.FlushAfterFolder(1);
                    continue;
                }

                var driveId = lib.DriveId.Trim();
                var libName = lib.LibraryName ?? "(Library)";
                // Only a DriveType of "personal" (in any case) gets the lower folder cap; any
                // other or missing type uses the team site cap.
                var maxFolders = string.Equals(lib.DriveType, "personal", StringComparison.OrdinalIgnoreCase)
                    ? MaxFoldersPerPersonalLibrary
                    : MaxFoldersPerTeamSiteLibrary;

                // Counts the root plus each folder visited and restarts at zero for every library,
                // so folder-based flushes are counted within one library.
                var folderScopesProcessed = 0;

                try
                {
                    var rootPerms = await graph.GetDriveRootPermissionsAsync(driveId, cancellationToken).ConfigureAwait(false);
                    AddPermissionRows(lib.SiteName, lib.SiteWebUrl, libName, "/", siteKind, rootPerms,
                        "Graph returned no permission entries for this library root.");
                    folderScopesProcessed++;
                    writer.FlushAfterFolder(folderScopesProcessed);

                    var folderCount = 0;
                    // Folders arrive one at a time from a breadth-first walk limited by
                    // MaxFolderDepth and maxFolders; failures on a single folder's permissions are
                    // caught inside the loop so the walk continues.
                    await foreach (var folder in graph.EnumerateDriveFoldersBfsAsync(driveId, MaxFolderDepth, maxFolders, cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        folderCount++;
                        // Progress is reported every 40 folders, for example at 40, 80 and 120.
                        if (folderCount % 40 == 0)
                        {
                            progress?.Report(
                                $"Library ({i + 1}/{libraries.Count}) · folders {folderCount}/{maxFolders}: {libName} · " +
                                $"saved {writer.TotalRowsWritten:N0} row(s)");
                        }

                        try
                        {
                            var perms = await graph.GetDriveItemPermissionsAsync(driveId, folder.ItemId, cancellationToken)
                                .ConfigureAwait(false);
                            AddPermissionRows(lib.SiteName, lib.SiteWebUrl, libName, folder.RelativePath, siteKind, perms,
                                "No permission rows returned for this folder item.");
                        }
                        catch (GraphApiException gex) when (gex.IsAccessDenied)
                        {
                            // Access denied on one folder is recorded as a skipped row and any
                            // other failure but the user's cancel as an error row; both add to
                            // errors.
                            errors++;
                            Add(lib.SiteName, lib.SiteWebUrl, libName, folder.RelativePath, "", "skipped", "[Access denied]",
                                gex.Message, "", "", siteKind);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                        {
                            errors++;
                            Add(lib.SiteName, lib.SiteWebUrl, libName, folder.RelativePath, "", "error", "[Graph error]",
                                ex.Message, "", "", siteKind);
                        }

                        // Failed folders count as processed scopes too, so flush timing does not
                        // depend on success.
                        folderScopesProcessed++;
                        writer.FlushAfterFolder(folderScopesProcessed);
                    }
                }
                catch (GraphApiException gex) when (gex.IsAccessDenied)
                {
                    // Reached when the root permission call or the folder enumeration itself
                    // fails; the marker goes on path "/" and the library's remaining folders are
                    // not visited, while rows already buffered for it are kept.
                    errors++;
                    Add(lib.SiteName, lib.SiteWebUrl, libName, "/", "", "skipped", "[Access denied]", gex.Message, "", "", siteKind);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    errors++;
                    Add(lib.SiteName, lib.SiteWebUrl, libName, "/", "", "error", "[Graph error]", ex.Message, "", "", siteKind);
                }

                // Writes the library's remaining buffered rows before the next library starts.
                writer.Flush();
            }

            runCompleted = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to the caller, but finally still flushes buffered rows and
            // closes the run with this note.
            completionNote = "Cancelled by user.";
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure ends the loop and adds a scan-level error row with no site; the
            // method still returns normally with partial counts.
            errors++;
            Add(null, null, "(Scan)", "/", "", "error", "[Scan error]", ex.Message, "", "", "");
        }
        finally
        {
            // Flushing first makes TotalRowsWritten include any row added in the catch blocks
            // above.
            writer.Flush();
            // A run that wrote rows or finished gets the cancel note or the summary; otherwise it
            // is closed with the cancel note or "No permission rows collected.".
            if (writer.TotalRowsWritten > 0 || runCompleted)
            {
                var note = completionNote ?? BuildCompletedSummary(libraries.Count, writer.TotalRowsWritten, errors);
                AuditRepository.CompleteAuditRun(databasePath, auditRunId, note);
            }
            else
            {
                AuditRepository.CompleteAuditRun(databasePath, auditRunId, completionNote ?? "No permission rows collected.");
            }
        }

        return (auditRunId, libraries.Count, writer.TotalRowsWritten, errors);

        // Builds one PermissionFactInsert from positional fields and hands it to the batch writer,
        // which may insert at once if its buffer reaches BatchFlushRowCount.
        void Add(
            string? siteName,
            string? siteWebUrl,
            string libraryLabel,
            string itemPath,
            string roles,
            string permKind,
            string principal,
            string detail,
            string linkType,
            string linkScope,
            string siteKind)
        {
            var row = new AuditRepository.PermissionFactInsert(
                siteName,
                siteWebUrl,
                libraryLabel,
                itemPath,
                roles,
                permKind,
                principal,
                detail,
                linkType,
                linkScope,
                siteKind);

            writer.Add(row);
        }

        void AddPermissionRows(
            string? siteName,
            string? siteWebUrl,
            string libraryLabel,
            string itemPath,
            string siteKind,
            IReadOnlyList<GraphPermissionRow> perms,
            string emptyDetailNote)
        {
            // An empty permission list still yields one info row with principal "(none)", so every
            // scanned scope appears in the results.
            if (perms.Count == 0)
            {
                Add(siteName, siteWebUrl, libraryLabel, itemPath, "", "info", "(none)", emptyDetailNote, "", "", siteKind);
                return;
            }

            foreach (var p in perms)
            {
                Add(siteName, siteWebUrl, libraryLabel, itemPath, p.Roles, p.PermissionKind, p.Principal, p.Detail,
                    p.LinkType, p.LinkScope, siteKind);
            }
        }
    }

    /// <summary>
    /// Builds the completion note from the run totals and the scan limits; for example, 3
    /// libraries, 1200 rows and 2 errors give "Libraries: 3, rows: 1200, error/skipped markers: 2."
    /// followed by the limits.
    /// </summary>
    private static string BuildCompletedSummary(int libraryCount, int totalRows, int errors) =>
        $"Libraries: {libraryCount}, rows: {totalRows}, error/skipped markers: {errors}. " +
        $"Each library root plus up to {MaxFolderDepth} folder levels " +
        $"(max {MaxFoldersPerTeamSiteLibrary} folders per team site library, {MaxFoldersPerPersonalLibrary} for personal). " +
        $"Rows flushed to SQLite every {BatchFlushEveryFolders} folder scope(s) or {BatchFlushRowCount} pending row(s).";

    private static async Task<string> ResolveSiteKindAsync(
        LibraryInventoryRow lib,
        Dictionary<string, string> cache,
        GraphAppClient graph,
        CancellationToken cancellationToken)
    {
        // A missing or blank site ID gives an empty key, which is never cached, so such libraries
        // query Graph every time.
        var key = lib.SiteIdGraph?.Trim() ?? "";
        if (!string.IsNullOrEmpty(key) && cache.TryGetValue(key, out var hit))
            return hit;

        var label = await graph.GetSiteKindLabelAsync(lib.SiteIdGraph, lib.DriveType, lib.SiteWebUrl, cancellationToken)
            .ConfigureAwait(false);
        if (!string.IsNullOrEmpty(key))
            cache[key] = label;
        return label;
    }

    /// <summary>
    /// Buffers rows for one audit run and inserts them through AuditRepository in batches;
    /// TotalRowsWritten counts only rows already inserted, not those still in the buffer.
    /// </summary>
    private sealed class PermissionFactBatchWriter
    {
        private readonly string _databasePath;
        private readonly long _auditRunId;
        private readonly List<AuditRepository.PermissionFactInsert> _buffer = new(BatchFlushRowCount);

        internal PermissionFactBatchWriter(string databasePath, long auditRunId)
        {
            _databasePath = databasePath;
            _auditRunId = auditRunId;
        }

        internal int TotalRowsWritten { get; private set; }

        internal void Add(AuditRepository.PermissionFactInsert row)
        {
            _buffer.Add(row);
            // With BatchFlushRowCount at 500, adding the 500th buffered row triggers an insert.
            if (_buffer.Count >= BatchFlushRowCount)
                Flush();
        }

        internal void FlushAfterFolder(int folderScopesProcessed)
        {
            // Flushes when the scope count is a positive multiple of BatchFlushEveryFolders; with
            // 25 that is at 25, 50, 75 and so on.
            if (folderScopesProcessed > 0 && folderScopesProcessed % BatchFlushEveryFolders == 0)
                Flush();
        }

        internal void Flush()
        {
            if (_buffer.Count == 0)
                return;

            AuditRepository.InsertPermissionFacts(_databasePath, _auditRunId, _buffer);
            // The count and the clear happen only after the insert returns, so if it throws the
            // rows stay buffered and uncounted.
            TotalRowsWritten += _buffer.Count;
            _buffer.Clear();
        }
    }
}

/*
 * Lists every site the graph client yields, drops internal contentstorage sites, and records each
 * remaining site's libraries under one discovery run in the audit database. A failure while
 * listing one site's libraries is caught inside the site loop, then counted and stored as a
 * skipped site, so one unreadable site does not end the run. The counters and the skipped list
 * feed the warning text, the final progress line and the returned result. The run is begun before
 * enumeration and then closed with a status of Completed, Cancelled or Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectAudit.Storage;

namespace ConnectAudit.Desktop;

internal static class SharePointDiscoveryService
{
    internal static async Task<SharePointDiscoveryResult> RunAsync(
        string databasePath,
        GraphAppClient graph,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // A zero delay finishes at once, but if the token is already cancelled the await throws
        // before any database work, so no run row is created.
        await Task.Delay(0, cancellationToken).ConfigureAwait(false);
        AuditDatabase.EnsureCreated(databasePath);
        var repo = new DiscoveryRepository(databasePath);
        // The run id ties every library row, every skipped-site row and the final status to this
        // run.
        var runId = repo.BeginDiscoveryRun();
        var siteCount = 0;
        var libraryCount = 0;
        var skippedSites = 0;
        var excludedContentStorage = 0;
        var skippedDetails = new List<SkippedSiteSummary>();
        try
        {
            // Errors raised while listing the sites themselves are not handled per site; they
            // reach the outer handlers below.
            await foreach (var site in graph.EnumerateSitesAsync(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Excluded sites are counted separately and never added to siteCount, so the "Site
                // (n)" numbering covers only inventoried sites.
                if (IsContentStorageSite(site))
                {
                    excludedContentStorage++;
                    continue;
                }

                siteCount++;
                var siteLabel = FriendlySiteLabel(site);
                progress?.Report($"Site ({siteCount}): {siteLabel}");

                try
                {
                    // Libraries inserted before an error on this site stay stored and counted,
                    // even though the site is then also counted as skipped.
                    await foreach (var drive in graph.EnumerateDrivesForSiteAsync(site.Id, cancellationToken).ConfigureAwait(false))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A drive without an id is dropped without being counted.
                        if (string.IsNullOrEmpty(drive.Id))
                        {
                            continue;
                        }

                        libraryCount++;
                        repo.InsertLibrary(
                            runId,
                            site.Id,
                            siteLabel,
                            site.WebUrl,
                            drive.Id,
                            drive.Name,
                            drive.DriveType,
                            drive.WebUrl);
                    }
                }
                catch (GraphApiException gex) when (gex.IsAccessDenied)
                {
                    // The filter sends only access-denied errors here, with a fixed reason; all
                    // other errors go to the general handler below.
                    skippedSites++;
                    const string reason = "Access denied listing libraries for this site.";
                    skippedDetails.Add(new SkippedSiteSummary(siteLabel, site.WebUrl, reason));
                    repo.InsertSkippedSite(runId, site.Id, siteLabel, site.WebUrl, reason);
                    progress?.Report($"Skipped site (access denied): {siteLabel}");
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    skippedSites++;
                    // Other errors store their message, cut to 280 characters. A cancel by the
                    // user is not a skipped site: it reaches the Cancelled handler below.
                    var reason = TrimReason(ex.Message);
                    skippedDetails.Add(new SkippedSiteSummary(siteLabel, site.WebUrl, reason));
                    repo.InsertSkippedSite(runId, site.Id, siteLabel, site.WebUrl, reason);
                    progress?.Report($"Skipped site: {siteLabel}");
                }
            }

            var warning = AppendExclusionNote(BuildWarningSummary(skippedDetails, skippedSites), excludedContentStorage);
            repo.CompleteDiscoveryRun(runId, "Completed", siteCount, libraryCount, warning);
            progress?.Report(BuildFinishedProgressMessage(siteCount, libraryCount, skippedSites, excludedContentStorage));
            return new SharePointDiscoveryResult(
                siteCount,
                libraryCount,
                skippedSites,
                excludedContentStorage,
                warning,
                skippedDetails);
        }
        catch (OperationCanceledException)
        {
            // Partial counts are stored with the Cancelled status, then the exception is rethrown
            // to the caller.
            repo.CompleteDiscoveryRun(runId, "Cancelled", siteCount, libraryCount, "Cancelled by user.");
            throw;
        }
        catch (Exception ex)
        {
            var warning = AppendExclusionNote(BuildWarningSummary(skippedDetails, skippedSites), excludedContentStorage);
            // If any library was saved, the error is appended to the skip summary; otherwise the
            // error message alone becomes the warning.
            var failureWarning = libraryCount > 0
                ? AppendWarning(warning, ex.Message)
                : ex.Message;
            // Work already stored counts as partial success: 3 libraries saved before the site
            // list failed gives Completed and a returned result, while nothing recorded gives
            // Failed and the exception is rethrown.
            var status = libraryCount > 0 || skippedSites > 0 ? "Completed" : "Failed";
            repo.CompleteDiscoveryRun(runId, status, siteCount, libraryCount, failureWarning);
            if (libraryCount > 0 || skippedSites > 0)
            {
                progress?.Report(BuildFinishedProgressMessage(siteCount, libraryCount, skippedSites, excludedContentStorage));
                return new SharePointDiscoveryResult(
                    siteCount,
                    libraryCount,
                    skippedSites,
                    excludedContentStorage,
                    failureWarning,
                    skippedDetails);
            }

            throw;
        }
    }

    /// <summary>
    /// Matches "/contentstorage" in the URL or "contentstorage" anywhere in the id, ignoring case;
    /// null or blank fields never match.
    /// </summary>
    internal static bool IsContentStorageSite(GraphSite site)
    {
        if (!string.IsNullOrWhiteSpace(site.WebUrl) &&
            site.WebUrl.Contains("/contentstorage", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(site.Id) &&
               site.Id.Contains("contentstorage", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back from display name to URL host, to the raw URL if it is not absolute, to the id
    /// before its first comma, then to a placeholder; an id "a,b,c" with no name or URL gives "a".
    /// </summary>
    internal static string FriendlySiteLabel(GraphSite site)
    {
        if (!string.IsNullOrWhiteSpace(site.DisplayName))
        {
            return site.DisplayName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(site.WebUrl))
        {
            if (Uri.TryCreate(site.WebUrl, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
            {
                return uri.Host;
            }

            return site.WebUrl.Trim();
        }

        if (!string.IsNullOrWhiteSpace(site.Id))
        {
            var comma = site.Id.IndexOf(',');
            // Requiring a comma past the first character means an id starting with a comma is
            // returned whole rather than as an empty label.
            if (comma > 0)
            {
                return site.Id[..comma];
            }

            return site.Id;
        }

        return "(Unknown site)";
    }

    private static string TrimReason(string? message)
    {
        var text = (message ?? string.Empty).Trim();
        // Text over 280 characters keeps the first 280 plus an ellipsis, so 300 characters becomes
        // 281.
        return text.Length <= 280 ? text : text[..280] + "…";
    }

    /// <summary>
    /// Returns null when nothing was skipped; otherwise it lists at most 8 reasons, so 10 skips
    /// show 8 entries followed by "…and 2 more."
    /// </summary>
    private static string? BuildWarningSummary(
        IReadOnlyList<SkippedSiteSummary> skippedDetails,
        int skippedSites)
    {
        if (skippedDetails.Count == 0 && skippedSites == 0)
        {
            return null;
        }

        var sb = new System.Text.StringBuilder();
        if (skippedSites > 0)
        {
            sb.Append($"{skippedSites} site(s) could not be inventoried (see highlighted rows in the Libraries list). ");
        }

        foreach (var skip in skippedDetails.Take(8))
        {
            sb.Append(skip.SiteName).Append(": ").Append(skip.Reason).Append(" | ");
        }

        if (skippedDetails.Count > 8)
        {
            sb.Append($"…and {skippedDetails.Count - 8} more.");
        }

        return sb.ToString().Trim();
    }

    private static string AppendWarning(string? existing, string message)
    {
        // Blank existing text is replaced rather than joined, so no leading separator appears.
        if (string.IsNullOrWhiteSpace(existing))
        {
            return message;
        }

        return existing + " | " + message;
    }

    private static string? AppendExclusionNote(string? warning, int excludedContentStorage)
    {
        // The note is added only for a positive count.
        if (excludedContentStorage <= 0)
        {
            return warning;
        }

        var note = $"{excludedContentStorage} internal contentstorage site(s) excluded (Microsoft 365 system storage, not user libraries).";
        return AppendWarning(warning, note);
    }

    private static string BuildFinishedProgressMessage(
        int siteCount,
        int libraryCount,
        int skippedSites,
        int excludedContentStorage)
    {
        // The wording switches to "with warnings" whenever any site was skipped; the exclusion
        // count is appended only when it is positive.
        var main = skippedSites > 0
            ? $"Discovery finished with warnings: {siteCount} site(s), {libraryCount} library/libraries, {skippedSites} site(s) skipped."
            : $"Discovery finished: {siteCount} site(s), {libraryCount} library/libraries.";
        if (excludedContentStorage <= 0)
        {
            return main;
        }

        return $"{main} {excludedContentStorage} contentstorage site(s) excluded.";
    }
}

/*
 * Declares the result records of a library discovery pass: overall counts, an optional warning
 * summary and one reason per skipped site.
 */
namespace ConnectAudit.Desktop;

internal sealed record SkippedSiteSummary(string? SiteName, string? SiteWebUrl, string Reason);

internal sealed record SharePointDiscoveryResult(
    int SitesVisited,
    int LibraryCount,
    int SkippedSites,
    int ExcludedContentStorageSites,
    string? WarningSummary,
    IReadOnlyList<SkippedSiteSummary> SkippedSiteDetails);

/*
 * Immutable value holding a site's Graph id, display name and web URL.
 */
namespace ConnectAudit.Desktop;

internal readonly record struct GraphSite(string Id, string DisplayName, string WebUrl);

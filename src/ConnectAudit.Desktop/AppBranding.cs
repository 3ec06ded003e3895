/*
 * Holds the application's display name as a single shared constant.
 */
namespace ConnectAudit.Desktop;

internal static class AppBranding
{
    internal const string DisplayName = "Connect Audit";
}

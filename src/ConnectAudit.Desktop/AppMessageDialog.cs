/*
 * Gives callers one method per message kind, each forwarding to the modal message window with that
 * kind. Only warnings can carry a list of skipped sites; the other kinds always show without the
 * details section. Every call blocks until the user dismisses the dialog.
 */
using System.Collections.Generic;
using System.Windows;

namespace ConnectAudit.Desktop;

/// <summary>
/// In-app message presentation built on the shared <see cref="ConnectAuditMessageWindow"/> UI.
/// </summary>
internal static class AppMessageDialog
{
    internal static void ShowInformation(Window? owner, string title, string body, string? subtitle = null)
    {
        ConnectAuditMessageWindow.Show(owner, ConnectAuditMessageKind.Information, title, body, subtitle);
    }

    internal static void ShowSuccess(Window? owner, string title, string body, string? subtitle = null)
    {
        ConnectAuditMessageWindow.Show(owner, ConnectAuditMessageKind.Success, title, body, subtitle);
    }

    /// <summary>
    /// The only entry point here that passes skipped-site details through to the window.
    /// </summary>
    internal static void ShowWarning(
        Window? owner,
        string title,
        string body,
        string? subtitle = null,
        IReadOnlyList<SkippedSiteSummary>? skippedSites = null)
    {
        ConnectAuditMessageWindow.Show(owner, ConnectAuditMessageKind.Warning, title, body, subtitle, skippedSites);
    }

    internal static void ShowError(Window? owner, string title, string body, string? subtitle = null)
    {
        ConnectAuditMessageWindow.Show(owner, ConnectAuditMessageKind.Error, title, body, subtitle);
    }
}

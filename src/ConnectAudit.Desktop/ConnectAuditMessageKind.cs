/*
 * Defines four message kinds, information, success, warning and error, for the desktop's message
 * dialogs to choose between.
 */
namespace ConnectAudit.Desktop;

internal enum ConnectAuditMessageKind
{
    Information,
    Success,
    Warning,
    Error
}

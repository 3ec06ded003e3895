/*
 * Immutable value holding one drive's id, name, type and URL, compared field by field.
 */
namespace ConnectAudit.Desktop;

internal readonly record struct GraphDrive(string Id, string Name, string DriveType, string WebUrl);

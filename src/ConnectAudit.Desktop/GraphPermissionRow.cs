/*
 * Immutable row of six strings; two rows are equal only when every field matches.
 */
namespace ConnectAudit.Desktop;

internal readonly record struct GraphPermissionRow(
    string Roles,
    string PermissionKind,
    string Principal,
    string Detail,
    string LinkType,
    string LinkScope);

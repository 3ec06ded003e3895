/*
 * Immutable value pairing a folder's item id with its relative path and integer depth.
 */
namespace ConnectAudit.Desktop;

internal readonly record struct DriveFolderRef(string ItemId, string RelativePath, int Depth);

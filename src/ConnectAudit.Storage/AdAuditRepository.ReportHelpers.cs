/*
 * Normalizes directory names and share-relative paths, and renders one share's ACL rows as nested
 * HTML details elements. RenderFileShareAclPathNode takes rows grouped by path and builds a canonical
 * signature per folder with BuildFsAceFingerprint. It compares that signature with the parent's
 * and the root's to add folder flags, then marks single ACEs whose key is missing from the parent
 * or root set. It recurses into child paths found through BuildSharePathParent, so byPath keys
 * must already be in NormalizeSharePath form or parent and child lookups miss. Immutable
 * records at the end carry directory users, groups and memberships.
 */
namespace ConnectAudit.Storage;

public static partial class AdAuditRepository
{
    /// <summary>Used when building the AD tab HTML.</summary>
    internal static string Enc(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>Returns the value of the first <c>OU=</c> component of <paramref name="dn"/>, or an empty string.</summary>
    internal static string ExtractOuFromDistinguishedName(string? dn)
    {
        // A null, empty or whitespace-only DN yields an empty string.
        if (string.IsNullOrWhiteSpace(dn)) return "";
        // Components are scanned left to right, so the first OU wins:
        // "CN=Ann,OU=Sales,OU=Staff,DC=x" gives "Sales".
        foreach (var part in dn.Split(','))
        {
            // Trimming lets "CN=Ann, OU=Sales" match despite the space after the comma.
            var p = part.Trim();
            if (p.StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
                return p[3..];
        }
        return "";
    }

    /// <summary>
    /// Normalized identity: <c>CN=User,OU=…</c> → User, domain\sam → sam, lowercase.
    /// </summary>
    internal static string NormalizePrincipalKey(string? principal)
    {
        // Null and whitespace-only input both become an empty key.
        var x = (principal ?? "").Trim();
        if (x.Length == 0)
            return "";
        // For a DN the name runs up to the first comma: "CN=Ann Lee,OU=Sales" gives "Ann Lee";
        // with no comma, everything after "CN=" is kept.
        if (x.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
        {
            var comma = x.IndexOf(',');
            x = comma > 3 ? x.Substring(3, comma - 3) : x[3..];
        }

        // Only text after the last backslash survives, so "CORP\jdoe" gives "jdoe"; a trailing
        // backslash leaves the string unchanged because nothing follows it.
        var backslash = x.LastIndexOf('\\');
        if (backslash >= 0 && backslash + 1 < x.Length)
            x = x.Substring(backslash + 1);
        // Lowercasing with the invariant culture makes keys compare the same regardless of input
        // case or machine locale.
        return x.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Use folder paths with forward slashes.
    /// </summary>
    internal static string NormalizeSharePath(string? p)
    {
        // Backslashes become slashes first, so "\a" and "//a" are handled alike below.
        var s = (p ?? "").Trim().Replace('\\', '/');
        // Null, blank and "/" all map to the root "/", so the root always has a single spelling.
        if (string.IsNullOrEmpty(s) || s == "/")
            return "/";
        // Guarantees exactly one leading slash: "HR/a" becomes "/HR/a" and "//a" becomes "/a".
        s = "/" + s.TrimStart('/');
        // Trailing slashes drop: "/a/b/" gives "/a/b".
        return s.TrimEnd('/');
    }

    /// <summary>Segment-wise parent path.</summary>
    internal static string? BuildSharePathParent(string? p)
    {
        // Input is normalized first, so raw paths may be passed; the root has no parent and
        // returns null, which turns off parent comparisons in the renderer.
        var n = NormalizeSharePath(p);
        if (n == "/")
            return null;
        // "/a/b" gives "/a"; for "/a" the slash sits at index 0, so control falls through to the
        // root.
        var i = n.LastIndexOf('/');
        if (i > 0)
            return n.Substring(0, i);
        return "/";
    }

    /// <summary>
    /// Canonical text for diffing ACLs (stable ordering).
    /// </summary>
    internal static string BuildFsAceFingerprint(IReadOnlyList<(string path, string server, string principal, string accessType, string rights, int inherited)> rowsForPath)
    {
        // Path, server and the inherited flag are left out, and rows are sorted by principal,
        // access and rights, so two folders granting the same ACEs in any order get equal
        // signatures; duplicate rows stay in and change the result.
        return string.Join(
            '\n',
            rowsForPath
                .OrderBy(r => r.principal, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.accessType, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.rights, StringComparer.OrdinalIgnoreCase)
                .Select(r => $"{r.principal}\t{r.accessType}\t{r.rights}"));
    }

    /// <summary>
    /// Per-ACE key with trimmed parts, used in the case-insensitive sets that drive row-level diff
    /// marks.
    /// </summary>
    internal static string AclSemanticKey(string? principal, string? accessType, string? rights) =>
        $"{(principal ?? "").Trim()}\t{(accessType ?? "").Trim()}\t{(rights ?? "").Trim()}";

    /// <summary>
    /// An empty principal counts as built-in; the other checks are substring tests on uppercased
    /// text, so any name containing one of these markers matches.
    /// </summary>
    internal static bool AclPrincipalLooksBuiltInOrInherited(string? principal)
    {
        var p = (principal ?? "").Trim();
        if (p.Length == 0)
            return true;
        var u = p.ToUpperInvariant();
        return u == "EVERYONE"
               || u.Contains("NT AUTHORITY\\", StringComparison.Ordinal)
               || u.Contains("BUILTIN\\", StringComparison.Ordinal)
               || u.Contains("CREATOR OWNER", StringComparison.Ordinal)
               || u.Contains("CREATOR GROUP", StringComparison.Ordinal)
               || u.Contains("AUTHENTICATED USERS", StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: server " FILES01 " and share "\HR/" give \\FILES01\HR; a blank share gives the
    /// server alone and a blank server a placeholder name.
    /// </summary>
    internal static string BuildShareUncPath(string? server, string? shareName)
    {
        var srv = (server ?? "").Trim();
        var shr = (shareName ?? "").Trim().Trim('\\').Trim('/');
        if (string.IsNullOrWhiteSpace(srv))
            srv = "(unknown-server)";
        if (string.IsNullOrWhiteSpace(shr))
            return $@"\\{srv}";
        return $@"\\{srv}\{shr}";
    }

    /// <summary>
    /// Example: \\FILES01\HR with "/a/b" gives \\FILES01\HR\a\b; the root path returns the share
    /// UNC unchanged.
    /// </summary>
    internal static string BuildPathUnc(string shareUnc, string normalizedPath)
    {
        var unc = (shareUnc ?? "").Trim();
        if (string.IsNullOrWhiteSpace(unc))
            unc = @"\\(unknown-server)";
        var p = NormalizeSharePath(normalizedPath);
        if (p == "/")
            return unc;
        return unc + p.Replace('/', '\\');
    }

    /// <param name="shareUnc">e.g. <c>\\FILES01\HR</c> — full UNC folder from ACL <c>Server</c> + share segment of <c>Path</c>.</param>
    /// <param name="flaggedListId">DOM id for the root-share flag breakdown popover.</param>
    internal static void RenderFileShareAclPathNode(
        StringWriter writer,
        string path,
        Dictionary<string, List<(string path, string server, string principal, string accessType, string rights, int inherited)>> byPath,
        string rootSig,
        IReadOnlyDictionary<string, bool> flaggedByPath,
        IReadOnlyDictionary<string, string> pathNodeIds,
        string shareUnc,
        string flaggedListId,
        IReadOnlyList<(string absPath, string label, string nodeId)> flaggedSubfolders,
        int depth)
    {
        // A path with no rows renders nothing, and its whole subtree is skipped because children
        // are visited only from here.
        if (!byPath.TryGetValue(path, out var rowsHere))
            return;
        var sig = BuildFsAceFingerprint(rowsHere);
        var parentPath = BuildSharePathParent(path);
        // Stays false at the root and whenever the parent path has no rows of its own.
        var diffParent = false;
        if (parentPath != null && byPath.TryGetValue(parentPath, out var rowsParent))
            diffParent = sig != BuildFsAceFingerprint(rowsParent);
        // rootSig is supplied by the caller; the root itself is never marked as differing from it.
        var diffRootFromHere = path != "/" && sig != rootSig;
        // Missing keys in either map mean not flagged and an empty element id.
        var isFlagged = flaggedByPath.TryGetValue(path, out var flagRaw) && flagRaw;
        var pathNodeId = pathNodeIds.TryGetValue(path, out var nidRaw) ? nidRaw : "";
        var pathFullPath = BuildPathUnc(shareUnc, path);

        // depth feeds a CSS variable for indentation; only the root gets fs-root and starts open.
        writer.Write(
            $"<details id=\"{Enc(pathNodeId)}\" data-path=\"{Enc(path)}\" data-full-path=\"{Enc(pathFullPath)}\" class=\"box fs-path{(depth == 0 ? " fs-root" : "")}{(isFlagged ? " fs-flagged" : "")}\" style=\"--fs-depth:{depth}\"");
        if (depth == 0)
            writer.Write(" open");
        writer.Write(">");
        writer.Write("<summary>");
        if (depth == 0)
            writer.Write($"<span class=\"pill\">Share root ACL</span> <span class=\"pill\">{rowsHere.Count} ACE row(s)</span>");
        else
            writer.Write($"<code>{Enc(pathFullPath)}</code> <span class=\"pill\">{rowsHere.Count} ACE row(s)</span>");

        // The button and the hidden list below are tied by flaggedListId; every level receives it,
        // but only the root writes either.
        if (depth == 0 && flaggedSubfolders.Count > 0)
        {
            writer.Write($" <button type=\"button\" class=\"fs-root-flag-btn\" data-flag-list=\"{Enc(flaggedListId)}\">{flaggedSubfolders.Count} flagged subfolder(s)</button>");
        }
        if (diffParent)
            writer.Write(" <span class=\"flag flag-warn\" title=\"ACL differs from parent folder\">!= parent</span>");
        if (diffRootFromHere)
            writer.Write(" <span class=\"flag flag-alert\" title=\"ACL differs from share root ACL\">!= root</span>");
        writer.WriteLine("</summary><div class=\"body\">");

        if (depth == 0 && flaggedSubfolders.Count > 0)
        {
            // The list starts hidden and is sorted by absPath; each entry's button names the node
            // id to jump to.
            writer.WriteLine($"<div id=\"{Enc(flaggedListId)}\" class=\"fs-root-flag-list hide\">");
            writer.WriteLine("<div class=\"muted\">Flagged subfolders in this share:</div>");
            writer.WriteLine("<ul>");
            foreach (var (absPath, label, nodeId) in flaggedSubfolders.OrderBy(x => x.absPath, StringComparer.OrdinalIgnoreCase))
            {
                writer.WriteLine(
                    $"<li><button type=\"button\" class=\"fs-root-flag-link\" data-target-node=\"{Enc(nodeId)}\">{Enc(label)}</button></li>");
            }
            writer.WriteLine("</ul></div>");
        }

        // The parent's ACE keys decide which rows here have no match one level up.
        var parentSigs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (parentPath != null && byPath.TryGetValue(parentPath, out var rowsP))
        {
            foreach (var pr in rowsP)
                parentSigs.Add(AclSemanticKey(pr.principal, pr.accessType, pr.rights));
        }

        // Root keys are gathered at every depth so each row can also be checked against the share
        // root.
        var rootSigs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (byPath.TryGetValue("/", out var rowsRoot))
        {
            foreach (var rr in rowsRoot)
                rootSigs.Add(AclSemanticKey(rr.principal, rr.accessType, rr.rights));
        }

        writer.WriteLine("<table><thead><tr><th>Principal</th><th>Access</th><th>Rights</th><th>Inherited</th><th>Path type</th></tr></thead><tbody>");
        // Rows are shown in the same order the signature uses.
        foreach (var r in rowsHere.OrderBy(x => x.principal, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.accessType, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.rights, StringComparer.OrdinalIgnoreCase))
        {
            // Written as "1" or "0" so the page can filter built-in principals.
            var isBuiltIn = AclPrincipalLooksBuiltInOrInherited(r.principal) ? "1" : "0";
            var cellKey = AclSemanticKey(r.principal, r.accessType, r.rights);
            // A row is marked only when the comparison set is non-empty; at the root rowDiffRoot
            // is always false, and at /a/b a key absent from /a's set sets rowDiffParent.
            var rowDiffParent = parentPath != null && parentSigs.Count > 0 && !parentSigs.Contains(cellKey);
            var rowDiffRoot = path != "/" && rootSigs.Count > 0 && !rootSigs.Contains(cellKey);
            var rowDiffAny = rowDiffParent || rowDiffRoot;
            writer.WriteLine(
                $"<tr class=\"fs-ace-row{(rowDiffAny ? " fs-ace-diff" : "")}\" data-built-in=\"{isBuiltIn}\" data-flagged=\"{(isFlagged ? "1" : "0")}\" data-row-diff=\"{(rowDiffAny ? "1" : "0")}\"><td>{Enc(r.principal)}</td><td>{Enc(r.accessType)}</td><td>{Enc(r.rights)}</td><td>{(r.inherited == 1 ? "Yes" : "No")}</td><td>{Enc(r.path)}</td></tr>");
        }
        writer.WriteLine("</tbody></table>");
        // Children are keys whose parent is this path, in case-insensitive order; each recursion
        // adds one to depth.
        foreach (var childPath in byPath.Keys.Where(p => BuildSharePathParent(p) == path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList())
        {
            RenderFileShareAclPathNode(
                writer,
                childPath,
                byPath,
                rootSig,
                flaggedByPath,
                pathNodeIds,
                shareUnc,
                flaggedListId,
                flaggedSubfolders,
                depth + 1);
        }

        // Closes the body div and the details element opened above, so every branch nests inside
        // its parent's body.
        writer.WriteLine("</div></details>");
    }

    /// <summary>
    /// One directory user; only SamAccountName and DistinguishedName are non-nullable.
    /// </summary>
    public sealed record AdUserInsert(
        string SamAccountName,
        string? UserPrincipalName,
        string? DisplayName,
        string DistinguishedName,
        string? OuName,
        bool Enabled);

    /// <summary>
    /// Links one user DN to one group DN.
    /// </summary>
    public sealed record AdUserMembershipInsert(
        string UserDistinguishedName,
        string GroupDistinguishedName);

    /// <summary>
    /// One directory group with its category and scope stored as plain strings.
    /// </summary>
    public sealed record AdGroupInsert(
        string DistinguishedName,
        string SamAccountName,
        string? DisplayName,
        string GroupCategory,
        string GroupScope);
}

/*
 * Reads the directory's sites, drives, folder trees and sharing permissions over Microsoft Graph,
 * using a certificate-based app token. All requests go through TryGetJsonDocumentResultAsync,
 * which adds a bearer token, retries throttled (429) responses with a computed delay, and reports
 * 403/404 as a skipped page rather than an error. The listing methods follow @odata.nextLink page
 * by page and parse each page before disposing it. Permission JSON is reduced to a principal
 * headline and a detail line by a fixed chain of identity parsers that tries each known shape in
 * order and takes the first that matches.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Azure.Core;
using Azure.Identity;

namespace ConnectAudit.Desktop;

/// <summary>Read-only access to SharePoint / OneDrive / Teams via Microsoft Graph (certificate app credential).</summary>
internal sealed class GraphAppClient : IDisposable
{
    /// <summary>
    /// Counts total attempts, not extra retries: a request is sent at most 8 times with at most 7
    /// waits between them, and the eighth 429 throws.
    /// </summary>
    private const int MaxThrottleRetries = 8;
    private readonly HttpClient _http;
    private readonly ClientCertificateCredential _credential;

    internal GraphAppClient(string tenantId, string clientId, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        _credential = new ClientCertificateCredential(tenantId, clientId, certificate);
        // The base address ends in "v1.0/" so that relative paths resolve under it; the 10-minute
        // timeout applies to each single request, not to a whole paged listing.
        _http = new HttpClient
        {
            BaseAddress = new Uri("https://graph.microsoft.com/v1.0/"),
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    public void Dispose() => _http.Dispose();

    internal async Task TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Fetches one site as a probe; GetJsonDocumentAsync throws when the call returns 403 or
        // 404, and other failures throw from the request helper.
        using var doc = await GetJsonDocumentAsync("sites?search=*&$top=1", cancellationToken).ConfigureAwait(false);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Unexpected Graph response shape.");
    }

    /// <summary>
    /// Best-effort label for what kind of SharePoint surface a site is (Teams-connected, group-only, or personal OneDrive).
    /// Must not throw — returns empty string if anything fails.
    /// </summary>
    internal async Task<string> GetSiteKindLabelAsync(string siteIdGraph, string driveType, string siteWebUrl, CancellationToken cancellationToken = default)
    {
        // Personal drives are identified by drive type first and then by the "-my.sharepoint.com"
        // host in the web URL, with no Graph call in either case.
        if (!string.IsNullOrEmpty(driveType) && driveType.Equals("personal", StringComparison.OrdinalIgnoreCase))
            return "Personal OneDrive";
        if (!string.IsNullOrEmpty(siteWebUrl) && siteWebUrl.Contains("-my.sharepoint.com", StringComparison.OrdinalIgnoreCase))
            return "Personal OneDrive";
        if (string.IsNullOrWhiteSpace(siteIdGraph))
            return "";

        JsonDocument? doc;
        try
        {
            // Only commas in the site id are percent-encoded before it goes into the path; all
            // other characters are left as they are.
            var escaped = siteIdGraph.Replace(",", "%2C", StringComparison.Ordinal);
            doc = await TryGetJsonDocumentAsync($"sites/{escaped}/group", cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return "";
        }

        // A null document means the group lookup answered 403 or 404, which is reported as an
        // empty label.
        if (doc == null)
            return "";

        using (doc)
        {
            var root = doc.RootElement;
            // A group whose resourceProvisioningOptions array holds the string "Team" (any case)
            // is labelled as Teams-connected; any other group document, even one without that
            // property, is labelled group-connected.
            if (root.TryGetProperty("resourceProvisioningOptions", out var options)
                && options.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in options.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.String
                        && string.Equals(el.GetString(), "Team", StringComparison.OrdinalIgnoreCase))
                        return "Microsoft Teams (connected site)";
                }
            }

            return "Group-connected (no Teams)";
        }
    }

    internal async Task<IReadOnlyList<GraphPermissionRow>> GetDriveRootPermissionsAsync(string driveId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(driveId))
            return Array.Empty<GraphPermissionRow>();

        var encodedDrive = Uri.EscapeDataString(driveId);
        var rows = new List<GraphPermissionRow>();
        // The root permissions request sets no $top, so page size is whatever the service returns;
        // later pages come from nextLink.
        string? nextUrl = $"drives/{encodedDrive}/root/permissions";
        while (nextUrl != null)
        {
            var page = await TryGetJsonDocumentResultAsync(nextUrl, cancellationToken).ConfigureAwait(false);
            if (page.Document == null)
            {
                // A 403 on the first page throws so callers can tell "no access" apart from "no
                // permissions"; a 403 on a later page, or any 404, ends the loop and returns the
                // rows collected so far.
                if (rows.Count == 0 && page.SkippedStatus == HttpStatusCode.Forbidden)
                    throw new GraphApiException(
                        HttpStatusCode.Forbidden,
                        $"Access denied reading permissions for drive {driveId} root.");
                break;
            }

            // Each page is disposed at the end of its iteration, which is safe only because
            // ParsePermission copies everything into strings before the JsonElements become
            // invalid.
            using var doc = page.Document;
            var root = doc.RootElement;
            if (root.TryGetProperty("value", out var value))
            {
                foreach (var perm in value.EnumerateArray())
                    rows.Add(ParsePermission(perm));
            }

            // A missing or non-string nextLink yields null and ends the paging loop.
            nextUrl = GetNextLink(root);
        }

        return rows;
    }

    internal async Task<IReadOnlyList<GraphPermissionRow>> GetDriveItemPermissionsAsync(
        string driveId,
        string itemId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(driveId) || string.IsNullOrWhiteSpace(itemId))
            return Array.Empty<GraphPermissionRow>();

        var encodedDrive = Uri.EscapeDataString(driveId);
        var encodedItem = Uri.EscapeDataString(itemId);
        var rows = new List<GraphPermissionRow>();
        string? nextUrl = $"drives/{encodedDrive}/items/{encodedItem}/permissions?$top=200";
        while (nextUrl != null)
        {
            var page = await TryGetJsonDocumentResultAsync(nextUrl, cancellationToken).ConfigureAwait(false);
            if (page.Document == null)
            {
                // Same rule as for the drive root: only a 403 before any row has been read throws,
                // so an empty result is never reported as denied access.
                if (rows.Count == 0 && page.SkippedStatus == HttpStatusCode.Forbidden)
                    throw new GraphApiException(
                        HttpStatusCode.Forbidden,
                        $"Access denied reading permissions for drive item {itemId}.");
                break;
            }

            using var doc = page.Document;
            var root = doc.RootElement;
            if (root.TryGetProperty("value", out var value))
            {
                foreach (var perm in value.EnumerateArray())
                    rows.Add(ParsePermission(perm));
            }

            nextUrl = GetNextLink(root);
        }

        return rows;
    }

    /// <summary>
    /// Walks the folder tree breadth-first and streams each folder as soon as it is found. Depth 1
    /// means a direct child of the root, and maxFolderCount limits folders yielded across all
    /// levels. For example, with maxDepth 2 the root's children are yielded and queued at depth 1,
    /// their children are yielded at depth 2 but not queued, and the walk ends there.
    /// </summary>
    internal async IAsyncEnumerable<DriveFolderRef> EnumerateDriveFoldersBfsAsync(
        string driveId,
        int maxDepth,
        int maxFolderCount,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(driveId))
            yield break;
        // Zero or negative limits yield nothing and make no request.
        if (maxDepth < 1 || maxFolderCount < 1)
            yield break;

        var folderCount = 0;
        // (Graph folder item id, display path from root, depth of this folder, 1 = child of root).
        var queue = new Queue<(string ItemId, string Path, int Depth)>();

        var rootChildren = await ListChildFolderItemsAsync(driveId, parentItemId: null, cancellationToken).ConfigureAwait(false);
        foreach (var (itemId, name) in rootChildren)
        {
            // The count check comes before each yield, so exactly maxFolderCount folders are
            // yielded at most, even in the middle of a page.
            if (folderCount >= maxFolderCount)
                yield break;

            folderCount++;
            var path = "/" + SanitizePathSegment(name);
            yield return new DriveFolderRef(itemId, path, Depth: 1);
            // Root children are queued only when a second level is allowed; with maxDepth 1 the
            // queue stays empty and the loop below never runs.
            if (1 < maxDepth)
                queue.Enqueue((itemId, path, 1));
        }

        while (queue.Count > 0 && folderCount < maxFolderCount)
        {
            // Cancellation is checked once per dequeued folder, in addition to being passed into
            // each request.
            cancellationToken.ThrowIfCancellationRequested();
            var (parentId, parentPath, parentDepth) = queue.Dequeue();
            var children = await ListChildFolderItemsAsync(driveId, parentId, cancellationToken).ConfigureAwait(false);
            foreach (var (itemId, name) in children)
            {
                if (folderCount >= maxFolderCount)
                    yield break;

                folderCount++;
                var childDepth = parentDepth + 1;
                // Each path is built from the parent's display path, so a folder three levels down
                // reads "/A/B/C" with every segment sanitized.
                var path = $"{parentPath}/{SanitizePathSegment(name)}";
                yield return new DriveFolderRef(itemId, path, childDepth);
                if (childDepth < maxDepth)
                    queue.Enqueue((itemId, path, childDepth));
            }
        }
    }

    /// <summary>
    /// A slash inside a name is replaced by a look-alike division slash so that "/" in the display
    /// path only ever separates levels; an empty name becomes "_".
    /// </summary>
    private static string SanitizePathSegment(string name)
        => string.IsNullOrEmpty(name) ? "_" : name.Replace("/", "∕", StringComparison.Ordinal);

    private async Task<List<(string Id, string Name)>> ListChildFolderItemsAsync(
        string driveId,
        string? parentItemId,
        CancellationToken cancellationToken)
    {
        var encodedDrive = Uri.EscapeDataString(driveId);
        var outList = new List<(string Id, string Name)>();
        // A null or empty parent id lists the drive root; otherwise the item id is URL-escaped and
        // its children are listed, 200 per page.
        string? nextUrl = string.IsNullOrEmpty(parentItemId)
            ? $"drives/{encodedDrive}/root/children?$top=200"
            : $"drives/{encodedDrive}/items/{Uri.EscapeDataString(parentItemId)}/children?$top=200";

        while (nextUrl != null)
        {
            var page = await TryGetJsonDocumentResultAsync(nextUrl, cancellationToken).ConfigureAwait(false);
            // A 403 or 404 on any page silently ends the listing, so an unreadable folder simply
            // contributes no children instead of stopping the whole walk.
            if (page.Document == null)
                break;

            using var doc = page.Document;
            var root = doc.RootElement;
            if (root.TryGetProperty("value", out var value))
            {
                foreach (var el in value.EnumerateArray())
                {
                    // Only items that carry a "folder" facet are kept; files are skipped whatever
                    // their other properties are.
                    if (!el.TryGetProperty("folder", out _))
                        continue;

                    var id = GetScalarString(el, "id");
                    var name = GetScalarString(el, "name");
                    // Entries without an id or a name are dropped, so every returned tuple has
                    // non-empty values.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                        outList.Add((id, name));
                }
            }

            nextUrl = GetNextLink(root);
        }

        return outList;
    }

    internal async IAsyncEnumerable<GraphSite> EnumerateSitesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A wildcard site search, 200 per page; a 403 or 404 on any page ends the enumeration
        // without throwing.
        string? nextUrl = "sites?search=*&$top=200";
        while (nextUrl != null)
        {
            var page = await TryGetJsonDocumentResultAsync(nextUrl, cancellationToken).ConfigureAwait(false);
            if (page.Document == null)
                break;

            using var doc = page.Document;
            var root = doc.RootElement;
            if (root.TryGetProperty("value", out var value))
            {
                foreach (var el in value.EnumerateArray())
                {
                    // Sites without a string id are skipped, while a missing display name or URL
                    // is passed on as null.
                    var id = GetString(el, "id");
                    if (string.IsNullOrEmpty(id))
                        continue;

                    // The yield happens while the page's JsonDocument is still open; only strings
                    // are handed out, so disposing the page later does not affect consumers.
                    yield return new GraphSite(
                        Id: id,
                        DisplayName: GetString(el, "displayName"),
                        WebUrl: GetString(el, "webUrl"));
                }
            }

            nextUrl = GetNextLink(root);
        }
    }

    internal async IAsyncEnumerable<GraphDrive> EnumerateDrivesForSiteAsync(
        string siteId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Commas in the site id are percent-encoded the same way as in GetSiteKindLabelAsync.
        var escapedSiteId = siteId.Replace(",", "%2C", StringComparison.Ordinal);
        string? nextUrl = $"sites/{escapedSiteId}/drives?$top=200";
        // Tracks whether any page has been read, so that only a 403 on the very first request
        // throws.
        var firstPage = true;
        while (nextUrl != null)
        {
            var page = await TryGetJsonDocumentResultAsync(nextUrl, cancellationToken).ConfigureAwait(false);
            if (page.Document == null)
            {
                if (firstPage && page.SkippedStatus == HttpStatusCode.Forbidden)
                {
                    throw new GraphApiException(
                        HttpStatusCode.Forbidden,
                        $"Access denied listing drives for site {siteId}.");
                }

                break;
            }

            using var doc = page.Document;
            var root = doc.RootElement;
            if (root.TryGetProperty("value", out var value))
            {
                foreach (var el in value.EnumerateArray())
                {
                    yield return new GraphDrive(
                        Id: GetString(el, "id") ?? "",
                        Name: GetString(el, "name"),
                        DriveType: GetString(el, "driveType"),
                        WebUrl: GetString(el, "webUrl"));
                }
            }

            nextUrl = GetNextLink(root);
            firstPage = false;
        }
    }

    private static GraphPermissionRow ParsePermission(JsonElement perm)
    {
        var rolesText = FormatRoles(perm);
        var (linkType, linkScope) = ParseLink(perm);
        // A permission counts as a sharing link only when its link object has a non-empty type; a
        // link object with an empty or missing type is reported as direct.
        var linkTypeOrDirect = string.IsNullOrEmpty(linkType) ? "direct" : "sharingLink";

        var (principal, detail) = ParseGranted(perm);
        return new GraphPermissionRow(rolesText, linkTypeOrDirect, principal, detail, linkType, linkScope);
    }

    private static string FormatRoles(JsonElement perm)
    {
        if (!perm.TryGetProperty("roles", out var roles) || roles.ValueKind != JsonValueKind.Array)
            return "";
        // Non-string and empty role entries are dropped, so ["read", 5, "write"] becomes "read,
        // write", and a missing roles array gives "".
        return string.Join(", ", roles.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null).Where(s => !string.IsNullOrEmpty(s)));
    }

    private static (string Type, string Scope) ParseLink(JsonElement perm)
    {
        if (!perm.TryGetProperty("link", out var link) || link.ValueKind != JsonValueKind.Object)
            return ("", "");
        var type = GetString(link, "type") ?? "";
        var scope = GetString(link, "scope") ?? "";
        return (type, scope);
    }

    /// <summary>Graph permissions use different shapes (grantedTo, grantedToIdentities, invitation, v2 beta).</summary>
    private static (string Principal, string Detail) ParseGranted(JsonElement perm)
    {
        // Shapes are tried in a fixed order and the first that yields an identity wins:
        // grantedToV2, then grantedTo, then invitation, then grantedToIdentitiesV2, then
        // grantedToIdentities. When a property is present but holds no recognized identity, the
        // next shape is tried.
        if (perm.TryGetProperty("grantedToV2", out var v2) && v2.ValueKind == JsonValueKind.Object)
        {
            var f = ParseIdentitySetV2(v2);
            if (f != null)
                return f.Value;
        }

        if (perm.TryGetProperty("grantedTo", out var legacy) && legacy.ValueKind == JsonValueKind.Object)
        {
            var f = ParseLegacyIdentitySet(legacy);
            if (f != null)
                return f.Value;
        }

        // An invitation object always produces a result, so neither identity array is consulted
        // for such a permission.
        if (perm.TryGetProperty("invitation", out var inv) && inv.ValueKind == JsonValueKind.Object)
            return FormatInvitation(inv);

        if (perm.TryGetProperty("grantedToIdentitiesV2", out var arrV2) && arrV2.ValueKind == JsonValueKind.Array)
        {
            var f = ParseGrantedIdentitiesArray(arrV2);
            if (f != null)
                return f.Value;
        }

        if (perm.TryGetProperty("grantedToIdentities", out var arrLegacy) && arrLegacy.ValueKind == JsonValueKind.Array)
        {
            var f = ParseGrantedIdentitiesArray(arrLegacy);
            if (f != null)
                return f.Value;
        }

        // When no shape matches, the permission id (string or number) is the only detail given.
        var permId = GetScalarString(perm, "id");
        return ("(unknown)", string.IsNullOrEmpty(permId) ? "" : "Permission id: " + permId);
    }

    /// <summary>
    /// Returns null when no element holds a recognized identity, so ParseGranted can fall through
    /// to the next shape. Principals are joined with "; " and non-empty details with " · ", which
    /// keeps several grantees on one line.
    /// </summary>
    private static (string Principal, string Detail)? ParseGrantedIdentitiesArray(JsonElement arr)
    {
        var principals = new List<string>();
        var details = new List<string>();
        foreach (var el in arr.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object)
                continue;
            var f = ParseIdentitySetV2(el);
            if (f == null)
                continue;
            principals.Add(f.Value.Principal);
            if (!string.IsNullOrEmpty(f.Value.Detail))
                details.Add(f.Value.Detail);
        }

        if (principals.Count == 0)
            return null;
        return (string.Join("; ", principals), string.Join(" · ", details));
    }

    /// <summary>Identity set from grantedToV2 or an item of grantedToIdentitiesV2 / grantedToIdentities.</summary>
    private static (string Principal, string Detail)? ParseIdentitySetV2(JsonElement identitySet)
    {
        // The first matching key wins in this order, so an identity set with both user and group
        // is reported as the user.
        if (TryUserFromIdentitySet(identitySet) is { } user)
            return user;
        if (TryFormatIdentity(identitySet, "group", PermissionIdentityKind.Microsoft365Group) is { } group)
            return group;
        if (TryFormatIdentity(identitySet, "siteUser", PermissionIdentityKind.SharePointUser) is { } siteUser)
            return siteUser;
        if (TryFormatIdentity(identitySet, "siteGroup", PermissionIdentityKind.SharePointSiteGroup) is { } siteGroup)
            return siteGroup;
        if (TryFormatIdentity(identitySet, "application", PermissionIdentityKind.Application) is { } app)
            return app;
        return null;
    }

    /// <summary>Item contains grantedTo (single object, often Graph v1.0).</summary>
    private static (string Principal, string Detail)? ParseLegacyIdentitySet(JsonElement identitySet)
    {
        // The grantedTo shape is read only for user and group; siteUser, siteGroup and application
        // entries here return null and fall through.
        if (TryUserFromIdentitySet(identitySet) is { } user)
            return user;
        if (TryFormatIdentity(identitySet, "group", PermissionIdentityKind.Microsoft365Group) is { } group)
            return group;
        return null;
    }

    private static (string Principal, string Detail)? TryUserFromIdentitySet(JsonElement identitySet)
    {
        if (!identitySet.TryGetProperty("user", out var user) || user.ValueKind != JsonValueKind.Object)
            return null;
        // A user counts as a SharePoint user when its @odata.type mentions sharePointIdentity or
        // when it has a loginName; otherwise it is a directory user.
        var kind = LooksLikeSharePointIdentity(user)
            ? PermissionIdentityKind.SharePointUser
            : PermissionIdentityKind.DirectoryUser;
        return FormatPermissionIdentity(user, kind);
    }

    private static bool LooksLikeSharePointIdentity(JsonElement el)
    {
        if ((GetScalarString(el, "@odata.type") ?? "").Contains("sharePointIdentity", StringComparison.OrdinalIgnoreCase))
            return true;
        return !string.IsNullOrEmpty(GetScalarString(el, "loginName"));
    }

    private static (string Principal, string Detail)? TryFormatIdentity(
        JsonElement obj,
        string prop,
        PermissionIdentityKind kind)
    {
        // A missing key, or one that is not an object, returns null so the caller's chain moves
        // on.
        if (!obj.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.Object)
            return null;
        return FormatPermissionIdentity(el, kind);
    }

    private static (string Principal, string Detail) FormatPermissionIdentity(
        JsonElement el,
        PermissionIdentityKind kind)
    {
        // Norm trims every field and turns blank values into null, so all later fallbacks can rely
        // on null meaning "absent".
        var display = Norm(GetScalarString(el, "displayName"));
        var mail = Norm(GetFirstScalar(el, "mail", "email"));
        var upn = Norm(GetScalarString(el, "userPrincipalName"));
        var loginName = Norm(GetScalarString(el, "loginName"));
        var id = Norm(GetScalarString(el, "id"));
        var mailNickname = Norm(GetScalarString(el, "mailNickname"));

        var kindLabel = kind switch
        {
            PermissionIdentityKind.DirectoryUser => "User",
            PermissionIdentityKind.SharePointUser => "SharePoint user",
            PermissionIdentityKind.Microsoft365Group => "Microsoft 365 group",
            PermissionIdentityKind.SharePointSiteGroup => "SharePoint site group",
            PermissionIdentityKind.Application => "App registration",
            _ => "Principal",
        };

        // Applications skip the sign-in and title logic: the title is the display name, then the
        // id, then "Unknown app", and the only detail is the app id when one exists.
        if (kind == PermissionIdentityKind.Application)
        {
            var appTitle = display ?? id ?? "Unknown app";
            var appDetailParts = new List<string>();
            if (!string.IsNullOrEmpty(id))
                appDetailParts.Add("App id: " + id);
            return ($"{kindLabel}: {appTitle}", string.Join(" · ", appDetailParts));
        }

        // Each kind prefers a different sign-in field: login name for SharePoint identities, mail
        // for groups, UPN for directory users.
        string? signIn = kind switch
        {
            PermissionIdentityKind.SharePointSiteGroup => loginName ?? upn ?? mail,
            PermissionIdentityKind.SharePointUser => loginName ?? upn ?? mail,
            PermissionIdentityKind.Microsoft365Group => mail ?? upn,
            PermissionIdentityKind.DirectoryUser => upn ?? mail ?? loginName,
            _ => null,
        };

        // The title falls back in order: display name, mail nickname, sign-in, id. With all of
        // these absent the principal becomes "<kind>: (no name)".
        var title = display;
        if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(mailNickname))
            title = mailNickname;
        if (string.IsNullOrEmpty(title))
            title = signIn;
        if (string.IsNullOrEmpty(title))
            title = id;

        var headline = CombineTitleAndSignIn(title, signIn);
        var principal = string.IsNullOrEmpty(headline)
            ? kindLabel + ": (no name)"
            : kindLabel + ": " + headline;

        var detailParts = new List<string>();
        // A detail is added only when its value does not already appear in the principal,
        // case-insensitively and as a substring. For a directory user with display "D", UPN "U",
        // mail "M" and id "I", the principal is "User: D (U)" and the detail is "Mail: M · Object
        // id: I".
        AppendDetailIfNotRedundant("UPN", upn, ref principal, detailParts);
        AppendDetailIfNotRedundant("Mail", mail, ref principal, detailParts);
        AppendDetailIfNotRedundant("SharePoint login", loginName, ref principal, detailParts);
        if (!string.IsNullOrEmpty(id) && !PrincipalContainsFragment(principal, id))
            detailParts.Add("Object id: " + id);

        return (principal, string.Join(" · ", detailParts));
    }

    private static (string Principal, string Detail) FormatInvitation(JsonElement inv)
    {
        // The email comes from "email" or else "invitedUserEmailAddress"; with a name the
        // principal reads "Guest invitation: N (E)", and without one it reads just the email, or
        // "(pending)" when there is none.
        var email = Norm(GetFirstScalar(inv, "email", "invitedUserEmailAddress"));
        var name = Norm(GetScalarString(inv, "invitedUserDisplayName"));
        var principal = !string.IsNullOrEmpty(name)
            ? $"Guest invitation: {name} ({email ?? "email pending"})"
            : "Guest invitation: " + (email ?? "(pending)");

        var detail = string.IsNullOrEmpty(email) ? "" : "Invited email: " + email;
        return (principal, detail);
    }

    private static string CombineTitleAndSignIn(string? title, string? signIn)
    {
        // Avoids repeating the same value: title "D" with sign-in "d" gives "D", because the
        // comparison ignores case.
        if (string.IsNullOrEmpty(title))
            return signIn ?? "";
        if (string.IsNullOrEmpty(signIn))
            return title;
        if (string.Equals(title, signIn, StringComparison.OrdinalIgnoreCase))
            return title;
        return $"{title} ({signIn})";
    }

    private static bool PrincipalContainsFragment(string principal, string fragment)
        => principal.Contains(fragment, StringComparison.OrdinalIgnoreCase);

    private static string? Norm(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string? GetScalarString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var e))
            return null;
        // Numbers are kept as their raw JSON text so numeric ids still print; booleans, objects,
        // arrays and null all give null.
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Returns the first name whose value is a non-empty scalar string, trying names in the order
    /// given.
    /// </summary>
    private static string? GetFirstScalar(JsonElement el, params string[] names)
    {
        foreach (var n in names)
        {
            var v = GetScalarString(el, n);
            if (!string.IsNullOrEmpty(v))
                return v;
        }

        return null;
    }

    private async Task<JsonDocument> GetJsonDocumentAsync(string relativeOrAbsoluteUrl, CancellationToken cancellationToken)
    {
        var doc = await TryGetJsonDocumentAsync(relativeOrAbsoluteUrl, cancellationToken).ConfigureAwait(false);
        // A null document here stands for either a 403 or a 404, and both are turned into this
        // exception.
        if (doc == null)
            throw new InvalidOperationException("Microsoft Graph returned 404 for a request that must succeed.");
        return doc;
    }

    private async Task<JsonDocument?> TryGetJsonDocumentAsync(string relativeOrAbsoluteUrl, CancellationToken cancellationToken)
    {
        var page = await TryGetJsonDocumentResultAsync(relativeOrAbsoluteUrl, cancellationToken).ConfigureAwait(false);
        return page.Document;
    }

    private async Task<GraphJsonPage> TryGetJsonDocumentResultAsync(string relativeOrAbsoluteUrl, CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (attempt < MaxThrottleRetries)
        {
            // A token is requested on every attempt, including the ones after a throttle wait.
            var token = await _credential.GetTokenAsync(
                new TokenRequestContext(new[] { "https://graph.microsoft.com/.default" }),
                cancellationToken).ConfigureAwait(false);

            using var req = new HttpRequestMessage(HttpMethod.Get, BuildUri(relativeOrAbsoluteUrl));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
            // Headers are read first, but the body is always read in full, because it feeds both
            // error exceptions and the retry-hint parser.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // 403 and 404 are never retried or thrown; they come back as a page with no document
            // and the status recorded, and each caller decides whether that is fatal.
            if (resp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                return new GraphJsonPage(null, resp.StatusCode);
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // Attempts are numbered 0 through 7, so the 429 on attempt 7 throws with the
                // response body instead of waiting again.
                if (attempt >= MaxThrottleRetries - 1)
                    throw new GraphApiException(resp.StatusCode, body);

                await Task.Delay(GetRetryDelay(resp, body, attempt), cancellationToken).ConfigureAwait(false);
                attempt++;
                continue;
            }
            // Any other non-success status, including 5xx, throws straight away without retrying.
            if (!resp.IsSuccessStatusCode)
                throw new GraphApiException(resp.StatusCode, body);

            // The caller owns the returned document and must dispose it.
            return new GraphJsonPage(JsonDocument.Parse(body), null);
        }

        // Every pass through the loop returns, throws or retries, and the last allowed 429 throws,
        // so this exception is only the method's closing path.
        throw new InvalidOperationException("Microsoft Graph request retry loop ended unexpectedly.");
    }

    /// <summary>
    /// Either the document is set and the status is null, or the document is null and the status
    /// holds the 403 or 404 that caused the skip.
    /// </summary>
    private readonly record struct GraphJsonPage(
        JsonDocument? Document,
        HttpStatusCode? SkippedStatus);

    /// <summary>
    /// Delay sources in order: a positive Retry-After delta plus 250 ms (5 s gives 5.25 s); a
    /// Retry-After date still in the future, measured from now plus 250 ms; a retryAfterSeconds
    /// value in the body, clamped to 1–120 s plus 250 ms (300 gives 120.25 s); otherwise
    /// 2^(attempt+1) seconds, capped at 60.
    /// </summary>
    private static TimeSpan GetRetryDelay(HttpResponseMessage response, string body, int attempt)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
            return delta + TimeSpan.FromMilliseconds(250);

        if (retryAfter?.Date is { } date)
        {
            var delay = date - DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(250);
            if (delay > TimeSpan.Zero)
                return delay;
        }

        if (TryReadRetryAfterSeconds(body, out var seconds))
            return TimeSpan.FromSeconds(Math.Clamp(seconds, 1, 120)) + TimeSpan.FromMilliseconds(250);

        // Attempt 0 waits 2 s, 1 waits 4 s, 4 waits 32 s, and from attempt 5 on the 64 s result is
        // cut to 60 s.
        var exponential = Math.Pow(2, attempt + 1);
        return TimeSpan.FromSeconds(Math.Min(60, exponential));
    }

    private static bool TryReadRetryAfterSeconds(string body, out int seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(body))
            return false;

        try
        {
            // Looks at error.retryAfterSeconds first, then error.innerError.retryAfterSeconds, and
            // accepts only values that fit in an Int32.
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("error", out var error))
                return false;
            if (error.TryGetProperty("retryAfterSeconds", out var direct) && direct.TryGetInt32(out seconds))
                return true;
            if (error.TryGetProperty("innerError", out var inner) &&
                inner.TryGetProperty("retryAfterSeconds", out var nested) &&
                nested.TryGetInt32(out seconds))
                return true;
        }
        catch
        {
            // A body that is not JSON, or whose "error" is not an object, throws inside the parse
            // or lookup and is treated as "no hint".
            return false;
        }

        return false;
    }

    private Uri BuildUri(string pathOrUrl)
    {
        // Absolute URLs, such as the nextLink values returned by the service, are used as they
        // are.
        if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return new Uri(pathOrUrl);

        // The leading slash is removed because a rooted relative path would resolve against the
        // host root and drop the "v1.0/" segment of the base address.
        var relative = pathOrUrl.TrimStart('/');
        return new Uri(_http.BaseAddress!, relative);
    }

    private static string? GetNextLink(JsonElement root)
    {
        // Only a string nextLink counts; any other value ends paging just as a missing one does.
        if (root.TryGetProperty("@odata.nextLink", out var nextLink) && nextLink.ValueKind == JsonValueKind.String)
            return nextLink.GetString();
        return null;
    }

    /// <summary>
    /// Unlike GetScalarString, this returns only JSON strings, so a numeric property gives null.
    /// </summary>
    private static string? GetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var e))
            return null;
        return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }

    private static void AppendDetailIfNotRedundant(
        string key,
        string? value,
        ref string principal,
        List<string> detailParts)
    {
        // Empty values are skipped, and so is any value already contained in the principal text,
        // compared case-insensitively.
        if (string.IsNullOrEmpty(value))
            return;
        if (PrincipalContainsFragment(principal, value))
            return;
        detailParts.Add(key + ": " + value);
    }

    /// <summary>
    /// The kind decides both the label prefix and which sign-in field FormatPermissionIdentity
    /// prefers.
    /// </summary>
    private enum PermissionIdentityKind
    {
        DirectoryUser,
        SharePointUser,
        Microsoft365Group,
        SharePointSiteGroup,
        Application,
    }
}

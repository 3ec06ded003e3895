/*
 * STAND-IN for Microsoft Graph: serves one tenant described in tenant.json, working each answer out
 * from that file for the requests that the desktop's GraphAppClient makes and no others: the site
 * search, a site's drives and Microsoft 365 group, drive root and item permissions, and folder
 * children. Lists are paged with an absolute @odata.nextLink, at most $top and at most the file's
 * pageSize entries a page. A site or item marked "unreadable" answers 403; an item marked
 * "throttled" answers 429 with Retry-After: 1 the first time each of its URLs is asked. An item
 * without its own "permissions" shows those of its nearest ancestor that has them, as inherited
 * grants do.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace GraphStub;

internal sealed class TenantDirectory
{
    private readonly JsonObject _root;
    private readonly int _pageSize;
    private readonly Dictionary<string, JsonObject> _sitesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JsonObject> _drivesById = new(StringComparer.Ordinal);

    /// <summary>Per drive: item id to (item, parent item); the root is stored under "root".</summary>
    private readonly Dictionary<string, Dictionary<string, (JsonObject Item, JsonObject? Parent)>> _itemsByDrive = new(StringComparer.Ordinal);

    /// <summary>URLs of throttled items that were already answered 429 once.</summary>
    private readonly ConcurrentDictionary<string, bool> _throttledOnce = new(StringComparer.Ordinal);

    private TenantDirectory(JsonObject root)
    {
        _root = root;
        _pageSize = (int?)root["pageSize"] ?? 100;
        foreach (var site in Sites)
        {
            _sitesById[(string)site["id"]!] = site;
            foreach (var drive in Children(site, "drives"))
            {
                var id = (string)drive["id"]!;
                _drivesById[id] = drive;
                var items = new Dictionary<string, (JsonObject, JsonObject?)>(StringComparer.Ordinal);
                IndexItems(items, drive["root"]!.AsObject(), null, "root");
                _itemsByDrive[id] = items;
            }
        }
    }

    internal string TenantId => (string)_root["tenantId"]!;

    internal string ClientId => (string)_root["clientId"]!;

    private IEnumerable<JsonObject> Sites => Children(_root, "sites");

    internal static TenantDirectory Load(string path) => new(JsonNode.Parse(File.ReadAllText(path))!.AsObject());

    /// <summary>Answers one GET; <paramref name="target"/> is the request target, e.g. /v1.0/sites?search=*.</summary>
    internal StubResponse AnswerGraph(string target)
    {
        var question = target.IndexOf('?');
        var query = ParseQuery(question < 0 ? "" : target[(question + 1)..]);
        var rawPath = question < 0 ? target : target[..question];
        var path = rawPath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (path.Length < 2 || path[0] != "v1.0")
        {
            return BadRequest();
        }

        switch (path[1..])
        {
            case ["sites"] when query.GetValueOrDefault("search") == "*":
                return Page(rawPath, query, Sites.Select(s => Pick(s, "id", "displayName", "webUrl")));
            case ["sites", var siteId, "drives"]:
                return WithSite(siteId, site => Page(rawPath, query, Children(site, "drives").Select(d => Pick(d, "id", "name", "driveType", "webUrl"))));
            case ["sites", var siteId, "group"]:
                return WithSite(siteId, site => site["group"] is JsonObject group
                    ? new StubResponse(200, group.ToJsonString())
                    : Error(404, "itemNotFound", "This site is not connected to a Microsoft 365 group."));
            case ["drives", var driveId, "root", var list]:
                return AnswerItem(target, rawPath, query, driveId, "root", list);
            case ["drives", var driveId, "items", var itemId, var list]:
                return AnswerItem(target, rawPath, query, driveId, itemId, list);
            default:
                return BadRequest();
        }
    }

    private StubResponse AnswerItem(string target, string rawPath, Dictionary<string, string> query, string driveId, string itemId, string list)
    {
        if (!_itemsByDrive.TryGetValue(driveId, out var items) || !items.TryGetValue(itemId, out var entry))
        {
            return Error(404, "itemNotFound", "The resource could not be found.");
        }

        var item = entry.Item;
        if ((bool?)item["unreadable"] == true)
        {
            return Error(403, "accessDenied", "Access denied.");
        }

        if ((bool?)item["throttled"] == true && _throttledOnce.TryAdd(target, true))
        {
            return Error(429, "activityLimitReached", "The request has been throttled.", retryAfterSeconds: 1);
        }

        return list switch
        {
            "permissions" => Page(rawPath, query, EffectivePermissions(items, item).Select(p => p.DeepClone())),
            "children" => Page(rawPath, query, Children(item, "children").Select(DescribeChild)),
            _ => BadRequest(),
        };
    }

    private StubResponse WithSite(string siteId, Func<JsonObject, StubResponse> answer)
    {
        if (!_sitesById.TryGetValue(siteId, out var site))
        {
            return Error(404, "itemNotFound", "Requested site could not be found.");
        }

        return (bool?)site["unreadable"] == true ? Error(403, "accessDenied", "Access denied.") : answer(site);
    }

    /// <summary>
    /// One page of <paramref name="entries"/> from $skiptoken (an offset), at most $top and at most
    /// the tenant's page size long, with a nextLink when more remain.
    /// </summary>
    private StubResponse Page(string rawPath, Dictionary<string, string> query, IEnumerable<JsonNode?> entries)
    {
        var all = entries.ToList();
        var skip = int.TryParse(query.GetValueOrDefault("$skiptoken"), out var s) ? s : 0;
        var size = int.TryParse(query.GetValueOrDefault("$top"), out var top) && top > 0 ? Math.Min(top, _pageSize) : _pageSize;
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(size).ToArray()) };
        if (skip + size < all.Count)
        {
            var rest = query.Where(q => q.Key != "$skiptoken").Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value)}")
                .Append($"$skiptoken={skip + size}");
            page["@odata.nextLink"] = $"https://{ProxyServer.GraphHost}{rawPath}?{string.Join("&", rest)}";
        }

        return new StubResponse(200, page.ToJsonString());
    }

    private static IEnumerable<JsonNode> EffectivePermissions(
        Dictionary<string, (JsonObject Item, JsonObject? Parent)> items, JsonObject item)
    {
        for (JsonObject? current = item; current != null; current = items[(string?)current["id"] ?? "root"].Parent)
        {
            if (current["permissions"] is JsonArray own)
            {
                return own.Select(p => p!);
            }
        }

        return [];
    }

    /// <summary>A folder (an item with "children") carries a folder facet; anything else is a file.</summary>
    private static JsonNode DescribeChild(JsonObject child)
    {
        var described = Pick(child, "id", "name");
        if (child["children"] is JsonArray children)
        {
            described["folder"] = new JsonObject { ["childCount"] = children.Count };
        }
        else
        {
            described["file"] = new JsonObject();
        }

        return described;
    }

    private static void IndexItems(Dictionary<string, (JsonObject, JsonObject?)> items, JsonObject item, JsonObject? parent, string id)
    {
        items[id] = (item, parent);
        foreach (var child in Children(item, "children"))
        {
            IndexItems(items, child, item, (string)child["id"]!);
        }
    }

    private static IEnumerable<JsonObject> Children(JsonObject node, string name)
        => node[name] is JsonArray array ? array.Select(n => n!.AsObject()) : [];

    private static JsonObject Pick(JsonObject source, params string[] names)
    {
        var picked = new JsonObject();
        foreach (var name in names)
        {
            if (source[name] is { } value)
            {
                picked[name] = value.DeepClone();
            }
        }

        return picked;
    }

    internal static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((equals < 0 ? pair : pair[..equals]).Replace('+', ' '));
            values[key] = equals < 0 ? "" : Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
        }

        return values;
    }

    internal static StubResponse Error(int status, string code, string message, int? retryAfterSeconds = null)
        => new(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString(), retryAfterSeconds);

    private static StubResponse BadRequest() => Error(400, "invalidRequest", "This request is not served by the stand-in.");
}

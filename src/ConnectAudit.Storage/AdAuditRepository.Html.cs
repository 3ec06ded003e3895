/*
 * Reads everything stored for one audit run from a SQLite database and renders one HTML page that
 * carries its own styles, data and script. BuildHtml first loads the run header, users,
 * memberships, OU policy links, policy security filters, groups, group members, file shares, ACL
 * rows and printers into lists and case-insensitive dictionaries. It then writes four tab panels
 * and collects export rows along the way. Those rows are serialized as JSON into window globals.
 * The inline script reads the globals for CSV downloads, filters, the OU group modal and the
 * per-user access map, so C# dictionary keys and the script's property names must stay in step.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ConnectAudit.Storage;

public static partial class AdAuditRepository
{
    /// <summary>
    /// Returns the complete page as a string and writes nothing to disk. Every query is scoped by
    /// runId. An unknown id still yields a page, with empty header fields and zero users, groups,
    /// shares and printers. One connection serves all queries, and each reader finishes before the
    /// next command runs. The order matters because later steps look up what earlier ones filled
    /// in: userByDn, for example, must be complete before group members are read, since member OUs
    /// are resolved through it.
    /// </summary>
    public static string BuildHtml(string databaseFilePath, long runId)
    {
        using var connection = new SqliteConnection(AuditDatabase.GetConnectionString(databaseFilePath));
        connection.Open();

        // The run header values start as empty strings, so the header and the run details still
        // render when no AdAuditRun row matches. COALESCE in the query gives the same guarantee
        // for NULL columns, which is why GetString is called below without null checks.
        var domainName = "";
        var startedUtc = "";
        var completedUtc = "";
        var status = "";
        var notes = "";

        using (var runCommand = connection.CreateCommand())
        {
            // LIMIT 1 with a single Read means at most one run row is used. When the id has no
            // row, every header value keeps its empty default.
            runCommand.CommandText = @"SELECT
    COALESCE(DomainName, ''),
    COALESCE(StartedUtc, ''),
    COALESCE(CompletedUtc, ''),
    COALESCE(Status, ''),
    COALESCE(Notes, '')
FROM AdAuditRun
WHERE AdAuditRunId = @run
LIMIT 1;";
            runCommand.Parameters.AddWithValue("@run", runId);
            using var reader = runCommand.ExecuteReader();
            if (reader.Read())
            {
                domainName = reader.GetString(0);
                startedUtc = reader.GetString(1);
                completedUtc = reader.GetString(2);
                status = reader.GetString(3);
                notes = reader.GetString(4);
            }
        }

        // users keeps every row in query order (OU, display name, login) and drives the Users tab
        // and its counts. userByDn indexes the same tuples by distinguished name, ignoring case,
        // so group members can be given an OU. Rows with a blank DN go only into users. A repeated
        // DN overwrites the earlier dictionary entry, so the last row read wins.
        var users = new List<(string DisplayName, string Sam, string Upn, string OU, string Dn, int Enabled)>();
        var userByDn = new Dictionary<string, (string DisplayName, string Sam, string Upn, string OU, string Dn, int Enabled)>(StringComparer.OrdinalIgnoreCase);
        // Both membership maps are keyed by user DN, ignoring case. userDirectGroups holds only
        // each direct group's display label; it feeds chips, filter text and the users CSV.
        // userDirectGroupMembers keeps DN, label and login together for the access map script,
        // which matches all three against ACL principals.
        var userDirectGroups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var userDirectGroupMembers = new Dictionary<string, List<(string GroupDn, string GroupName, string GroupSam)>>(StringComparer.OrdinalIgnoreCase);

        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT COALESCE(DisplayName, ''),
       COALESCE(SamAccountName, ''),
       COALESCE(UserPrincipalName, ''),
       COALESCE(OuName, ''),
       COALESCE(DistinguishedName, ''),
       Enabled
FROM AdUser
WHERE AdAuditRunId = @run
ORDER BY OuName, DisplayName, SamAccountName;";
            command.Parameters.AddWithValue("@run", runId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Tuple positions follow the SELECT column order, so Item5 is the DN and the last
                // field is the raw Enabled value.
                var row = (
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt32(5));
                users.Add(row);
                // Blank DNs stay out of the index because a blank key cannot identify a single
                // user. Lookups with a blank member DN therefore always miss.
                if (!string.IsNullOrWhiteSpace(row.Item5))
                {
                    userByDn[row.Item5] = row;
                }
            }
        }

        using (var membershipCommand = connection.CreateCommand())
        {
            // The LEFT JOIN keeps memberships whose group has no AdGroup row in this run. For
            // those rows the group DN falls back to the membership's own value, and name and login
            // come back empty. Ordering by user DN only clusters the rows; the dictionaries filled
            // below do not depend on it.
            membershipCommand.CommandText = @"SELECT
    COALESCE(m.UserDistinguishedName, ''),
    COALESCE(g.DistinguishedName, m.GroupDistinguishedName, ''),
    COALESCE(g.DisplayName, ''),
    COALESCE(g.SamAccountName, '')
FROM AdUserGroupMembership m
LEFT JOIN AdGroup g
  ON g.AdAuditRunId = m.AdAuditRunId
 AND g.DistinguishedName = m.GroupDistinguishedName
WHERE m.AdAuditRunId = @run
ORDER BY m.UserDistinguishedName;";
            membershipCommand.Parameters.AddWithValue("@run", runId);
            using var membershipReader = membershipCommand.ExecuteReader();
            while (membershipReader.Read())
            {
                var userDn = membershipReader.GetString(0);
                var groupDn = membershipReader.GetString(1);
                var groupNameFromGroup = membershipReader.GetString(2);
                var groupSam = membershipReader.GetString(3);
                // The label is chosen in order. A display name such as 'HR Staff' wins. If it is
                // blank and the login is 'hr-staff', the label is 'hr-staff'. If both are blank,
                // the DN itself becomes the label. As a result, the check below drops a row only
                // when the user DN is blank or all three group fields are blank.
                var groupName = !string.IsNullOrWhiteSpace(groupNameFromGroup)
                    ? groupNameFromGroup
                    : !string.IsNullOrWhiteSpace(groupSam)
                        ? groupSam
                        : groupDn;

                if (string.IsNullOrWhiteSpace(userDn) ||
                    string.IsNullOrWhiteSpace(groupName))
                {
                    continue;
                }

                if (!userDirectGroups.TryGetValue(userDn, out var list))
                {
                    list = new List<string>();
                    userDirectGroups[userDn] = list;
                }

                // Labels are deduplicated ignoring case. Two memberships that resolve to 'HR
                // Staff' and 'hr staff' leave one label for that user, spelled as first seen.
                if (!list.Contains(groupName, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(groupName);
                }

                if (!userDirectGroupMembers.TryGetValue(userDn, out var detailed))
                {
                    detailed = new List<(string GroupDn, string GroupName, string GroupSam)>();
                    userDirectGroupMembers[userDn] = detailed;
                }

                // The detailed list skips a row only when DN, label and login all match, ignoring
                // case. Two different groups that share a label therefore both stay here, even
                // though userDirectGroups keeps a single name for them.
                if (!detailed.Any(x =>
                        string.Equals(x.GroupDn, groupDn, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.GroupSam, groupSam, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.GroupName, groupName, StringComparison.OrdinalIgnoreCase)))
                {
                    detailed.Add((groupDn, groupName, groupSam));
                }
            }
        }

        var ouGpos = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            // COALESCE prefers the policy display name and falls back to its DN. LinkOrder is used
            // only for sorting, so the chips for each OU appear in link order and then by name.
            command.CommandText = @"SELECT
    COALESCE(OuName, ''),
    COALESCE(GpoDisplayName, GpoDistinguishedName, ''),
    LinkOrder,
    IsEnforced
FROM AdOuGpoLink
WHERE AdAuditRunId = @run
ORDER BY OuName, LinkOrder, GpoDisplayName;";
            command.Parameters.AddWithValue("@run", runId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var ouName = reader.GetString(0);
                var gpoName = reader.GetString(1);
                // Only IsEnforced equal to 1 marks an enforced link; any other value counts as not
                // enforced.
                var isEnforced = reader.GetInt32(3) == 1;
                if (string.IsNullOrWhiteSpace(ouName) || string.IsNullOrWhiteSpace(gpoName))
                {
                    continue;
                }

                if (!ouGpos.TryGetValue(ouName, out var gposForOu))
                {
                    gposForOu = new List<string>();
                    ouGpos[ouName] = gposForOu;
                }

                // The enforced marker is part of the stored text. A policy linked once enforced
                // and once not therefore shows as two chips, e.g. 'Baseline (enforced)' and
                // 'Baseline'. Identical text is added once, ignoring case.
                var display = isEnforced
                    ? $"{gpoName} (enforced)"
                    : $"{gpoName}";
                if (!gposForOu.Contains(display, StringComparer.OrdinalIgnoreCase))
                {
                    gposForOu.Add(display);
                }
            }
        }

        // Maps the key that NormalizePrincipalKey produces for each security-filter principal to
        // the names of the policies filtered on it. The Groups tab later builds keys the same way
        // from a group's login, display name and DN and looks them up here. A match therefore
        // depends on both sides using that one function.
        var gpoSecurityByGroupKey = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT
    COALESCE(GpoDisplayName, GpoDistinguishedName, ''),
    COALESCE(Principal, '')
FROM AdGpoSecurityFilter
WHERE AdAuditRunId = @run
ORDER BY GpoDisplayName, Principal;";
            command.Parameters.AddWithValue("@run", runId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var gpoName = reader.GetString(0);
                var principal = reader.GetString(1);
                if (string.IsNullOrWhiteSpace(gpoName) || string.IsNullOrWhiteSpace(principal))
                {
                    continue;
                }

                var key = NormalizePrincipalKey(principal);
                // A principal whose key comes back blank is skipped. The Groups tab also discards
                // blank keys, so such an entry could never be looked up.
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                if (!gpoSecurityByGroupKey.TryGetValue(key, out var names))
                {
                    names = new List<string>();
                    gpoSecurityByGroupKey[key] = names;
                }

                AddDistinct(names, gpoName);
            }
        }

        // groups holds one tuple per AdGroup row together with its SQL member count. groupMembers
        // maps group DN, ignoring case, to member tuples whose OU is resolved while reading.
        var groups = new List<(string DisplayName, string Sam, string Category, string Scope, string Dn, int Members)>();
        var groupMembers = new Dictionary<string, List<(string MemberName, string MemberObjectClass, string MemberOu, string MemberDn)>>(StringComparer.OrdinalIgnoreCase);

        using (var command = connection.CreateCommand())
        {
            // The LEFT JOIN keeps groups that have no member rows. COUNT(m.Id) ignores the NULL Id
            // of an unmatched join, so those groups report 0. Grouping by every selected column
            // leaves one row per distinct group record, ordered by category, scope and name.
            command.CommandText = @"SELECT COALESCE(g.DisplayName, ''),
       COALESCE(g.SamAccountName, ''),
       COALESCE(g.GroupCategory, ''),
       COALESCE(g.GroupScope, ''),
       COALESCE(g.DistinguishedName, ''),
       COUNT(m.Id)
FROM AdGroup g
LEFT JOIN AdGroupMember m
  ON m.AdAuditRunId = g.AdAuditRunId
 AND m.GroupDistinguishedName = g.DistinguishedName
WHERE g.AdAuditRunId = @run
GROUP BY g.DisplayName, g.SamAccountName, g.GroupCategory, g.GroupScope, g.DistinguishedName
ORDER BY g.GroupCategory, g.GroupScope, g.DisplayName;";
            command.Parameters.AddWithValue("@run", runId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                groups.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt32(5)));
            }
        }

        using (var command = connection.CreateCommand())
        {
            // Member rows are read on their own so each group section can list names, object
            // classes and DNs. Rows arrive ordered by group, class and name, but the Groups tab
            // sorts them again before rendering.
            command.CommandText = @"SELECT
    COALESCE(GroupDistinguishedName, ''),
    COALESCE(MemberName, ''),
    COALESCE(MemberObjectClass, ''),
    COALESCE(MemberDistinguishedName, '')
FROM AdGroupMember
WHERE AdAuditRunId = @run
ORDER BY GroupDistinguishedName, MemberObjectClass, MemberName;";
            command.Parameters.AddWithValue("@run", runId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var groupDn = reader.GetString(0);
                // A row without a group DN cannot be attached to any group, so it is dropped.
                if (string.IsNullOrWhiteSpace(groupDn))
                {
                    continue;
                }

                var memberName = reader.GetString(1);
                var objectClass = reader.GetString(2);
                var memberDn = reader.GetString(3);
                string memberOu;
                // A member whose DN matches an audited user takes that user's stored OU. Any other
                // member, such as a nested group or an account outside the run, gets the OU that
                // ExtractOuFromDistinguishedName derives from its DN. A blank member DN never
                // matches, because blank DNs were kept out of userByDn.
                if (userByDn.TryGetValue(memberDn, out var userInfo))
                {
                    memberOu = userInfo.OU;
                }
                else
                {
                    memberOu = ExtractOuFromDistinguishedName(memberDn);
                }
                if (!groupMembers.TryGetValue(groupDn, out var memberList))
                {
                    memberList = new List<(string MemberName, string MemberObjectClass, string MemberOu, string MemberDn)>();
                    groupMembers[groupDn] = memberList;
                }

                memberList.Add((memberName, objectClass, memberOu, memberDn));
            }
        }

        // Shares keep their database Id because ACL rows point at it through ShareId. ACL
        // grouping, node ids and flag-list ids in the Shares tab all key on this number.
        var shares = new List<(long Id, string ServerName, string ShareName, string LocalPath, string CaptureError)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT Id, COALESCE(ServerName, ''), COALESCE(ShareName, ''), COALESCE(LocalPath, ''), COALESCE(CaptureError, '')
FROM AdFileShare
WHERE AdAuditRunId = @run
ORDER BY ServerName, ShareName;";
            command.Parameters.AddWithValue("@run", runId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                shares.Add((
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4)));
            }
        }

        // ACL rows are grouped by ShareId and keep query order within each share: path, principal,
        // access type, rights. A share with no ACL rows gets no entry here, and the Shares tab
        // treats that as an empty list. IsInherited is COALESCEd to 0, so NULL reads as not
        // inherited.
        var aclsByShare = new Dictionary<long, List<(string PathType, string RelativePath, string Principal, string AccessType, string Rights, int IsInherited)>>();
        var aclCountByShare = new Dictionary<long, int>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT
    ShareId,
    COALESCE(PathType, ''),
    COALESCE(RelativePath, ''),
    COALESCE(Principal, ''),
    COALESCE(AccessType, ''),
    COALESCE(Rights, ''),
    COALESCE(IsInherited, 0)
FROM AdFileShareAcl
WHERE AdAuditRunId = @run
ORDER BY ShareId, RelativePath, Principal, AccessType, Rights;";
            command.Parameters.AddWithValue("@run", runId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var shareId = reader.GetInt64(0);
                var row = (
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetInt32(6));

                if (!aclsByShare.TryGetValue(shareId, out var rows))
                {
                    rows = new List<(string PathType, string RelativePath, string Principal, string AccessType, string Rights, int IsInherited)>();
                    aclsByShare[shareId] = rows;
                }

                rows.Add(row);
            }
        }

        foreach (var kv in aclsByShare)
        {
            aclCountByShare[kv.Key] = kv.Value.Count;
        }

        // Printer rows are kept flat here; the Printers tab groups them by server later. Every
        // text column is COALESCEd, so missing values render as empty cells instead of failing the
        // read.
        var printers = new List<(string ServerName, string PrinterName, string ShareName, string DriverName, string PortName, string Status, string Location, string CaptureError)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"SELECT COALESCE(ServerName, ''), COALESCE(PrinterName, ''), COALESCE(ShareName, ''), COALESCE(DriverName, ''), COALESCE(PortName, ''),
       COALESCE(PrinterStatus, ''), COALESCE(Location, ''), COALESCE(CaptureError, '')
FROM AdPrinter
WHERE AdAuditRunId = @run
ORDER BY ServerName, PrinterName;";
            command.Parameters.AddWithValue("@run", runId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                printers.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6),
                    reader.GetString(7)));
            }
        }

        // The whole document is built in this writer and returned by ToString at the end. Lines
        // are written in page order, so the styles come before the markup and the JSON globals
        // come before the script that reads them.
        var sb = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
        sb.WriteLine("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.WriteLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.WriteLine("<title>Active Directory audit export</title>");
        sb.WriteLine("<style>");
        // --tabs-h sets the height of the fixed tab bar. The body's top padding adds 14px to it so
        // the header starts below the bar. --sticky-offset is where open section summaries stick,
        // just under the bar. Changing one value without the others lets the bar cover content.
        sb.WriteLine(":root{--bg:#f5f7fb;--surface:#ffffff;--surface2:#eef2ff;--line:#d6deee;--text:#0f172a;--muted:#64748b;--accent:#4f46e5;--accentSoft:#e7e9ff;--ok:#059669;--danger:#dc2626;--tabs-h:50px;--sticky-offset:56px;}");
        sb.WriteLine("html,body{height:100%;}");
        sb.WriteLine("body{font-family:Segoe UI,Inter,system-ui,-apple-system,sans-serif;background:radial-gradient(circle at top right,#eef2ff 0,#f8fafc 38%,#f5f7fb 100%);color:var(--text);margin:0;padding:calc(var(--tabs-h) + 14px) 20px 30px;}");
        sb.WriteLine("h1{margin:0 0 4px;font-size:1.18rem;letter-spacing:-.01em;} .sub{color:var(--muted);margin:0 0 10px;font-size:.9rem;} .report-head{margin-bottom:10px;}");
        sb.WriteLine(".tabs{position:fixed;top:0;left:0;right:0;z-index:80;display:flex;align-items:center;gap:8px;flex-wrap:nowrap;overflow-x:auto;margin:0;height:var(--tabs-h);padding:6px 18px;background:rgba(245,247,251,.95);backdrop-filter:blur(8px);border-bottom:1px solid var(--line);box-shadow:0 3px 14px rgba(15,23,42,.1);} .tabs button{flex:0 0 auto;background:#ffffff;color:var(--text);border:1px solid var(--line);border-radius:10px;padding:7px 14px;cursor:pointer;font-weight:600;transition:all .14s ease;}");
        sb.WriteLine(".tabs::-webkit-scrollbar{height:6px;} .tabs::-webkit-scrollbar-thumb{background:#cfd8ee;border-radius:999px;} .tabs button:hover{border-color:#bfcaf0;background:#f8faff;} .tabs button.active{border-color:var(--accent);color:var(--accent);background:var(--accentSoft);box-shadow:0 0 0 1px rgba(79,70,229,.15) inset;} .panel{display:none;min-height:calc(100vh - 190px);animation:fadeIn .16s ease-out;} .panel.active{display:block;}");
        sb.WriteLine(".card{background:var(--surface);border:1px solid var(--line);border-radius:14px;padding:12px;margin-bottom:12px;box-shadow:0 8px 24px rgba(15,23,42,.07);}");
        sb.WriteLine(".kpi{display:grid;grid-template-columns:repeat(auto-fit,minmax(180px,1fr));gap:10px;margin-bottom:12px;}");
        sb.WriteLine(".kpi .item{background:#ffffff;border:1px solid var(--line);border-radius:10px;padding:10px;box-shadow:0 3px 12px rgba(15,23,42,.04);} .kpi .n{font-size:1.25rem;font-weight:700;color:var(--accent);}");
        sb.WriteLine("table{width:100%;border-collapse:collapse;font-size:.87rem;line-height:1.44;} th,td{border:1px solid var(--line);padding:8px 10px;text-align:left;vertical-align:top;} th{background:var(--surface2);color:#3730a3;font-weight:700;position:sticky;top:0;z-index:1;}");
        sb.WriteLine("tr:nth-child(even) td{background:#fbfcff;} tr:hover td{background:#f6f9ff;} .muted{color:var(--muted);} .pill{padding:2px 8px;border-radius:999px;background:#f8fafc;border:1px solid var(--line);font-size:.72rem;}");
        sb.WriteLine(".tools{display:flex;flex-wrap:wrap;gap:8px;align-items:center;margin-bottom:12px;padding:8px;border:1px solid var(--line);border-radius:14px;background:#ffffff;box-shadow:0 6px 16px rgba(15,23,42,.05);} .tools input[type=\"search\"],.tools input[type=\"text\"]{min-width:240px;padding:8px 10px;border-radius:10px;border:1px solid var(--line);background:#fff;color:var(--text);}");
        sb.WriteLine(".btn{background:#ffffff;border:1px solid var(--line);color:var(--text);padding:7px 10px;border-radius:10px;cursor:pointer;font-weight:600;transition:all .14s ease;} .btn:hover{border-color:var(--accent);color:var(--accent);background:#f8faff;transform:translateY(-1px);}");
        sb.WriteLine("details.box{border:1px solid var(--line);border-radius:14px;background:var(--surface);margin-bottom:10px;overflow:visible;box-shadow:0 8px 22px rgba(15,23,42,.05);} details.box > summary{padding:10px 12px;cursor:pointer;font-weight:600;background:linear-gradient(180deg,#f8fbff,#f4f7ff);position:relative;z-index:1;}");
        sb.WriteLine("details.box .body{padding:10px 12px;} .chips{display:flex;flex-wrap:wrap;gap:6px;} .chip{border:1px solid #c9d2ea;background:#f6f8ff;border-radius:999px;padding:2px 8px;font-size:.75rem;}");
        // .hide uses !important because it is the single switch every script filter toggles. It
        // must outrank the display rules of details, rows and modal parts to take effect.
        sb.WriteLine(".ok{color:var(--ok);} .bad{color:var(--danger);} .hide{display:none !important;}");
        sb.WriteLine(".group-chip{cursor:pointer;color:var(--text);padding:4px 10px;background:var(--chip-bg,#f6f8ff);border-color:var(--chip-border,#c9d2ea);} .group-chip:hover{border-color:var(--accent);color:var(--accent);filter:brightness(.98);}");
        sb.WriteLine(".panel > .tools, .panel > details.box, .panel > .card{max-width:none;}");
        sb.WriteLine(".toggle-line{display:inline-flex;align-items:center;gap:6px;font-size:.84rem;color:var(--muted);padding:4px 8px;border:1px solid var(--line);border-radius:999px;background:#fff;white-space:nowrap;}");
        sb.WriteLine(".toggle-line input{margin:0;width:15px;height:15px;accent-color:var(--accent);vertical-align:middle;}");
        // Open OU, group and printer-server sections pin their summary below the tab bar while
        // scrolling. File-server summaries get the same treatment in the next rule with z-index 14
        // instead of 12, which stacks them above these.
        sb.WriteLine("#tab-users details.user-ou[open] > summary,#tab-groups details.group-row[open] > summary,#tab-printers details.printer-server[open] > summary{position:sticky;top:var(--sticky-offset);z-index:12;background:linear-gradient(180deg,#f8fbff,#f4f7ff);border-bottom:1px solid var(--line);box-shadow:0 2px 8px rgba(15,23,42,.06);}");
        sb.WriteLine("#tab-shares details.fs-server[open] > summary{position:sticky;top:var(--sticky-offset);z-index:14;background:linear-gradient(180deg,#f8fbff,#f4f7ff);border-bottom:1px solid var(--line);box-shadow:0 2px 8px rgba(15,23,42,.06);}");
        // Each path node is indented by its --fs-depth custom property times 14px. When the
        // property is absent, the depth falls back to 0 and the node sits flush left.
        sb.WriteLine(".fs-server{margin-bottom:10px;} .fs-share{margin:8px 0 10px 0;} .fs-path{margin:6px 0 8px calc(var(--fs-depth,0) * 14px);} .fs-path summary code{background:#eef2ff;padding:2px 6px;border-radius:5px;color:#3730a3;}");
        // fs-flagged paths and fs-ace-diff rows get an amber tint, and diff rows also get a left
        // border. These classes mark ACL entries that differ from their parent or root.
        sb.WriteLine(".fs-path.fs-flagged > summary{background:linear-gradient(180deg,#fff9ec,#fff4db);} .fs-ace-row.fs-ace-diff td{background:#fff7ed !important;} .fs-ace-row.fs-ace-diff td:first-child{border-left:3px solid #d97706;} .fs-ace-row.fs-ace-diff code{background:#ffedd5;}");
        sb.WriteLine(".fs-root-flag-btn{margin-left:6px;border:1px solid rgba(217,119,6,.45);background:rgba(251,191,36,.18);color:#92400e;border-radius:999px;padding:2px 9px;font-size:.72rem;font-weight:700;cursor:pointer;} .fs-root-flag-btn:hover{filter:brightness(.97);} .fs-root-flag-list{margin:0 0 10px 0;border:1px solid #f5d9a8;background:#fffaf0;border-radius:10px;padding:8px 10px;} .fs-root-flag-list ul{margin:6px 0 0 18px;padding:0;} .fs-root-flag-list li{margin:3px 0;} .fs-root-flag-link{color:#1d4ed8;text-decoration:underline;cursor:pointer;background:none;border:0;padding:0;font:inherit;}");
        sb.WriteLine(".fs-jump-target > summary{box-shadow:0 0 0 2px rgba(79,70,229,.22) inset;}");
        sb.WriteLine(".flag{display:inline-block;padding:2px 7px;border-radius:999px;font-size:.68rem;font-weight:600;border:1px solid var(--line);} .flag-warn{background:rgba(251,191,36,.18);color:#b45309;border-color:rgba(217,119,6,.35);} .flag-alert{background:rgba(248,113,113,.14);color:#b91c1c;border-color:rgba(239,68,68,.32);}");
        // The overlay stays hidden until the script adds .open, which switches it to a centred
        // flex layout. body.modal-open, set at the same time, stops the page from scrolling behind
        // it.
        sb.WriteLine(".modal-overlay{position:fixed;inset:0;display:none;align-items:center;justify-content:center;background:rgba(15,23,42,.35);backdrop-filter:blur(2px);z-index:250;padding:18px;} .modal-overlay.open{display:flex;}");
        sb.WriteLine(".modal-panel{width:min(1080px,100%);max-height:92vh;display:flex;flex-direction:column;overflow:hidden;border:1px solid var(--line);background:#fff;border-radius:14px;box-shadow:0 24px 48px rgba(15,23,42,.22);}");
        sb.WriteLine(".modal-head{position:sticky;top:0;background:linear-gradient(180deg,#f8fbff,#f3f6ff);border-bottom:1px solid var(--line);padding:12px 14px;display:flex;align-items:center;justify-content:space-between;gap:12px;}");
        sb.WriteLine(".modal-title{font-weight:700;} .modal-body{padding:12px 14px;overflow:auto;max-height:calc(92vh - 64px);} .modal-close{background:#fff;border:1px solid var(--line);color:var(--text);padding:4px 10px;border-radius:8px;cursor:pointer;}");
        sb.WriteLine("#tab-users tr.user-row{cursor:pointer;} #tab-users tr.user-row:hover td{background:#eef4ff !important;}");
        sb.WriteLine(".access-wb{border:1px solid var(--line);border-radius:12px;background:linear-gradient(180deg,#fcfdff,#f8fbff);padding:12px;margin-bottom:10px;overflow:auto;max-height:min(68vh,760px);} .access-tree{display:flex;flex-direction:column;gap:10px;min-width:0;}");
        sb.WriteLine(".access-meta{margin-bottom:10px;} .access-kpis{display:flex;gap:8px;flex-wrap:wrap;margin:8px 0 10px 0;} .access-kpi{background:#fff;border:1px solid var(--line);border-radius:999px;padding:2px 10px;font-size:.78rem;}");
        sb.WriteLine(".ua-user-card{border:1px solid #c7d2fe;background:#eef2ff;border-radius:12px;padding:10px 12px;} .ua-user-name{font-size:1.02rem;font-weight:700;color:#312e81;} .ua-user-sub{font-size:.8rem;color:#6366f1;}");
        sb.WriteLine(".ua-groups-wrap{display:grid;grid-template-columns:repeat(auto-fit,minmax(360px,1fr));gap:8px;align-items:start;} .ua-group-card{border:1px solid var(--line);border-left:4px solid #6366f1;background:#fff;border-radius:10px;padding:8px 10px;} .ua-group-head{display:flex;align-items:center;justify-content:space-between;gap:8px;margin-bottom:6px;} .ua-group-title{font-weight:600;} .ua-group-badge{font-size:.72rem;padding:2px 8px;border-radius:999px;border:1px solid #c7d2fe;background:#eef2ff;color:#3730a3;white-space:nowrap;}");
        sb.WriteLine(".ua-path-list{margin:0;padding:0;list-style:none;display:flex;flex-direction:column;gap:6px;} .ua-path-item{display:flex;align-items:flex-start;justify-content:space-between;gap:8px;border:1px solid #e2e8f0;border-radius:8px;padding:6px 8px;background:#fbfdff;} .ua-path-text{font-family:Consolas,Menlo,monospace;font-size:.8rem;line-height:1.35;color:#1e293b;overflow-wrap:anywhere;} .ua-path-meta{font-size:.72rem;color:#475569;background:#f8fafc;border:1px solid #e2e8f0;border-radius:999px;padding:2px 7px;white-space:nowrap;} .ua-empty{font-size:.82rem;color:#64748b;}");
        sb.WriteLine(".ua-alert{border:1px solid #f5c2c7;background:#fff1f2;color:#9f1239;border-radius:10px;padding:8px 10px;margin:0 0 10px 0;font-size:.83rem;} .ua-alert strong{color:#881337;} .ua-explicit{border-color:#fecdd3;background:#fff5f7;} .ua-explicit .ua-path-meta{background:#ffe4e6;border-color:#fecdd3;color:#9f1239;}");
        // Below 900px the two-column split stacks into one column. Modal, body and access-map
        // heights are recalculated against 96vh instead of 92vh so more of the narrow screen is
        // used.
        sb.WriteLine("body.modal-open{overflow:hidden;} .split{display:grid;grid-template-columns:1fr 1fr;gap:12px;} @media(max-width:900px){.split{grid-template-columns:1fr;} .modal-overlay{padding:8px;} .modal-panel{width:100%;max-height:96vh;} .modal-body{max-height:calc(96vh - 64px);} .access-wb{max-height:calc(96vh - 210px);} .ua-groups-wrap{grid-template-columns:1fr;}} @keyframes fadeIn{from{opacity:.2;transform:translateY(2px);}to{opacity:1;transform:none;}}");
        sb.WriteLine("</style></head><body>");

        sb.WriteLine("<div class=\"report-head\">");
        sb.WriteLine("<h1>Active Directory audit export</h1>");
        // The header shows the run id, domain and status, plus the time this page was generated in
        // UTC using the 'u' pattern with invariant culture. Text values pass through Enc before
        // they enter the markup.
        sb.WriteLine($"<p class=\"sub\">AD run <strong>#{runId}</strong> · Domain <strong>{Enc(domainName)}</strong> · Status <strong>{Enc(status)}</strong> · Generated {Enc(DateTime.UtcNow.ToString("u", System.Globalization.CultureInfo.InvariantCulture))} UTC</p>");
        sb.WriteLine("</div>");

        sb.WriteLine("<details class=\"box\" id=\"run-meta-panel\">");
        sb.WriteLine("<summary>Run details</summary><div class=\"body\">");
        sb.WriteLine("<div class=\"kpi\">");
        // These counts come straight from the loaded lists. They include users without DNs and
        // groups without members, and the shares count includes shares that failed to capture.
        sb.WriteLine($"<div class=\"item\"><div class=\"muted\">Users</div><div class=\"n\">{users.Count}</div></div>");
        sb.WriteLine($"<div class=\"item\"><div class=\"muted\">Groups</div><div class=\"n\">{groups.Count}</div></div>");
        sb.WriteLine($"<div class=\"item\"><div class=\"muted\">File shares</div><div class=\"n\">{shares.Count}</div></div>");
        sb.WriteLine($"<div class=\"item\"><div class=\"muted\">Printers</div><div class=\"n\">{printers.Count}</div></div>");
        sb.WriteLine($"<div class=\"item\"><div class=\"muted\">Started (UTC)</div><div>" + Enc(startedUtc) + "</div></div>");
        sb.WriteLine($"<div class=\"item\"><div class=\"muted\">Completed (UTC)</div><div>" + Enc(completedUtc) + "</div></div>");
        sb.WriteLine("</div>");
        // The notes card is written only when the run has non-blank notes.
        if (!string.IsNullOrWhiteSpace(notes))
        {
            sb.WriteLine("<div class=\"card\"><div class=\"muted\">Run notes</div><div>" + Enc(notes) + "</div></div>");
        }

        sb.WriteLine("</div></details>");

        // Each button's data-tab value names a section whose id is 'tab-' plus that value. The
        // script switches panels by this naming, so a new tab needs both a button and a matching
        // section id. Users starts active on both its button and its panel.
        sb.WriteLine("<div class=\"tabs\" role=\"tablist\">");
        sb.WriteLine("<button type=\"button\" data-tab=\"users\" class=\"active\">Users</button>");
        sb.WriteLine("<button type=\"button\" data-tab=\"groups\">Groups</button>");
        sb.WriteLine("<button type=\"button\" data-tab=\"shares\">File shares</button>");
        sb.WriteLine("<button type=\"button\" data-tab=\"printers\">Printers</button>");
        sb.WriteLine("</div>");

        // Indexes category, scope and DN by the label memberships use: the display name, or the
        // login when the display name is blank. For duplicate labels, ignoring case, the first
        // group in query order wins. A membership label that fell back to a DN finds no entry
        // unless some group's label equals that DN, and its chip then carries an empty type.
        var groupMetaByName = groups
            .GroupBy(g => string.IsNullOrWhiteSpace(g.DisplayName) ? g.Sam : g.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    var first = g.First();
                    return (first.Category, first.Scope, first.Dn);
                },
                StringComparer.OrdinalIgnoreCase);

        // Users are grouped by OU ignoring case, with blank OUs collected under '(No OU)', and the
        // groups are sorted by key. GroupBy keeps source order inside each group, so users stay in
        // the query's display-name order. The key takes the spelling of the first user seen in
        // that OU.
        var usersByOu = users
            .GroupBy(u => string.IsNullOrWhiteSpace(u.OU) ? "(No OU)" : u.OU, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // These lists fill while the Users tab is written and are serialized at the end. They hold
        // the users CSV rows, one record per OU and group pair for the chip modal, and the user
        // and membership rows the access map joins on UserKey.
        var ouUserExport = new List<Dictionary<string, string>>();
        var ouGroupMembership = new List<Dictionary<string, object>>();
        var userAccessUsers = new List<Dictionary<string, string>>();
        var userAccessMemberships = new List<Dictionary<string, string>>();

        // Each OU gets a collapsible section, open by default, with its linked policies, its group
        // chips and a table of its users.
        sb.WriteLine("<section id=\"tab-users\" class=\"panel active\">");
        sb.WriteLine("<div class=\"tools\">");
        sb.WriteLine("<input id=\"user-filter\" type=\"search\" placeholder=\"Filter users, login, UPN, OU, or group...\" />");
        sb.WriteLine("<button class=\"btn\" id=\"users-expand\" type=\"button\">Expand all OUs</button>");
        sb.WriteLine("<button class=\"btn\" id=\"users-collapse\" type=\"button\">Collapse all OUs</button>");
        sb.WriteLine("<button class=\"btn\" id=\"users-export\" type=\"button\">Export users CSV</button>");
        sb.WriteLine("</div>");

        foreach (var ouGroup in usersByOu)
        {
            var ouUsers = ouGroup.ToList();
            // Only Enabled equal to 1 counts as enabled; every other value lands in the disabled
            // count. For 10 users with seven values of 1, the pills read 10 users, 7 enabled, 3
            // disabled.
            var enabledCount = ouUsers.Count(x => x.Enabled == 1);
            var disabledCount = ouUsers.Count - enabledCount;

            // Gathers the direct group labels of all users in the OU and counts how many users
            // hold each label, ignoring case. Sorting by count descending, then by name, puts the
            // most common groups first. For example, labels A, B, A, C, A, B give A (3), B (2), C
            // (1). Users with a blank DN or no memberships add nothing.
            var ouGroupNames = ouUsers
                .SelectMany(u =>
                    !string.IsNullOrWhiteSpace(u.Dn) &&
                    userDirectGroups.TryGetValue(u.Dn, out var groups)
                        ? groups
                        : Enumerable.Empty<string>())
                .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An OU with no linked policies gets an empty list, so the chip area and the JSON
            // record always receive a list. '(No OU)' always ends up here, because links with
            // blank OU names were skipped when loading.
            ouGpos.TryGetValue(ouGroup.Key, out var gposForOuLocal);
            gposForOuLocal ??= new List<string>();

            // The summary shows the OU name with its total, enabled and disabled counts. The
            // section starts open and its body holds everything down to the users table.
            sb.WriteLine($"<details class=\"box user-ou\" open><summary>{Enc(ouGroup.Key)} <span class=\"pill\">{ouUsers.Count} users</span> <span class=\"pill ok\">{enabledCount} enabled</span> <span class=\"pill bad\">{disabledCount} disabled</span></summary><div class=\"body\">");
            sb.WriteLine("<div class=\"muted\" style=\"margin:0 0 6px 0;\">Linked GPOs for this OU:</div>");
            if (gposForOuLocal.Count == 0)
            {
                sb.WriteLine("<p class=\"muted\" style=\"margin-top:0;\">No OU-linked GPOs captured in this run.</p>");
            }
            else
            {
                sb.WriteLine("<div class=\"chips\" style=\"margin:0 0 10px 0;\">" +
                             string.Join("", gposForOuLocal.Select(g => $"<span class=\"chip\">{Enc(g)}</span>")) +
                             "</div>");
            }

            sb.WriteLine("<div class=\"muted\" style=\"margin:0 0 8px 0;\">Groups found in this OU:</div>");
            if (ouGroupNames.Count == 0)
            {
                sb.WriteLine("<p class=\"muted\" style=\"margin-top:0;\">No direct group memberships found for users in this OU.</p>");
            }
            else
            {
                sb.WriteLine("<div class=\"chips\" style=\"margin:0 0 10px 0;\">");
                foreach (var ouGroupName in ouGroupNames)
                {
                    var groupName = ouGroupName.Key;
                    var (groupType, groupScope, _) = groupMetaByName.TryGetValue(groupName, out var inGroupMeta)
                        ? inGroupMeta
                        : ("", "", "");

                    // data-ou-key and data-group-name carry the same OU key and label stored in
                    // the ouGroupMembership record built just below. The script finds that record
                    // by strict equality on these two strings, so both must come from the same
                    // variables.
                    sb.WriteLine($"<button type=\"button\" class=\"chip group-chip\" data-ou-key=\"{Enc(ouGroup.Key)}\" data-group-name=\"{Enc(groupName)}\" data-group-type=\"{Enc(groupType)} {Enc(groupScope)}\" title=\"View OU membership for {Enc(groupName)}\">{Enc(groupName)} <span class=\"muted\">({ouGroupName.Count()})</span></button>");

                    // Splits the OU's users into those whose direct group list contains this label
                    // and everyone else, each sorted by display name. A user with a blank DN or no
                    // memberships always falls into the second list. The two conditions are exact
                    // opposites, so each user appears in exactly one list.
                    var inGroupUsers = ouUsers
                        .Where(u =>
                            !string.IsNullOrWhiteSpace(u.Dn) &&
                            userDirectGroups.TryGetValue(u.Dn, out var userGroupsForModal) &&
                            userGroupsForModal.Contains(groupName, StringComparer.OrdinalIgnoreCase))
                        .OrderBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase)
                        .Select(u => new Dictionary<string, string>
                        {
                            ["displayName"] = u.DisplayName,
                            ["sam"] = u.Sam,
                            ["upn"] = u.Upn,
                            ["dn"] = u.Dn
                        })
                        .Cast<object>()
                        .ToList();

                    var notInGroupUsers = ouUsers
                        .Where(u =>
                            string.IsNullOrWhiteSpace(u.Dn) ||
                            !userDirectGroups.TryGetValue(u.Dn, out var userGroupsForModal) ||
                            !userGroupsForModal.Contains(groupName, StringComparer.OrdinalIgnoreCase))
                        .OrderBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase)
                        .Select(u => new Dictionary<string, string>
                        {
                            ["displayName"] = u.DisplayName,
                            ["sam"] = u.Sam,
                            ["upn"] = u.Upn,
                            ["dn"] = u.Dn
                        })
                        .Cast<object>()
                        .ToList();

                    // One record is written per OU and group pair. groupType joins category and
                    // scope with a space and trims the result, so two blank parts give an empty
                    // string, which the modal shows as Unknown. Cast to object lets the serializer
                    // write the user lists as nested arrays.
                    ouGroupMembership.Add(new Dictionary<string, object>
                    {
                        ["ouKey"] = ouGroup.Key,
                        ["groupName"] = groupName,
                        ["groupType"] = $"{groupType} {groupScope}".Trim(),
                        ["gpos"] = gposForOuLocal.Cast<object>().ToList(),
                        ["inGroup"] = inGroupUsers,
                        ["notInGroup"] = notInGroupUsers
                    });
                }

                sb.WriteLine("</div>");
            }

            sb.WriteLine("<table><thead><tr><th>User</th><th>Login</th><th>UPN</th><th>Enabled</th><th>Direct groups</th></tr></thead><tbody>");
            foreach (var user in ouUsers)
            {
                // A user without memberships gets a fresh empty list. Sort works in place on the
                // list stored in userDirectGroups, so any later reader of that dictionary sees
                // sorted labels. Chips, filter text and the CSV all follow this order.
                userDirectGroups.TryGetValue(user.Dn, out var userGroups);
                userGroups ??= new List<string>();
                userGroups.Sort(StringComparer.OrdinalIgnoreCase);
                // The key prefers DN, then UPN, then login, then display name. It ties the row's
                // data-user-key to the userAccessUsers and userAccessMemberships entries that the
                // access map reads.
                var userKey = BuildUserKey(user.Dn, user.Sam, user.Upn, user.DisplayName);

                // A user with no groups shows '(none)'. Otherwise each label becomes a chip bound
                // to this OU, opening the same modal as the OU-level chips.
                var groupBadges = userGroups.Count == 0
                    ? "<span class=\"muted\">(none)</span>"
                    : "<div class=\"chips\">" + string.Join("", userGroups.Select(g =>
                    {
                        var (groupType, groupScope, _) = groupMetaByName.TryGetValue(g, out var meta)
                            ? meta
                            : ("", "", "");
                        return $"<button type=\"button\" class=\"chip group-chip\" data-ou-key=\"{Enc(ouGroup.Key)}\" data-group-name=\"{Enc(g)}\" data-group-type=\"{Enc(groupType)} {Enc(groupScope)}\" title=\"View OU membership for {Enc(g)}\">{Enc(g)}</button>";
                    })) + "</div>";

                // The filter text joins name, login, UPN, OU and group labels and is lowercased
                // after encoding. The script lowercases the query and runs a substring test, so
                // searching a group label finds every row of its members.
                var haystack = $"{user.DisplayName} {user.Sam} {user.Upn} {user.OU} {string.Join(" ", userGroups)}";
                // A click on the row opens the access map for data-user-key, unless the click
                // landed inside a button. Chips in the last column therefore open the OU group
                // modal instead.
                sb.WriteLine($"<tr class=\"user-row\" data-user-key=\"{Enc(userKey)}\" data-filter=\"{Enc(haystack).ToLowerInvariant()}\"><td>{Enc(user.DisplayName)}</td><td>{Enc(user.Sam)}</td><td>{Enc(user.Upn)}</td><td>{(user.Enabled == 1 ? "Yes" : "No")}</td><td>{groupBadges}</td></tr>");

                // The dictionary keys become CSV column headers, because the script takes headers
                // from the keys of the first row. Direct Groups joins the labels with '; ', and
                // the count is formatted with invariant culture.
                ouUserExport.Add(new Dictionary<string, string>
                {
                    ["OU"] = ouGroup.Key ?? "",
                    ["Display Name"] = user.DisplayName,
                    ["Login"] = user.Sam,
                    ["UPN"] = user.Upn,
                    ["Enabled"] = user.Enabled == 1 ? "Yes" : "No",
                    ["Direct Group Count"] = userGroups.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Direct Groups"] = string.Join("; ", userGroups)
                });
                userAccessUsers.Add(new Dictionary<string, string>
                {
                    ["UserKey"] = userKey,
                    ["DisplayName"] = user.DisplayName,
                    ["Login"] = user.Sam,
                    ["UPN"] = user.Upn,
                    ["OU"] = ouGroup.Key ?? "",
                    ["DN"] = user.Dn
                });

                // Access-map membership rows are written only for users with a DN, since the
                // membership data is keyed by DN. A user without one still gets a userAccessUsers
                // row and the modal shows zero groups.
                if (!string.IsNullOrWhiteSpace(user.Dn) && userDirectGroupMembers.TryGetValue(user.Dn, out var groupMembersForUser))
                {
                    foreach (var groupMember in groupMembersForUser)
                    {
                        userAccessMemberships.Add(new Dictionary<string, string>
                        {
                            ["UserKey"] = userKey,
                            ["GroupDn"] = groupMember.GroupDn,
                            ["GroupName"] = groupMember.GroupName,
                            ["GroupSam"] = groupMember.GroupSam
                        });
                    }
                }
            }

            sb.WriteLine("</tbody></table></div></details>");
        }

        sb.WriteLine("</section>");

        var groupSummaryRows = new List<Dictionary<string, string>>();
        var groupMemberRows = new List<Dictionary<string, string>>();

        // Group sections are written without open, so they start collapsed, unlike OU, file-server
        // and printer-server sections.
        sb.WriteLine("<section id=\"tab-groups\" class=\"panel\">");
        sb.WriteLine("<div class=\"tools\">");
        sb.WriteLine("<input id=\"group-filter\" type=\"search\" placeholder=\"Filter groups by name, type, scope, or members...\" />");
        sb.WriteLine("<button class=\"btn\" id=\"groups-expand\" type=\"button\">Expand all groups</button>");
        sb.WriteLine("<button class=\"btn\" id=\"groups-collapse\" type=\"button\">Collapse all groups</button>");
        sb.WriteLine("<button class=\"btn\" id=\"groups-export-summary\" type=\"button\">Export group summary CSV</button>");
        sb.WriteLine("<button class=\"btn\" id=\"groups-export-members\" type=\"button\">Export group members CSV</button>");
        sb.WriteLine("</div>");

        // Group sections follow the query order of category, scope and display name. members comes
        // from groupMembers, so the 'direct' pill counts the member rows loaded for that DN.
        foreach (var group in groups)
        {
            groupMembers.TryGetValue(group.Dn, out var members);
            members ??= new List<(string MemberName, string MemberObjectClass, string MemberOu, string MemberDn)>();
            var memberCount = members.Count;
            // Blank parts are dropped before joining. 'Security' and 'Global' give 'Security /
            // Global', 'Security' alone gives 'Security', and two blanks give 'Unknown'.
            var categoryScope = string.Join(" / ", new[] { group.Category, group.Scope }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (string.IsNullOrWhiteSpace(categoryScope))
            {
                categoryScope = "Unknown";
            }

            // Looks up the security-filter map under keys built from the group's login, display
            // name and DN, skipping blank and duplicate keys. Every policy found is merged without
            // repeats. A match rests only on the normalized principal text, which is why the page
            // calls these links potential.
            var possibleGpoLinks = new List<string>();
            foreach (var key in new[] { NormalizePrincipalKey(group.Sam), NormalizePrincipalKey(group.DisplayName), NormalizePrincipalKey(group.Dn) }
                         .Where(k => !string.IsNullOrWhiteSpace(k))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!gpoSecurityByGroupKey.TryGetValue(key, out var linked))
                {
                    continue;
                }

                foreach (var gpo in linked)
                {
                    AddDistinct(possibleGpoLinks, gpo);
                }
            }

            // Counts members per object class, ignoring case, sorted by class name. Two users and
            // one group give 'group:1 · user:2', and a blank class is counted as 'unknown'.
            var typeMix = string.Join(" · ", members
                .GroupBy(m => string.IsNullOrWhiteSpace(m.MemberObjectClass) ? "unknown" : m.MemberObjectClass, StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => $"{x.Key}:{x.Count()}"));

            // The label is the display name, or the login when that is blank. The filter text adds
            // category and scope, linked policy names and member names, so searching a member's
            // name reveals every group that holds it.
            var groupLabel = string.IsNullOrWhiteSpace(group.DisplayName) ? group.Sam : group.DisplayName;
            var haystack = $"{groupLabel} {group.Sam} {categoryScope} {string.Join(" ", possibleGpoLinks)} {string.Join(" ", members.Select(m => m.MemberName))}";

            // data-filter sits on the summary element, which is where the script reads it. A
            // non-matching query hides the whole details element.
            sb.WriteLine($"<details class=\"box group-row\"><summary data-filter=\"{Enc(haystack).ToLowerInvariant()}\">{Enc(groupLabel)} <span class=\"pill\">{Enc(categoryScope)}</span> <span class=\"pill\">{memberCount} direct</span></summary><div class=\"body\">");
            sb.WriteLine("<div class=\"muted\" style=\"margin-bottom:8px;\">Type mix: " + Enc(typeMix) + "</div>");
            if (possibleGpoLinks.Count == 0)
            {
                sb.WriteLine("<div class=\"muted\" style=\"margin:0 0 8px 0;\">Potential GPO security filtering links: none matched in this run.</div>");
            }
            else
            {
                sb.WriteLine("<div class=\"muted\" style=\"margin:0 0 6px 0;\">Potential GPO security filtering links:</div>");
                sb.WriteLine("<div class=\"chips\" style=\"margin:0 0 10px 0;\">" + string.Join("", possibleGpoLinks.Select(x => "<span class=\"chip\">" + Enc(x) + "</span>")) + "</div>");
            }

            sb.WriteLine("<table><thead><tr><th>Member</th><th>Type</th><th>OU (if known)</th><th>Distinguished name</th></tr></thead><tbody>");
            if (members.Count == 0)
            {
                sb.WriteLine("<tr><td colspan=\"4\"><span class=\"muted\">No members found.</span></td></tr>");
            }
            else
            {
                // Members render sorted by class, then name, ignoring case. One CSV row is added
                // per member in the same order, so a group with no members adds nothing to the
                // members export.
                foreach (var member in members.OrderBy(x => x.MemberObjectClass, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.MemberName, StringComparer.OrdinalIgnoreCase))
                {
                    sb.WriteLine($"<tr><td>{Enc(member.MemberName)}</td><td>{Enc(member.MemberObjectClass)}</td><td>{Enc(member.MemberOu)}</td><td>{Enc(member.MemberDn)}</td></tr>");
                    groupMemberRows.Add(new Dictionary<string, string>
                    {
                        ["Group"] = groupLabel ?? "",
                        ["Group Login"] = group.Sam,
                        ["Group Category"] = group.Category,
                        ["Group Scope"] = group.Scope,
                        ["Potential GPO Security Filtering Links"] = string.Join(" | ", possibleGpoLinks),
                        ["Member"] = member.MemberName,
                        ["Member Type"] = member.MemberObjectClass,
                        ["Member OU"] = member.MemberOu,
                        ["Member DN"] = member.MemberDn
                    });
                }
            }

            sb.WriteLine("</tbody></table></div></details>");

            // A summary row is added for every group, including empty ones. Linked policies are
            // joined with ' | ', and the member count is formatted with invariant culture.
            groupSummaryRows.Add(new Dictionary<string, string>
            {
                ["Group"] = groupLabel ?? "",
                ["Login"] = group.Sam,
                ["Category"] = group.Category,
                ["Scope"] = group.Scope,
                ["Potential GPO Security Filtering Links"] = string.Join(" | ", possibleGpoLinks),
                ["Direct Member Count"] = memberCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        sb.WriteLine("</section>");

        sb.WriteLine("<section id=\"tab-shares\" class=\"panel\">");
        sb.WriteLine("<div class=\"tools\">");
        sb.WriteLine("<input id=\"shares-filter\" type=\"search\" placeholder=\"Filter by server, share, path, principal, rights...\" />");
        sb.WriteLine("<button class=\"btn\" id=\"shares-expand\" type=\"button\">Expand all shares</button>");
        sb.WriteLine("<button class=\"btn\" id=\"shares-collapse\" type=\"button\">Collapse all shares</button>");
        // These checkboxes act on the data-built-in and data-flagged attributes of ACE rows. The
        // script re-runs the whole Shares filter whenever either one changes.
        sb.WriteLine("<label class=\"toggle-line\"><input id=\"shares-hide-builtins\" type=\"checkbox\"/> Hide built-in accounts</label>");
        sb.WriteLine("<label class=\"toggle-line\"><input id=\"shares-flagged-only\" type=\"checkbox\"/> Show only flagged paths</label>");
        sb.WriteLine("</div>");

        var shareAclExport = new List<Dictionary<string, string>>();

        // Shares are grouped by server ignoring case, with blank server names under '(Unknown
        // server)', and servers sorted by key. That key, not the raw name, is passed to
        // BuildShareUncPath and written to the export, so shares with a blank server carry the
        // placeholder text.
        foreach (var serverGroup in shares
                     .GroupBy(s => string.IsNullOrWhiteSpace(s.ServerName) ? "(Unknown server)" : s.ServerName, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            // The data-filter values on servers and shares are lowercased search text: share names
            // and local paths, plus, for shares, the UNC path, capture error and each ACE's path,
            // principal, rights and type. The script matches the search box against this text
            // together with the element's visible text.
            var serverHay = (serverGroup.Key + " " + string.Join(" ", serverGroup.Select(x => x.ShareName + " " + x.LocalPath))).ToLowerInvariant();
            sb.WriteLine($"<details class=\"box fs-server\" open data-filter=\"{Enc(serverHay)}\"><summary>{Enc(serverGroup.Key)} <span class=\"pill\">{serverGroup.Count()} share(s)</span></summary><div class=\"body\">");
            foreach (var share in serverGroup.OrderBy(s => s.ShareName, StringComparer.OrdinalIgnoreCase))
            {
                // A share with no ACL entry gets an empty list. The share then shows the 'No ACL
                // rows captured' note and no path tree.
                if (!aclsByShare.TryGetValue(share.Id, out var rows))
                {
                    rows = new List<(string PathType, string RelativePath, string Principal, string AccessType, string Rights, int IsInherited)>();
                }

                var aceCount = rows.Count;
                var shareUnc = BuildShareUncPath(serverGroup.Key, share.ShareName);
                var shareHay = $"{serverGroup.Key} {share.ShareName} {share.LocalPath} {shareUnc} {share.CaptureError} {string.Join(" ", rows.Select(r => $"{r.RelativePath} {r.Principal} {r.Rights} {r.AccessType}"))}".ToLowerInvariant();

                // Share sections start collapsed inside their open server section. The pill counts
                // every ACE row captured for the share.
                sb.WriteLine($"<details class=\"box fs-share\" data-filter=\"{Enc(shareHay)}\"><summary><strong>{Enc(shareUnc)}</strong> <span class=\"pill\">{aceCount} ACE row(s)</span> <span class=\"muted\">Local path: {Enc(share.LocalPath)}</span></summary><div class=\"body\">");
                // A capture error is shown in red above the tree. Whatever rows were stored for
                // the share still render below it.
                if (!string.IsNullOrWhiteSpace(share.CaptureError))
                {
                    sb.WriteLine("<p class=\"bad\" style=\"margin-top:0;\">" + Enc(share.CaptureError) + "</p>");
                }

                if (rows.Count == 0)
                {
                    sb.WriteLine("<p class=\"muted\">No ACL rows captured for this share.</p>");
                }
                else
                {
                    // Every ACL row goes into the export before grouping, in query order. The
                    // access map script matches principals against these rows and reads PathUnc,
                    // ShareUnc, AccessType, Rights and Inherited, so these key names must not
                    // change.
                    foreach (var row in rows)
                    {
                        var normalizedPath = NormalizeSharePath(row.RelativePath);
                        shareAclExport.Add(new Dictionary<string, string>
                        {
                            ["Server"] = serverGroup.Key ?? "",
                            ["Share"] = share.ShareName,
                            ["ShareUnc"] = shareUnc,
                            ["Path"] = normalizedPath,
                            ["PathUnc"] = BuildPathUnc(shareUnc, normalizedPath),
                            ["Principal"] = row.Principal,
                            ["AccessType"] = row.AccessType,
                            ["Rights"] = row.Rights,
                            ["Inherited"] = row.IsInherited == 1 ? "Yes" : "No",
                            ["PathType"] = row.PathType
                        });
                    }

                    // Groups the share's rows by normalized relative path, ignoring case. Raw
                    // paths that normalize to the same value share one node.
                    var rowsByPath = rows
                        .GroupBy(r => NormalizeSharePath(r.RelativePath), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

                    // The tree is rendered from '/', so a root entry must exist even when no row
                    // sits at the share root. In that case the root fingerprint is the fingerprint
                    // of an empty list.
                    if (!rowsByPath.ContainsKey("/"))
                    {
                        rowsByPath["/"] = new List<(string PathType, string RelativePath, string Principal, string AccessType, string Rights, int IsInherited)>();
                    }

                    var rootAceFp = BuildFsAceFingerprint(rowsByPath["/"]);
                    // Paths are sorted ordinally ignoring case. This order drives both the flag
                    // pass and the node numbering, so the same set of paths always yields the same
                    // ids.
                    var sortedPaths = rowsByPath.Keys
                        .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // A path is flagged when its fingerprint differs from its parent's or, for any
                    // path other than the root, from the root's. Example: root fingerprint F,
                    // child F, grandchild G. The grandchild differs from both and is flagged; the
                    // child matches both and is not. If the parent has no entry in rowsByPath,
                    // only the root comparison applies.
                    var flaggedByPath = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    foreach (var normalizedPath in sortedPaths)
                    {
                        var ace = rowsByPath[normalizedPath];
                        var aceFp = BuildFsAceFingerprint(ace);
                        var parent = BuildSharePathParent(normalizedPath);

                        var aceDiffFromParent = false;
                        if (parent != null && rowsByPath.TryGetValue(parent, out var parentRows))
                        {
                            aceDiffFromParent = aceFp != BuildFsAceFingerprint(parentRows);
                        }

                        var aceDiffFromRoot = normalizedPath != "/" && aceFp != rootAceFp;
                        flaggedByPath[normalizedPath] = aceDiffFromParent || aceDiffFromRoot;
                    }

                    // Node ids are numbered in sorted order within each share; for example, the
                    // third path of share Id 7 gets 'fs-node-7-3'. Including the share Id keeps
                    // ids unique across the page, which jump links need because the script finds
                    // targets with getElementById.
                    var pathNodeIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    {
                        var pathIndex = 0;
                        foreach (var normalizedPath in sortedPaths)
                        {
                            pathIndex++;
                            pathNodeIds[normalizedPath] = "fs-node-" + share.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + pathIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }

                        // Collects every flagged path except the root as a triple of path, UNC
                        // path and node id. The list is passed to RenderFileShareAclPathNode with
                        // flagModalId. The script toggles the element named by a
                        // .fs-root-flag-btn's data-flag-list and jumps to the id in a link's
                        // data-target-node.
                        var flaggedDescendants = sortedPaths
                            .Where(fsPath => fsPath != "/" && flaggedByPath.TryGetValue(fsPath, out var fl) && fl)
                            .Select(fsPath => (fsPath, BuildPathUnc(shareUnc, fsPath), pathNodeIds[fsPath]))
                            .ToList();

                        var flagModalId = "fs-flag-list-" + share.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        // Rendering starts at '/' with depth 0 and receives every per-share lookup
                        // built above. The root node is the entry point to the share's whole path
                        // tree.
                        RenderFileShareAclPathNode(sb, "/", rowsByPath, rootAceFp, flaggedByPath, pathNodeIds, shareUnc, flagModalId, flaggedDescendants, 0);
                    }
                }

                sb.WriteLine("</div></details>");
            }

            sb.WriteLine("</div></details>");
        }

        sb.WriteLine("</section>");

        // Printers are grouped by server, with blank names under '(Unknown server)'. Servers, and
        // then printers within each server, are sorted by name ignoring case. The export keeps the
        // raw server name, not the placeholder.
        var printersByServer = printers
            .GroupBy(p => string.IsNullOrWhiteSpace(p.ServerName) ? "(Unknown server)" : p.ServerName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var printerExport = new List<Dictionary<string, string>>();

        sb.WriteLine("<section id=\"tab-printers\" class=\"panel\">");
        sb.WriteLine("<div class=\"tools\">");
        sb.WriteLine("<input id=\"printer-filter\" type=\"search\" placeholder=\"Filter printers by server, name, share, driver, or location...\" />");
        sb.WriteLine("<button class=\"btn\" id=\"printers-expand\" type=\"button\">Expand all servers</button>");
        sb.WriteLine("<button class=\"btn\" id=\"printers-collapse\" type=\"button\">Collapse all servers</button>");
        sb.WriteLine("<button class=\"btn\" id=\"printers-export\" type=\"button\">Export printers CSV</button>");
        sb.WriteLine("</div>");

        foreach (var serverGroup in printersByServer)
        {
            var serverRows = serverGroup.OrderBy(x => x.PrinterName, StringComparer.OrdinalIgnoreCase).ToList();
            // Only the summary carries data-filter, holding the server name and the printer names.
            // The printer filter hides whole server sections and never individual printer rows.
            sb.WriteLine($"<details class=\"box printer-server\" open><summary data-filter=\"{Enc((serverGroup.Key + " " + string.Join(" ", serverRows.Select(x => x.PrinterName))).ToLowerInvariant())}\">{Enc(serverGroup.Key)} <span class=\"pill\">{serverRows.Count} printer(s)</span></summary><div class=\"body\">");
            sb.WriteLine("<table><thead><tr><th>Printer</th><th>Share</th><th>Driver</th><th>Port</th><th>Status</th><th>Location</th><th>Error</th></tr></thead><tbody>");
            foreach (var printer in serverRows)
            {
                sb.WriteLine($"<tr><td>{Enc(printer.PrinterName)}</td><td>{Enc(printer.ShareName)}</td><td>{Enc(printer.DriverName)}</td><td>{Enc(printer.PortName)}</td><td>{Enc(printer.Status)}</td><td>{Enc(printer.Location)}</td><td>{Enc(printer.CaptureError)}</td></tr>");

                printerExport.Add(new Dictionary<string, string>
                {
                    ["Server"] = printer.ServerName,
                    ["Printer"] = printer.PrinterName,
                    ["Share"] = printer.ShareName,
                    ["Driver"] = printer.DriverName,
                    ["Port"] = printer.PortName,
                    ["Status"] = printer.Status,
                    ["Location"] = printer.Location,
                    ["Error"] = printer.CaptureError
                });
            }

            sb.WriteLine("</tbody></table></div></details>");
        }

        sb.WriteLine("</section>");

        // The OU group modal is static markup. Its title, meta line, policy list and two user
        // tables are filled by the script from window.__ouGroupMembership on each chip click. The
        // default list item shows until then.
        sb.WriteLine("<div id=\"ou-group-modal\" class=\"modal-overlay\" aria-hidden=\"true\">");
        sb.WriteLine("<div class=\"modal-panel\" role=\"dialog\" aria-modal=\"true\" aria-labelledby=\"ou-group-modal-title\">");
        sb.WriteLine("<div class=\"modal-head\"><div id=\"ou-group-modal-title\" class=\"modal-title\">Group membership</div><button id=\"ou-group-modal-close\" type=\"button\" class=\"modal-close\">Close</button></div>");
        sb.WriteLine("<div class=\"modal-body\">");
        sb.WriteLine("<div class=\"muted\" id=\"ou-group-meta\" style=\"margin-bottom:10px;\"></div>");
        sb.WriteLine("<div class=\"card\" style=\"margin-bottom:10px;\"><div class=\"muted\">GPO links for this group</div><ul id=\"ou-group-gpo-list\" style=\"margin:8px 0 0 16px;padding:0;\"><li class=\"muted\">No GPO mapping captured in this run.</li></ul></div>");
        sb.WriteLine("<div class=\"split\">");
        sb.WriteLine("<div class=\"card\"><div class=\"muted\">Users in group</div><table><thead><tr><th>User</th><th>Login</th><th>UPN</th></tr></thead><tbody id=\"ou-group-in-users\"></tbody></table></div>");
        sb.WriteLine("<div class=\"card\"><div class=\"muted\">Users not in group</div><table><thead><tr><th>User</th><th>Login</th><th>UPN</th></tr></thead><tbody id=\"ou-group-out-users\"></tbody></table></div>");
        sb.WriteLine("</div></div></div></div>");
        // The access map modal holds empty containers for the title, meta line, counters,
        // direct-ACL alert and tree. The script rebuilds all of them on every user-row click.
        sb.WriteLine("<div id=\"user-access-modal\" class=\"modal-overlay\" aria-hidden=\"true\">");
        sb.WriteLine("<div class=\"modal-panel\" role=\"dialog\" aria-modal=\"true\" aria-labelledby=\"user-access-modal-title\">");
        sb.WriteLine("<div class=\"modal-head\"><div id=\"user-access-modal-title\" class=\"modal-title\">User access map</div><button id=\"user-access-modal-close\" type=\"button\" class=\"modal-close\">Close</button></div>");
        sb.WriteLine("<div class=\"modal-body\">");
        sb.WriteLine("<div id=\"user-access-meta\" class=\"access-meta muted\"></div>");
        sb.WriteLine("<div id=\"user-access-kpis\" class=\"access-kpis\"></div>");
        sb.WriteLine("<div id=\"user-access-explicit-alert\" class=\"ua-alert hide\"></div>");
        sb.WriteLine("<div class=\"access-wb\"><div class=\"muted\" style=\"margin-bottom:6px;\">Access map</div><div id=\"user-access-tree\" class=\"access-tree\"></div></div>");
        sb.WriteLine("</div></div></div>");

        // Each list is serialized to compact JSON and written directly as a script expression.
        // Property names come from the dictionary keys, so CSV headers and the names the script
        // reads are exactly those strings.
        var jsonOptions = new JsonSerializerOptions { WriteIndented = false };
        string usersJson = JsonSerializer.Serialize(ouUserExport, jsonOptions);
        string groupSummaryJson = JsonSerializer.Serialize(groupSummaryRows, jsonOptions);
        string groupMembersJson = JsonSerializer.Serialize(groupMemberRows, jsonOptions);
        string printersJson = JsonSerializer.Serialize(printerExport, jsonOptions);
        string ouGroupMembershipJson = JsonSerializer.Serialize(ouGroupMembership, jsonOptions);
        string userAccessUsersJson = JsonSerializer.Serialize(userAccessUsers, jsonOptions);
        string userAccessMembershipsJson = JsonSerializer.Serialize(userAccessMemberships, jsonOptions);
        string fileShareAclJson = JsonSerializer.Serialize(shareAclExport, jsonOptions);

        sb.WriteLine("<script>");
        // Users CSV rows. downloadCsv writes columns in the key order of the first row, wraps
        // every field in quotes and doubles any inner quote, so A "B" becomes "A ""B""". An empty
        // array shows an alert instead of downloading a file.
        sb.WriteLine("window.__usersExport = " + usersJson + ";");
        // Group summary rows (one per group) and member rows (one per member) are each exported by
        // downloadCsv, with headers taken from their first row.
        sb.WriteLine("window.__groupSummaryExport = " + groupSummaryJson + ";");
        sb.WriteLine("window.__groupMembersExport = " + groupMembersJson + ";");
        // Printer rows exported by the printers button; the file name is fixed in the script.
        sb.WriteLine("window.__printersExport = " + printersJson + ";");
        // These are the records the group chips open. The script scans for the first entry whose
        // ouKey and groupName strictly equal the chip's data attributes, and does nothing when
        // none matches.
        sb.WriteLine("window.__ouGroupMembership = " + ouGroupMembershipJson + ";");
        // The script indexes these rows by UserKey, with the last row winning on duplicates. A row
        // click whose key is missing here leaves the modal closed.
        sb.WriteLine("window.__userAccessUsers = " + userAccessUsersJson + ";");
        // The script groups these rows by UserKey. Each entry's login, label and DN become
        // lowercase tokens matched against ACL principals, plus the value of the first CN= part of
        // the DN. For example, 'CN=HR Staff,OU=Groups' adds 'hr staff'.
        sb.WriteLine("window.__userAccessMemberships = " + userAccessMembershipsJson + ";");
        // Every ACL row of every share. The access map scans all of them once per group of the
        // clicked user and once more for the user, so the work grows with groups times ACL rows.
        sb.WriteLine("window.__fileShareAclExport = " + fileShareAclJson + ";");
        // Runs once as an immediately invoked function. It wires tab switching, filters, expand
        // and collapse, CSV downloads, both modals and the share jump links, then calls
        // applyFsFilters so the initial checkbox states take effect. Principal matching
        // lowercases, trims and turns '/' into '\', then compares a token with the whole principal
        // or the part after the last backslash, so 'DOMAIN\HR-Staff' matches group login
        // 'hr-staff'. Chip colours come from a name hash mixed with XOR and multiply into an
        // unsigned 32-bit value: a seed of 1000 gives hue 280, saturation 56%, lightness 93% and
        // border lightness 79%.
        sb.WriteLine(@"(function(){
    function byId(id){ return document.getElementById(id); }
    function norm(v){ return (v || '').toString().toLowerCase(); }
    function downloadCsv(fileName, rows){
        if(!rows || !rows.length){ alert('No rows available for export.'); return; }
        var headers = Object.keys(rows[0]);
        var csv = [];
        csv.push(headers.map(function(h){ return '""' + String(h).replace(/""/g,'""""') + '""'; }).join(','));
        rows.forEach(function(r){
            csv.push(headers.map(function(h){
                var v = r[h] == null ? '' : String(r[h]);
                return '""' + v.replace(/""/g,'""""') + '""';
            }).join(','));
        });
        var blob = new Blob([csv.join('\n')], { type: 'text/csv;charset=utf-8;' });
        var a = document.createElement('a');
        a.href = URL.createObjectURL(blob);
        a.download = fileName;
        a.click();
        URL.revokeObjectURL(a.href);
    }

    document.querySelectorAll('.tabs button').forEach(function(btn){
        btn.addEventListener('click', function(){
            document.querySelectorAll('.tabs button').forEach(function(b){ b.classList.remove('active'); });
            document.querySelectorAll('.panel').forEach(function(p){ p.classList.remove('active'); });
            btn.classList.add('active');
            var panel = byId('tab-' + btn.getAttribute('data-tab'));
            if(panel) panel.classList.add('active');
        });
    });

    var userFilter = byId('user-filter');
    if(userFilter){
        userFilter.addEventListener('input', function(){
            var q = norm(userFilter.value);
            document.querySelectorAll('#tab-users details.user-ou').forEach(function(section){
                var any = false;
                section.querySelectorAll('tr.user-row').forEach(function(row){
                    var match = !q || norm(row.getAttribute('data-filter')).indexOf(q) !== -1;
                    row.classList.toggle('hide', !match);
                    if(match) any = true;
                });
                section.classList.toggle('hide', !any);
            });
        });
    }
    var usersExpand = byId('users-expand');
    if(usersExpand){ usersExpand.addEventListener('click', function(){ document.querySelectorAll('#tab-users details.user-ou').forEach(function(x){ x.open = true; }); }); }
    var usersCollapse = byId('users-collapse');
    if(usersCollapse){ usersCollapse.addEventListener('click', function(){ document.querySelectorAll('#tab-users details.user-ou').forEach(function(x){ x.open = false; }); }); }
    var usersExport = byId('users-export');
    if(usersExport){ usersExport.addEventListener('click', function(){ downloadCsv('ConnectAudit_AD_Users.csv', window.__usersExport || []); }); }

    function fillOuTable(tbody, rows){
        tbody.innerHTML = '';
        if(!rows || !rows.length){
            var tr = document.createElement('tr');
            tr.innerHTML = '<td colspan=""3""><span class=""muted"">None</span></td>';
            tbody.appendChild(tr);
            return;
        }
        rows.forEach(function(u){
            var tr = document.createElement('tr');
            tr.innerHTML = '<td>' + escHtml(u.displayName || '') + '</td><td>' + escHtml(u.sam || '') + '</td><td>' + escHtml(u.upn || '') + '</td>';
            tbody.appendChild(tr);
        });
    }
    function openOuGroupModal(ouKey, groupName){
        var data = Array.isArray(window.__ouGroupMembership) ? window.__ouGroupMembership : [];
        var rec = null;
        for(var i = 0; i < data.length; i++){
            if(data[i].ouKey === ouKey && data[i].groupName === groupName){ rec = data[i]; break; }
        }
        if(!rec){ return; }
        byId('ou-group-modal-title').textContent = ouKey + ' \u2014 ' + groupName;
        byId('ou-group-meta').textContent = 'Type: ' + (rec.groupType || 'Unknown') + ' · In group: ' + ((rec.inGroup || []).length) + ' · Not in group: ' + ((rec.notInGroup || []).length);
        var gpoList = byId('ou-group-gpo-list');
        gpoList.innerHTML = '';
        var gpos = Array.isArray(rec.gpos) ? rec.gpos : [];
        if(!gpos.length){
            gpoList.innerHTML = '<li class=""muted"">No GPO mapping captured in this run.</li>';
        }else{
            gpos.forEach(function(g){ var li=document.createElement('li'); li.textContent = g; gpoList.appendChild(li); });
        }
        fillOuTable(byId('ou-group-in-users'), rec.inGroup || []);
        fillOuTable(byId('ou-group-out-users'), rec.notInGroup || []);
        var modal = byId('ou-group-modal');
        modal.classList.add('open');
        modal.setAttribute('aria-hidden', 'false');
        document.body.classList.add('modal-open');
    }
    function closeOuGroupModal(){
        var modal = byId('ou-group-modal');
        modal.classList.remove('open');
        modal.setAttribute('aria-hidden', 'true');
        document.body.classList.remove('modal-open');
    }
    document.querySelectorAll('.group-chip').forEach(function(btn){
        btn.addEventListener('click', function(){
            openOuGroupModal(btn.getAttribute('data-ou-key') || '', btn.getAttribute('data-group-name') || '');
        });
    });
    function hashString(value){
        var h = 2166136261;
        var s = String(value || '');
        for(var i = 0; i < s.length; i++){
            h ^= s.charCodeAt(i);
            h = (h * 16777619) >>> 0;
        }
        return h >>> 0;
    }
    function applyGroupChipColors(){
        document.querySelectorAll('.group-chip').forEach(function(chip){
            var groupName = chip.getAttribute('data-group-name') || chip.textContent || '';
            var seed = hashString(groupName);
            var hue = seed % 360;
            var sat = 52 + (seed % 12); // 52-63%
            var light = 93 + (seed % 4); // 93-96%
            var borderLight = Math.max(78, light - 14);
            chip.style.setProperty('--chip-bg', 'hsl(' + hue + ' ' + sat + '% ' + light + '%)');
            chip.style.setProperty('--chip-border', 'hsl(' + hue + ' 45% ' + borderLight + '%)');
        });
    }
    applyGroupChipColors();
    var modalClose = byId('ou-group-modal-close');
    if(modalClose){ modalClose.addEventListener('click', closeOuGroupModal); }
    var modalRoot = byId('ou-group-modal');
    if(modalRoot){
        modalRoot.addEventListener('click', function(ev){ if(ev.target === modalRoot){ closeOuGroupModal(); } });
    }
    function escHtml(value){
        return String(value == null ? '' : value)
            .replace(/&/g, '&amp;')
            .replace(/</g, '&lt;')
            .replace(/>/g, '&gt;')
            .replace(/""/g, '&quot;')
            .replace(/'/g, '&#39;');
    }
    function normalizePrincipal(value){
        return String(value || '').trim().toLowerCase().replace(/\//g, '\\');
    }
    function principalAccountToken(value){
        var p = normalizePrincipal(value);
        var idx = p.lastIndexOf('\\');
        return idx >= 0 ? p.substring(idx + 1) : p;
    }
    function userIdentityTokens(user){
        var tokens = [];
        function add(v){
            var t = normalizePrincipal(v);
            if(t && tokens.indexOf(t) === -1) tokens.push(t);
            var acct = principalAccountToken(v);
            if(acct && tokens.indexOf(acct) === -1) tokens.push(acct);
        }
        add(user.Login || '');
        add(user.UPN || '');
        add(user.DisplayName || '');
        add(user.DN || '');
        return tokens;
    }
    function extractShareRoot(pathUnc){
        var p = String(pathUnc || '');
        var m = p.match(/^\\\\[^\\]+\\[^\\]+/);
        return m ? m[0] : p;
    }
    function groupTokenSet(group){
        var tokens = [];
        function add(v){
            var t = normalizePrincipal(v);
            if(t && tokens.indexOf(t) === -1) tokens.push(t);
        }
        add(group.GroupSam);
        add(group.GroupName);
        add(group.GroupDn);
        var dn = String(group.GroupDn || '');
        if(dn){
            var cnMatch = dn.match(/CN=([^,]+)/i);
            if(cnMatch && cnMatch[1]) add(cnMatch[1]);
        }
        return tokens;
    }
    var usersByKey = {};
    (Array.isArray(window.__userAccessUsers) ? window.__userAccessUsers : []).forEach(function(u){
        usersByKey[u.UserKey] = u;
    });
    var membershipsByUser = {};
    (Array.isArray(window.__userAccessMemberships) ? window.__userAccessMemberships : []).forEach(function(m){
        var key = m.UserKey || '';
        if(!membershipsByUser[key]) membershipsByUser[key] = [];
        membershipsByUser[key].push(m);
    });
    var aclRows = Array.isArray(window.__fileShareAclExport) ? window.__fileShareAclExport : [];
    function resolveGroupAccess(group){
        var tokens = groupTokenSet(group);
        var matches = [];
        var dedupe = {};
        aclRows.forEach(function(row){
            var principalNorm = normalizePrincipal(row.Principal || '');
            var principalToken = principalAccountToken(row.Principal || '');
            var hit = tokens.some(function(t){ return t && (principalNorm === t || principalToken === t); });
            if(!hit) return;
            var key = [
                group.GroupDn || '',
                row.PathUnc || '',
                row.AccessType || '',
                row.Rights || '',
                row.Principal || '',
                row.Inherited || ''
            ].join('|').toLowerCase();
            if(dedupe[key]) return;
            dedupe[key] = true;
            matches.push({
                groupName: group.GroupName || group.GroupSam || group.GroupDn || '(unknown group)',
                pathUnc: row.PathUnc || row.ShareUnc || '',
                shareUnc: row.ShareUnc || '',
                accessType: row.AccessType || '',
                rights: row.Rights || '',
                inherited: row.Inherited || '',
                principal: row.Principal || ''
            });
        });
        return matches;
    }
    function summarizeGroupAccess(group){
        var rows = resolveGroupAccess(group);
        var buckets = {};
        rows.forEach(function(r){
            var shareRoot = extractShareRoot(r.pathUnc || r.shareUnc || '');
            var key = [shareRoot, r.accessType || '', r.rights || ''].join('|').toLowerCase();
            if(!buckets[key]){
                buckets[key] = {
                    groupName: r.groupName || '',
                    shareRoot: shareRoot || '',
                    accessType: r.accessType || '',
                    rights: r.rights || '',
                    rowCount: 0,
                    inheritedOnly: true,
                    pathSet: {},
                    principalSet: {}
                };
            }
            var b = buckets[key];
            b.rowCount++;
            if(r.pathUnc){ b.pathSet[r.pathUnc] = true; }
            if(norm(r.inherited) !== 'yes'){ b.inheritedOnly = false; }
            if(r.principal){ b.principalSet[r.principal] = true; }
        });

        var summaries = Object.keys(buckets).map(function(key){
            var b = buckets[key];
            var paths = Object.keys(b.pathSet);
            var pathCount = paths.length;
            var scope = '';
            if(b.inheritedOnly && pathCount > 1){
                scope = 'Inherited across ' + pathCount + ' paths';
            }else if(b.inheritedOnly){
                scope = 'Inherited';
            }else if(pathCount > 1){
                scope = 'Mixed/explicit across ' + pathCount + ' paths';
            }else{
                scope = 'Explicit';
            }
            var displayPath = (b.inheritedOnly && b.shareRoot) ? b.shareRoot : (paths[0] || b.shareRoot || '');
            return {
                groupName: b.groupName,
                displayPath: displayPath,
                accessType: b.accessType,
                rights: b.rights,
                scope: scope,
                pathCount: pathCount,
                rowCount: b.rowCount
            };
        }).sort(function(a,b){
            return String(a.displayPath || '').localeCompare(String(b.displayPath || ''));
        });

        return { rows: rows, summaries: summaries };
    }
    function resolveExplicitUserAccess(user){
        var tokens = userIdentityTokens(user);
        var explicit = [];
        var seen = {};
        aclRows.forEach(function(row){
            var principal = row.Principal || '';
            var principalNorm = normalizePrincipal(principal);
            var principalToken = principalAccountToken(principal);
            var hit = tokens.some(function(t){ return t && (principalNorm === t || principalToken === t); });
            if(!hit) return;
            var key = [row.PathUnc || row.ShareUnc || '', row.AccessType || '', row.Rights || '', principalNorm].join('|').toLowerCase();
            if(seen[key]) return;
            seen[key] = true;
            explicit.push({
                pathUnc: row.PathUnc || row.ShareUnc || '',
                shareUnc: row.ShareUnc || '',
                accessType: row.AccessType || '',
                rights: row.Rights || '',
                inherited: row.Inherited || '',
                principal: principal
            });
        });
        return explicit.sort(function(a,b){
            return String(a.pathUnc || '').localeCompare(String(b.pathUnc || ''));
        });
    }
    function groupIdentityKey(group, idx){
        return (group.GroupDn || group.GroupSam || group.GroupName || ('group-' + String(idx || 0))).toLowerCase();
    }
    function renderUserAccessModal(userKey){
        var user = usersByKey[userKey];
        if(!user){ return; }
        var groups = (membershipsByUser[userKey] || []).slice().sort(function(a,b){
            return String(a.GroupName || a.GroupSam || a.GroupDn || '').localeCompare(String(b.GroupName || b.GroupSam || b.GroupDn || ''));
        });
        var totalAclRows = 0;
        var accessSummaries = [];
        var groupAccessMap = {};
        groups.forEach(function(g, idx){
            var groupKey = groupIdentityKey(g, idx);
            var data = summarizeGroupAccess(g);
            groupAccessMap[groupKey] = data;
            totalAclRows += data.rows.length;
            data.summaries.forEach(function(s){ accessSummaries.push(s); });
        });
        accessSummaries.sort(function(a,b){ return String(a.displayPath || '').localeCompare(String(b.displayPath || '')); });
        var explicitUserAccess = resolveExplicitUserAccess(user);

        byId('user-access-modal-title').textContent = 'User access map - ' + (user.DisplayName || user.Login || user.UserKey || '');
        byId('user-access-meta').textContent = 'Login: ' + (user.Login || '(n/a)') + ' · UPN: ' + (user.UPN || '(n/a)') + ' · OU: ' + (user.OU || '(n/a)');
        var kpis = byId('user-access-kpis');
        kpis.innerHTML = ''
            + '<span class=""access-kpi"">Groups: ' + groups.length + '</span>'
            + '<span class=""access-kpi"">Raw ACL matches: ' + totalAclRows + '</span>'
            + '<span class=""access-kpi"">Effective access entries: ' + accessSummaries.length + '</span>'
            + '<span class=""access-kpi"">Distinct shares/paths: ' + (new Set(accessSummaries.map(function(x){ return x.displayPath; }))).size + '</span>'
            + '<span class=""access-kpi"">Explicit user ACLs: ' + explicitUserAccess.length + '</span>';
        var explicitAlert = byId('user-access-explicit-alert');
        if(explicitUserAccess.length > 0){
            explicitAlert.classList.remove('hide');
            explicitAlert.innerHTML = '<strong>Alert:</strong> this user account has direct ACL entries on ' + explicitUserAccess.length + ' share path(s). Best practice is to delegate via security groups.';
        }else{
            explicitAlert.classList.add('hide');
            explicitAlert.textContent = '';
        }

        var treeRoot = byId('user-access-tree');
        treeRoot.innerHTML = '';
        var userCard = document.createElement('div');
        userCard.className = 'ua-user-card';
        userCard.innerHTML = '<div class=""ua-user-name"">' + escHtml(user.DisplayName || user.Login || user.UserKey || '(user)') + '</div>'
            + '<div class=""ua-user-sub"">Security groups: ' + groups.length + '</div>';
        treeRoot.appendChild(userCard);

        var groupsWrap = document.createElement('div');
        groupsWrap.className = 'ua-groups-wrap';
        if(!groups.length){
            var none = document.createElement('div');
            none.className = 'ua-empty';
            none.textContent = 'No direct groups captured for this user.';
            groupsWrap.appendChild(none);
        }else{
            groups.forEach(function(g, idx){
                var groupLabel = g.GroupName || g.GroupSam || g.GroupDn || '(unknown group)';
                var groupKey = groupIdentityKey(g, idx);
                var groupData = groupAccessMap[groupKey] || { rows: [], summaries: [] };
                var groupRows = groupData.rows || [];
                var groupSummaries = groupData.summaries || [];

                var groupCard = document.createElement('div');
                groupCard.className = 'ua-group-card';
                groupCard.innerHTML = '<div class=""ua-group-head""><div class=""ua-group-title"">' + escHtml(groupLabel) + '</div><div class=""ua-group-badge"">' + groupRows.length + ' ACL match(es)</div></div>';

                if(!groupSummaries.length){
                    var empty = document.createElement('div');
                    empty.className = 'ua-empty';
                    empty.textContent = 'No share ACL rows mapped';
                    groupCard.appendChild(empty);
                }else{
                    var list = document.createElement('ul');
                    list.className = 'ua-path-list';
                    groupSummaries.slice(0, 6).forEach(function(a){
                        var item = document.createElement('li');
                        item.className = 'ua-path-item';
                        item.innerHTML = '<div class=""ua-path-text"">' + escHtml(a.displayPath) + '</div><div class=""ua-path-meta"">' + escHtml((a.accessType || '') + ' ' + (a.rights || '')) + '</div>';
                        list.appendChild(item);
                    });
                    if(groupSummaries.length > 6){
                        var more = document.createElement('li');
                        more.className = 'ua-empty';
                        more.textContent = '... +' + (groupSummaries.length - 6) + ' more';
                        list.appendChild(more);
                    }
                    groupCard.appendChild(list);
                }
                groupsWrap.appendChild(groupCard);
            });
        }
        treeRoot.appendChild(groupsWrap);

        if(explicitUserAccess.length > 0){
            var explicitCard = document.createElement('div');
            explicitCard.className = 'ua-group-card';
            explicitCard.style.borderLeftColor = '#e11d48';
            explicitCard.innerHTML = '<div class=""ua-group-head""><div class=""ua-group-title"">Direct user ACL assignments</div><div class=""ua-group-badge"" style=""background:#ffe4e6;border-color:#fecdd3;color:#9f1239;"">' + explicitUserAccess.length + ' direct entries</div></div>';
            var explicitList = document.createElement('ul');
            explicitList.className = 'ua-path-list';
            explicitUserAccess.slice(0, 8).forEach(function(a){
                var item = document.createElement('li');
                item.className = 'ua-path-item ua-explicit';
                item.innerHTML = '<div class=""ua-path-text"">' + escHtml(a.pathUnc) + '</div><div class=""ua-path-meta"">' + escHtml((a.accessType || '') + ' ' + (a.rights || '')) + '</div>';
                explicitList.appendChild(item);
            });
            if(explicitUserAccess.length > 8){
                var more = document.createElement('li');
                more.className = 'ua-empty';
                more.textContent = '... +' + (explicitUserAccess.length - 8) + ' more';
                explicitList.appendChild(more);
            }
            explicitCard.appendChild(explicitList);
            treeRoot.appendChild(explicitCard);
        }

        var modal = byId('user-access-modal');
        modal.classList.add('open');
        modal.setAttribute('aria-hidden', 'false');
        document.body.classList.add('modal-open');
    }
    function closeUserAccessModal(){
        var modal = byId('user-access-modal');
        modal.classList.remove('open');
        modal.setAttribute('aria-hidden', 'true');
        document.body.classList.remove('modal-open');
    }
    document.querySelectorAll('#tab-users tr.user-row').forEach(function(row){
        row.addEventListener('click', function(ev){
            if(ev.target && ev.target.closest('button')) return;
            var userKey = row.getAttribute('data-user-key') || '';
            if(userKey) renderUserAccessModal(userKey);
        });
    });
    var userAccessClose = byId('user-access-modal-close');
    if(userAccessClose){ userAccessClose.addEventListener('click', closeUserAccessModal); }
    var userAccessRoot = byId('user-access-modal');
    if(userAccessRoot){
        userAccessRoot.addEventListener('click', function(ev){ if(ev.target === userAccessRoot){ closeUserAccessModal(); } });
    }

    var groupFilter = byId('group-filter');
    if(groupFilter){
        groupFilter.addEventListener('input', function(){
            var q = norm(groupFilter.value);
            document.querySelectorAll('#tab-groups details.group-row').forEach(function(section){
                var summary = section.querySelector('summary');
                var hay = summary ? norm(summary.getAttribute('data-filter')) : '';
                section.classList.toggle('hide', !!q && hay.indexOf(q) === -1);
            });
        });
    }
    var groupsExpand = byId('groups-expand');
    if(groupsExpand){ groupsExpand.addEventListener('click', function(){ document.querySelectorAll('#tab-groups details.group-row').forEach(function(x){ x.open = true; }); }); }
    var groupsCollapse = byId('groups-collapse');
    if(groupsCollapse){ groupsCollapse.addEventListener('click', function(){ document.querySelectorAll('#tab-groups details.group-row').forEach(function(x){ x.open = false; }); }); }
    var groupsExportSummary = byId('groups-export-summary');
    if(groupsExportSummary){ groupsExportSummary.addEventListener('click', function(){ downloadCsv('ConnectAudit_AD_Group_Summary.csv', window.__groupSummaryExport || []); }); }
    var groupsExportMembers = byId('groups-export-members');
    if(groupsExportMembers){ groupsExportMembers.addEventListener('click', function(){ downloadCsv('ConnectAudit_AD_Group_Members.csv', window.__groupMembersExport || []); }); }

    function applyFsFilters(){
        var q = norm((byId('shares-filter') || {}).value || '');
        var hideBuiltins = !!(byId('shares-hide-builtins') && byId('shares-hide-builtins').checked);
        var flaggedOnly = !!(byId('shares-flagged-only') && byId('shares-flagged-only').checked);

        document.querySelectorAll('#tab-shares .fs-ace-row').forEach(function(row){
            var builtIn = row.getAttribute('data-built-in') === '1';
            var flagged = row.getAttribute('data-flagged') === '1';
            var visible = (!hideBuiltins || !builtIn) && (!flaggedOnly || flagged);
            row.classList.toggle('hide', !visible);
        });

        document.querySelectorAll('#tab-shares details.fs-share').forEach(function(share){
            var hay = norm(share.getAttribute('data-filter')) + ' ' + norm(share.textContent);
            function updatePath(pathNode){
                var childVisible = false;
                pathNode.querySelectorAll(':scope > .body > details.fs-path').forEach(function(child){
                    if(updatePath(child)) childVisible = true;
                });
                var flaggedPath = pathNode.classList.contains('fs-flagged');
                var selfRows = pathNode.querySelectorAll(':scope > .body > table tbody tr.fs-ace-row:not(.hide)').length > 0;
                var selfVisible = selfRows && (!flaggedOnly || flaggedPath);
                var visible = selfVisible || childVisible;
                pathNode.classList.toggle('hide', !visible);
                return visible;
            }

            var topVisible = false;
            var pathNodes = share.querySelectorAll(':scope > .body > details.fs-path');
            pathNodes.forEach(function(pathNode){
                if(updatePath(pathNode)) topVisible = true;
            });

            // A share with no ACL rows has no path nodes; it stays visible with its capture error
            // and note unless only flagged paths are asked for.
            var hasVisiblePath = topVisible || (pathNodes.length === 0 && !flaggedOnly);
            var textMatch = !q || hay.indexOf(q) !== -1;
            share.classList.toggle('hide', !(hasVisiblePath && textMatch));
        });

        document.querySelectorAll('#tab-shares details.fs-server').forEach(function(server){
            var hay = norm(server.getAttribute('data-filter')) + ' ' + norm(server.textContent);
            var hasVisible = server.querySelectorAll('details.fs-share:not(.hide)').length > 0;
            var textMatch = !q || hay.indexOf(q) !== -1;
            server.classList.toggle('hide', !(hasVisible && textMatch));
        });
    }
    var sharesFilter = byId('shares-filter');
    if(sharesFilter){ sharesFilter.addEventListener('input', applyFsFilters); }
    var fsBuiltIns = byId('shares-hide-builtins');
    if(fsBuiltIns){ fsBuiltIns.addEventListener('change', applyFsFilters); }
    var fsFlaggedOnly = byId('shares-flagged-only');
    if(fsFlaggedOnly){ fsFlaggedOnly.addEventListener('change', applyFsFilters); }
    var sharesExpand = byId('shares-expand');
    if(sharesExpand){ sharesExpand.addEventListener('click', function(){ document.querySelectorAll('#tab-shares details').forEach(function(x){ x.open = true; }); }); }
    var sharesCollapse = byId('shares-collapse');
    if(sharesCollapse){ sharesCollapse.addEventListener('click', function(){ document.querySelectorAll('#tab-shares details').forEach(function(x){ x.open = false; }); }); }
    document.querySelectorAll('.fs-root-flag-btn').forEach(function(btn){
        btn.addEventListener('click', function(ev){
            ev.preventDefault();
            ev.stopPropagation();
            var listId = btn.getAttribute('data-flag-list');
            if(!listId){ return; }
            var list = byId(listId);
            if(!list){ return; }
            list.classList.toggle('hide');
        });
    });
    function unhideFsJumpChain(el){
        var n = el;
        while(n){
            if(n.classList){ n.classList.remove('hide'); }
            if(n.tagName && n.tagName.toLowerCase() === 'details'){ n.open = true; }
            n = n.parentElement;
        }
    }
    document.querySelectorAll('.fs-root-flag-link').forEach(function(btn){
        btn.addEventListener('click', function(ev){
            ev.preventDefault();
            ev.stopPropagation();
            var targetId = btn.getAttribute('data-target-node') || '';
            if(!targetId){ return; }
            var target = byId(targetId);
            if(!target){ return; }
            unhideFsJumpChain(target);
            var server = target.closest('details.fs-server');
            if(server){ server.classList.remove('hide'); server.open = true; }
            var share = target.closest('details.fs-share');
            if(share){ share.classList.remove('hide'); share.open = true; }
            target.classList.add('fs-jump-target');
            window.setTimeout(function(){ target.classList.remove('fs-jump-target'); }, 1400);
            target.scrollIntoView({ behavior:'smooth', block:'center' });
        });
    });
    applyFsFilters();

    var printerFilter = byId('printer-filter');
    if(printerFilter){
        printerFilter.addEventListener('input', function(){
            var q = norm(printerFilter.value);
            document.querySelectorAll('#tab-printers details.printer-server').forEach(function(section){
                var summary = section.querySelector('summary');
                var hay = summary ? norm(summary.getAttribute('data-filter')) : '';
                section.classList.toggle('hide', !!q && hay.indexOf(q) === -1);
            });
        });
    }
    var printersExpand = byId('printers-expand');
    if(printersExpand){ printersExpand.addEventListener('click', function(){ document.querySelectorAll('#tab-printers details.printer-server').forEach(function(x){ x.open = true; }); }); }
    var printersCollapse = byId('printers-collapse');
    if(printersCollapse){ printersCollapse.addEventListener('click', function(){ document.querySelectorAll('#tab-printers details.printer-server').forEach(function(x){ x.open = false; }); }); }
    var printersExport = byId('printers-export');
    if(printersExport){ printersExport.addEventListener('click', function(){ downloadCsv('ConnectAudit_AD_Printers.csv', window.__printersExport || []); }); }
})();");
        // In the access map above, each group's matches are bucketed by share root (the first two
        // UNC segments), access type and rights. A bucket is labelled Inherited only when every
        // row says Yes, and then shows the share root; otherwise it shows its first path as
        // Explicit or Mixed/explicit across N paths. Each group card lists at most six buckets and
        // the direct-ACL card at most eight entries, followed by a '+N more' line.
        sb.WriteLine("</script>");
        // The page ends here. The local functions below serve only the building steps above.
        sb.WriteLine("</body></html>");
        return sb.ToString();

        // Adds the value unless the list already holds it, ignoring case, so the first spelling
        // seen is kept. Adding 'Baseline' and then 'BASELINE' leaves only 'Baseline'.
        static void AddDistinct(List<string> list, string value)
        {
            if (!list.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(value);
            }
        }

        // Builds the key shared by a table row and the access map data. DN wins, then UPN, then
        // login, then display name; each is trimmed, lowercased and prefixed with its source, so
        // DN 'CN=User1,OU=Sales' gives 'dn:cn=user1,ou=sales'. Two users with no DN, UPN or login
        // and the same display name get the same key, and the script's lookup keeps only the later
        // one.
        static string BuildUserKey(string dn, string sam, string upn, string displayName)
        {
            if (!string.IsNullOrWhiteSpace(dn))
            {
                return "dn:" + dn.Trim().ToLowerInvariant();
            }

            if (!string.IsNullOrWhiteSpace(upn))
            {
                return "upn:" + upn.Trim().ToLowerInvariant();
            }

            if (!string.IsNullOrWhiteSpace(sam))
            {
                return "sam:" + sam.Trim().ToLowerInvariant();
            }

            // Reached only when DN, UPN and login are all blank or whitespace. The null coalescing
            // guards a null display name before Trim.
            return "name:" + (displayName ?? "").Trim().ToLowerInvariant();
        }
    }
}

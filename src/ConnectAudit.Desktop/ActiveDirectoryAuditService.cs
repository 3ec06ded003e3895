/*
 * Runs a domain audit on a domain controller and stores the results in a local database. It first
 * checks through WMI and LDAP that the machine can run the audit. It then reads users and their
 * group memberships, the groups those memberships name, the policy links on the users' OUs and the
 * security-filtering principals of those policies, and the shares, folder ACLs and shared printers
 * of every enabled server computer. Every stage writes its rows through AdAuditRepository under
 * one run id opened by BeginRun, and every exit closes that run as Completed, Cancelled or Failed.
 * Later stages depend on earlier ones: groups come only from users' memberOf values, and the OUs
 * checked for policy links come only from collected users' DNs. A separate entry point lists all
 * organizational units into OuDiscoveryRepository under its own run.
 */
using System.Globalization;
using System.IO;
using ConnectAudit.Storage;
using System.DirectoryServices;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectAudit.Desktop;

internal static class ActiveDirectoryAuditService
{
    /// <summary>
    /// CollectGpoSecurityFilterLinks counts any rule whose ObjectType equals this GUID as
    /// qualifying, even when the rule grants no read or control right.
    /// </summary>
    private static readonly Guid ApplyGroupPolicyGuid = new("edacfd8f-ffb3-11d1-b41d-00a0c968f939");

    /// <summary>
    /// Result of DetectCapability. DomainRole is -1 when the role could not be read or the check
    /// threw. HasActiveDirectoryModule mirrors IsAvailable in every value built here.
    /// </summary>
    internal sealed record Capability(bool IsAvailable, string Message, int DomainRole, bool HasActiveDirectoryModule);
    /// <summary>
    /// Limits the folder walk in CollectAclRows. MaxSubfolderDepth is how many levels below the
    /// share root get ACL rows, and MaxSubfoldersPerShare caps how many subfolder entries are
    /// counted for one share.
    /// </summary>
    internal sealed record ShareScanOptions(int MaxSubfolderDepth, int MaxSubfoldersPerShare)
    {
        /// <summary>
        /// Used when callers pass no options: three levels and 300 subfolders per share.
        /// </summary>
        internal static ShareScanOptions Default { get; } = new(3, 300);
        /// <summary>
        /// Clamps caller values into range before use, so a depth of 20 becomes 8 and a per-share
        /// cap of 0 becomes 1. Depth 0 means only the share root gets ACL rows.
        /// </summary>
        internal ShareScanOptions Normalize() => new(Math.Clamp(MaxSubfolderDepth, 0, 8), Math.Clamp(MaxSubfoldersPerShare, 1, 5000));
    }

    /// <summary>
    /// Reports the audit as available only when WMI gives a domain role of 4 or higher and RootDSE
    /// returns a defaultNamingContext. Any exception from the role query becomes an unavailable
    /// result with role -1 instead of propagating.
    /// </summary>
    internal static Capability DetectCapability()
    {
        try
        {
            var role = GetDomainRole();
            var isDomainController = role >= 4;
            var hasLdapAccess = HasLdapAccess();
            if (isDomainController && hasLdapAccess)
            {
                return new Capability(
                    IsAvailable: true,
                    Message: "Active Directory detected (domain controller + LDAP access).",
                    DomainRole: role,
                    HasActiveDirectoryModule: true);
            }

            // When both checks fail, the not-a-domain-controller reason is reported because the
            // role is tested first.
            var reason = isDomainController ? "Cannot query LDAP RootDSE." : "This computer is not a domain controller.";
            return new Capability(
                IsAvailable: false,
                Message: $"AD audit unavailable: {reason}",
                DomainRole: role,
                HasActiveDirectoryModule: false);
        }
        catch
        {
            return new Capability(false, "Active Directory check failed. AD tab hidden.", -1, false);
        }
    }

    /// <summary>
    /// Counts returned to the caller. ShareCount includes only shares whose folder walk finished,
    /// not the per-server '(scan error)' rows.
    /// </summary>
    internal sealed record RunSummary(long RunId, int UserCount, int GroupCount, int ShareCount, int PrinterCount);

    /// <summary>
    /// Moves the blocking LDAP, WMI and file-system work onto a thread-pool thread. The token goes
    /// both to Task.Run and into the work, so a cancel is seen whether it comes before the start or
    /// during the run.
    /// </summary>
    internal static async Task<RunSummary> RunAuditAsync(
        string databasePath,
        IReadOnlyList<string>? scopeOuDns,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        ShareScanOptions? shareScanOptions = null)
        => await Task.Run(() =>
        {
            return RunAuditSync(databasePath, scopeOuDns, progress, cancellationToken, shareScanOptions);
        }, cancellationToken);

    /// <summary>
    /// Stages run in a fixed order, and each one writes its rows before the next starts. A cancel
    /// or failure midway therefore leaves the earlier stages' rows stored under a run marked
    /// Cancelled or Failed.
    /// </summary>
    private static RunSummary RunAuditSync(
        string databasePath,
        IReadOnlyList<string>? scopeOuDns,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        ShareScanOptions? shareScanOptions)
    {
        // Options are normalized before any work, so the later loops never see a negative depth or
        // a zero cap.
        var scan = (shareScanOptions ?? ShareScanOptions.Default).Normalize();
        // Capability is checked again here, so a direct call on a machine that is not a domain
        // controller throws InvalidOperationException before any run row exists.
        var capability = DetectCapability();
        if (!capability.IsAvailable)
        {
            throw new InvalidOperationException(capability.Message);
        }

        // The naming context is read before BeginRun. If it cannot be resolved, the exception
        // escapes without a run record.
        var domainNc = GetDefaultNamingContext();
        // The label records only how many OUs were chosen, for example 'Scope=OUs:3', not their
        // names. A null or empty list means the whole domain.
        var scopeLabel = scopeOuDns is { Count: > 0 }
            ? $"Scope=OUs:{scopeOuDns.Count}"
            : "Scope=Domain";
        // From here on, every exit goes through CompleteRun, either at the end of the try or in
        // one of the catch blocks.
        var runId = AdAuditRepository.BeginRun(databasePath, domainNc, scopeLabel);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("AD audit: collecting users...");
            var users = new List<AdAuditRepository.AdUserInsert>();
            var memberships = new List<AdAuditRepository.AdUserMembershipInsert>();
            var groupDns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var root = new DirectoryEntry($"LDAP://{domainNc}"))
            using (var searcher = new DirectorySearcher(root))
            {
                // A paged search lets FindAll return more rows than one server response allows, by
                // fetching pages of 1000 as the loop advances.
                searcher.PageSize = 1000;
                // objectCategory=person together with objectClass=user selects user accounts and
                // leaves out computer objects, which also carry objectClass user.
                searcher.Filter = "(&(objectCategory=person)(objectClass=user))";
                searcher.PropertiesToLoad.Add("distinguishedName");
                searcher.PropertiesToLoad.Add("sAMAccountName");
                searcher.PropertiesToLoad.Add("displayName");
                searcher.PropertiesToLoad.Add("userPrincipalName");
                searcher.PropertiesToLoad.Add("userAccountControl");
                searcher.PropertiesToLoad.Add("memberOf");
                // Counts every returned row, including rows later skipped, so progress reflects
                // LDAP reading rather than users kept. A progress message goes out every 400 rows.
                var ldapRows = 0;
                using var userResults = searcher.FindAll();
                foreach (SearchResult row in userResults)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ldapRows++;
                    if (ldapRows % 400 == 0)
                    {
                        progress?.Report($"AD audit: indexing users… ({ldapRows} LDAP rows read)");
                    }
                    var dn = GetProperty(row, "distinguishedName");
                    if (string.IsNullOrWhiteSpace(dn))
                    {
                        continue;
                    }

                    // Gives the nearest OU name, for example 'Sales' for
                    // 'CN=User1,OU=Sales,OU=Staff,DC=corp,DC=local'. It is null when the DN has no
                    // OU component.
                    var leafOu = GetLeafOuNameFromDn(dn);
                    // With an OU scope, only users at or under one of the given OUs are kept, and
                    // users in a 'Disabled' OU are still included. Without a scope, every user
                    // whose nearest OU is named 'Disabled' is dropped.
                    if (scopeOuDns is { Count: > 0 })
                    {
                        if (!IsDnUnderAnyOu(dn, scopeOuDns))
                        {
                            continue;
                        }
                    }
                    else if (string.Equals(leafOu, "Disabled", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var samAccountName = GetProperty(row, "sAMAccountName");
                    var displayName = GetProperty(row, "displayName");
                    var upn = GetProperty(row, "userPrincipalName");
                    var uac = GetIntProperty(row, "userAccountControl");
                    // A set 0x0002 bit in userAccountControl marks the user as not enabled. A
                    // missing attribute reads as 0, so such a user counts as enabled.
                    var isEnabled = (uac & 0x0002) == 0;
                    users.Add(new AdAuditRepository.AdUserInsert(samAccountName, upn, displayName, dn, leafOu, isEnabled));
                    // Each memberOf value becomes a membership row. Its group DN goes into the
                    // case-insensitive set, so each group is read only once later, however many
                    // users list it.
                    foreach (var m in GetMultiProperty(row, "memberOf"))
                    {
                        if (string.IsNullOrWhiteSpace(m))
                        {
                            continue;
                        }

                        memberships.Add(new AdAuditRepository.AdUserMembershipInsert(dn, m));
                        groupDns.Add(m);
                    }
                }
            }
            // Users and memberships are written only after the whole search finishes, so a cancel
            // during the search stores none of them.
            AdAuditRepository.InsertUsers(databasePath, runId, users);
            AdAuditRepository.InsertUserMemberships(databasePath, runId, memberships);

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("AD audit: collecting groups...");
            var groups = new List<AdAuditRepository.AdGroupInsert>();
            var members = new List<AdAuditRepository.AdGroupMemberInsert>();
            // Only groups named in kept users' memberOf values are read. Sorting makes the insert
            // order stable from run to run.
            foreach (var groupDn in groupDns.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Each group is bound on its own. Any read error skips that group and all its
                    // member rows without failing the run.
                    // A '/' in a DN separates path parts in an LDAP path, so it is escaped.
                    using var gEntry = new DirectoryEntry($"LDAP://{groupDn.Replace("/", "\\/")}");
                    var name = AsString(gEntry.Properties["name"]?.Value);
                    var sam = AsString(gEntry.Properties["sAMAccountName"]?.Value);
                    var groupType = AsLong(gEntry.Properties["groupType"]?.Value);
                    // groupType can arrive as a boxed integer or a large-integer object, so AsLong
                    // normalizes it before the bits are decoded.
                    var (category, scope) = DecodeGroupType(groupType);
                    groups.Add(new AdAuditRepository.AdGroupInsert(groupDn, sam, name, category, scope));
                    // Members come from the bound group entry, so this lists all members, not only
                    // users inside the audit scope.
                    foreach (var member in ReadAllGroupMembers(gEntry))
                    {
                        var memberDn = AsString(member);
                        if (string.IsNullOrWhiteSpace(memberDn))
                        {
                            continue;
                        }
                        // ExtractCn gives the first CN= value as the display name.
                        // GuessObjectClassFromDn marks only DNs containing 'OU=Domain Controllers'
                        // as computer and everything else as unknown.
                        members.Add(new AdAuditRepository.AdGroupMemberInsert(groupDn, memberDn, ExtractCn(memberDn), GuessObjectClassFromDn(memberDn)));
                    }
                }
                catch
                {
                    // skip groups that can't be read at this moment
                }
            }
            AdAuditRepository.InsertGroups(databasePath, runId, groups);
            AdAuditRepository.InsertGroupMembers(databasePath, runId, members);

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("AD audit: collecting OU-linked GPOs...");
            // Policy links are read only for the OUs that hold collected users, so OUs without
            // kept users are never examined.
            var ouGpoLinks = CollectOuGpoLinks(users, cancellationToken);
            AdAuditRepository.InsertOuGpoLinks(databasePath, runId, ouGpoLinks);

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("AD audit: collecting GPO security filtering principals...");
            // Security filtering is read once for each distinct policy DN found among those links.
            var gpoSecurityFilters = CollectGpoSecurityFilterLinks(ouGpoLinks, cancellationToken);
            AdAuditRepository.InsertGpoSecurityFilterLinks(databasePath, runId, gpoSecurityFilters);

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("AD audit: collecting servers, shares, and printers...");
            var printers = new List<AdAuditRepository.AdPrinterInsert>();
            var shareCount = 0;
            // Servers are enumerated lazily from LDAP. Each server gets its share scan and then
            // its printer scan before the next server is read.
            foreach (var server in EnumerateServerComputers(domainNc))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Share rows are written per server inside CollectSharesForServer. Printer rows
                // collect in memory and are inserted once, after all servers.
                shareCount += CollectSharesForServer(databasePath, runId, server, cancellationToken, scan);
                CollectPrintersForServer(runId, server, printers, cancellationToken);
            }
            AdAuditRepository.InsertPrinters(databasePath, runId, printers);

            // The summary text is stored with the run, for example 'Users=120, Memberships=340,
            // ..., Printers=4 · Scope=Domain'.
            var summary = $"Users={users.Count}, Memberships={memberships.Count}, Groups={groups.Count}, GroupMembers={members.Count}, OuGpoLinks={ouGpoLinks.Count}, GpoSecurityFilters={gpoSecurityFilters.Count}, Shares={shareCount}, Printers={printers.Count}";
            AdAuditRepository.CompleteRun(databasePath, runId, "Completed", summary + " · " + scopeLabel);
            return new RunSummary(runId, users.Count, groups.Count, shareCount, printers.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded separately from failure. The exception is rethrown so the
            // awaiting caller still sees it.
            AdAuditRepository.CompleteRun(databasePath, runId, "Cancelled", "Cancelled by user.");
            throw;
        }
        catch (Exception ex)
        {
            // Any other error stores its message as the run summary and is rethrown unchanged.
            AdAuditRepository.CompleteRun(databasePath, runId, "Failed", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Builds the report HTML from the rows stored for the given run, not from live directory data.
    /// </summary>
    internal static string BuildReportHtmlFromDatabase(string databasePath, long runId)
        => AdAuditRepository.BuildHtml(databasePath, runId);

    /// <summary>
    /// Runs the OU listing on a thread-pool thread and returns the number of OUs stored.
    /// </summary>
    internal static Task<int> ScanOrganizationalUnitsAsync(string databasePath, IProgress<string>? progress, CancellationToken cancellationToken)
        => Task.Run(() => ScanOrganizationalUnits(databasePath, progress, cancellationToken), cancellationToken);

    private static int ScanOrganizationalUnits(string databasePath, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var capability = DetectCapability();
        if (!capability.IsAvailable)
        {
            throw new InvalidOperationException(capability.Message);
        }

        // Makes sure the database exists before OuDiscoveryRepository starts writing a run.
        AuditDatabase.EnsureCreated(databasePath);
        var domainNc = GetDefaultNamingContext();
        var ouRepository = new OuDiscoveryRepository(databasePath);
        // OU rows are inserted one at a time as the search yields them, unlike the audit. A cancel
        // keeps every OU found so far, and CompleteRun records that count.
        var ouRunId = ouRepository.BeginRun();
        var found = 0;
        try
        {
            progress?.Report("Scanning organizational units...");
            using var root = new DirectoryEntry($"LDAP://{domainNc}");
            // A subtree search from the domain root returns OUs at every nesting level, each as
            // its own row.
            using var searcher = new DirectorySearcher(root)
            {
                PageSize = 1000,
                SearchScope = SearchScope.Subtree,
                Filter = "(objectCategory=organizationalUnit)"
            };
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("name");

            using var ouResults = searcher.FindAll();
            foreach (SearchResult result in ouResults)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var dn = GetProperty(result, "distinguishedName");
                if (string.IsNullOrWhiteSpace(dn))
                {
                    continue;
                }
                var name = GetProperty(result, "name");
                ouRepository.InsertOu(ouRunId, dn, name);
                found++;
                // Progress is reported for the first OU and then every 75th, for example at 1, 75
                // and 150.
                if (found == 1 || found % 75 == 0)
                {
                    progress?.Report($"Scanning organizational units… ({found} found so far)");
                }
            }

            ouRepository.CompleteRun(ouRunId, "Completed", found, null);
            progress?.Report($"Found {found} organizational unit(s).");
            return found;
        }
        catch (OperationCanceledException)
        {
            ouRepository.CompleteRun(ouRunId, "Cancelled", found, "Cancelled.");
            throw;
        }
        catch (Exception ex)
        {
            ouRepository.CompleteRun(ouRunId, "Failed", found, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// A DN matches when it equals a listed OU DN or ends with a comma followed by it. The
    /// comparison ignores case and trims the OU, and blank list entries are ignored.
    /// </summary>
    private static bool IsDnUnderAnyOu(string objectDn, IReadOnlyList<string> ouDns)
    {
        foreach (var ou in ouDns)
        {
            if (string.IsNullOrWhiteSpace(ou))
            {
                continue;
            }
            var normalized = ou.Trim();
            if (objectDn.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The leading comma forces a whole-component match. 'CN=U,OU=Sales,DC=x' matches
            // 'OU=Sales,DC=x' but not 'OU=ales,DC=x'.
            if (objectDn.EndsWith("," + normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Derives the OU set from user DNs and reads each OU's gPLink attribute. It adds one row per
    /// parsed link, in the order the links appear in the attribute.
    /// </summary>
    private static List<AdAuditRepository.AdOuGpoLinkInsert> CollectOuGpoLinks(
        IReadOnlyList<AdAuditRepository.AdUserInsert> users,
        CancellationToken cancellationToken)
    {
        // Each user DN is cut back to its first OU component, so users in the same OU collapse
        // into one DN after the case-insensitive Distinct.
        var ouDistinguishedNames = users
            .Select(u => GetImmediateOuDnFromUserDn(u.DistinguishedName))
            .Where(dn => !string.IsNullOrWhiteSpace(dn))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var rows = new List<AdAuditRepository.AdOuGpoLinkInsert>();
        // Display names are cached per policy DN, so a policy linked to several OUs is looked up
        // only once per call.
        var gpoDisplayCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var ouDn in ouDistinguishedNames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var ouEntry = new DirectoryEntry($"LDAP://{ouDn.Replace("/", "\\/")}");
                var gpLink = AsString(ouEntry.Properties["gPLink"]?.Value);
                // OUs with no gPLink value produce no rows.
                if (string.IsNullOrWhiteSpace(gpLink))
                {
                    continue;
                }

                var leafOu = GetLeafOuNameFromDn(ouDn) ?? "";
                // LinkOrder counts from 1 over the entries ParseGpLinkEntries yields. Malformed
                // entries it skips do not take a number.
                var order = 0;
                foreach (var entry in ParseGpLinkEntries(gpLink))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    order++;
                    if (!gpoDisplayCache.TryGetValue(entry.GpoDn, out var gpoName))
                    {
                        gpoName = ResolveGpoDisplayName(entry.GpoDn);
                        gpoDisplayCache[entry.GpoDn] = gpoName;
                    }

                    rows.Add(new AdAuditRepository.AdOuGpoLinkInsert(
                        OuDistinguishedName: ouDn,
                        OuName: leafOu,
                        GpoDistinguishedName: entry.GpoDn,
                        GpoDisplayName: gpoName,
                        LinkOrder: order,
                        IsEnforced: entry.IsEnforced));
                }
            }
            catch
            {
                // skip OU when attributes can't be read
            }
        }

        return rows;
    }

    private static IEnumerable<(string GpoDn, bool IsEnabled, bool IsEnforced)> ParseGpLinkEntries(string gpLink)
    {
        var index = 0;
        while (index < gpLink.Length)
        {
            var start = gpLink.IndexOf('[', index);
            if (start < 0)
            {
                yield break;
            }

            var end = gpLink.IndexOf(']', start + 1);
            if (end < 0)
            {
                yield break;
            }

            var token = gpLink.Substring(start + 1, end - start - 1);
            index = end + 1;
            // The last semicolon splits the DN from the flags, so semicolons inside the DN are
            // kept. A token with no semicolon, or one that starts with a semicolon, is skipped.
            var semicolon = token.LastIndexOf(';');
            if (semicolon <= 0)
            {
                continue;
            }

            var dnPart = token[..semicolon];
            var flagsPart = token[(semicolon + 1)..];
            if (!dnPart.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var gpoDn = dnPart["LDAP://".Length..].Trim();
            if (string.IsNullOrWhiteSpace(gpoDn))
            {
                continue;
            }

            // Unparsable flags leave 0, which reads as enabled and not enforced. Bit 1 marks a
            // disabled link and bit 2 an enforced one, so flags of 2 count as enabled and enforced.
            int.TryParse(flagsPart, out var flags);
            var isEnabled = (flags & 1) == 0;
            var isEnforced = (flags & 2) != 0;
            yield return (gpoDn, isEnabled, isEnforced);
        }
    }

    /// <summary>
    /// Falls back from displayName to name to the DN itself, and returns the DN on any bind or read
    /// error. For DNs from ParseGpLinkEntries the result is therefore never blank.
    /// </summary>
    private static string ResolveGpoDisplayName(string gpoDn)
    {
        try
        {
            using var gpoEntry = new DirectoryEntry($"LDAP://{gpoDn}");
            var displayName = AsString(gpoEntry.Properties["displayName"]?.Value);
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }

            var name = AsString(gpoEntry.Properties["name"]?.Value);
            return string.IsNullOrWhiteSpace(name) ? gpoDn : name;
        }
        catch
        {
            return gpoDn;
        }
    }

    /// <summary>
    /// For each distinct linked policy, reads the policy's security descriptor. It adds one row per
    /// account holding a qualifying explicit Allow rule, sorted by name, and resolves the policy
    /// name again with the same fallback as ResolveGpoDisplayName.
    /// </summary>
    private static List<AdAuditRepository.AdGpoSecurityFilterInsert> CollectGpoSecurityFilterLinks(
        IReadOnlyList<AdAuditRepository.AdOuGpoLinkInsert> ouGpoLinks,
        CancellationToken cancellationToken)
    {
        var distinctGpoDns = ouGpoLinks
            .Select(x => x.GpoDistinguishedName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var rows = new List<AdAuditRepository.AdGpoSecurityFilterInsert>();
        foreach (var gpoDn in distinctGpoDns)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(gpoDn))
            {
                continue;
            }

            try
            {
                using var entry = new DirectoryEntry($"LDAP://{gpoDn}");
                var gpoName = AsString(entry.Properties["displayName"]?.Value);
                if (string.IsNullOrWhiteSpace(gpoName))
                {
                    gpoName = AsString(entry.Properties["name"]?.Value);
                }
                if (string.IsNullOrWhiteSpace(gpoName))
                {
                    gpoName = gpoDn;
                }

                AuthorizationRuleCollection accessRules;
                try
                {
                    // Identities are requested as NTAccount names so they can be stored as text
                    // and filtered by prefix.
                    accessRules = entry.ObjectSecurity.GetAccessRules(
                        includeExplicit: true,
                        includeInherited: true,
                        typeof(NTAccount));
                }
                catch
                {
                    // If the rules cannot be read, this policy produces no rows and the loop moves
                    // on. Bind errors are handled by the outer catch.
                    continue;
                }

                // The set removes duplicates when one account has several qualifying rules. For
                // example, a read rule plus an ApplyGroupPolicyGuid rule give one row.
                var principals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var rule in accessRules.OfType<ActiveDirectoryAccessRule>())
                {
                    // Only explicit Allow rules whose identity is an NTAccount count. Deny rules
                    // and inherited rules are ignored.
                    if (rule.AccessControlType != AccessControlType.Allow ||
                        rule.IdentityReference is not NTAccount account ||
                        rule.IsInherited)
                    {
                        continue;
                    }

                    var rights = rule.ActiveDirectoryRights;
                    // A rule qualifies when its ObjectType is ApplyGroupPolicyGuid, when its
                    // rights include any read or list bit, or when they include GenericAll or
                    // WriteDacl.
                    var appliesGpo = rule.ObjectType == ApplyGroupPolicyGuid;
                    var hasRead = (rights & ActiveDirectoryRights.GenericRead) != 0 ||
                        (rights & ActiveDirectoryRights.ReadControl) != 0 ||
                        (rights & ActiveDirectoryRights.ReadProperty) != 0 ||
                        (rights & ActiveDirectoryRights.ListChildren) != 0 ||
                        (rights & ActiveDirectoryRights.ListObject) != 0;
                    var hasControl = (rights & ActiveDirectoryRights.GenericAll) != 0 ||
                        (rights & ActiveDirectoryRights.WriteDacl) != 0;

                    if (!appliesGpo && !hasRead && !hasControl)
                    {
                        continue;
                    }

                    var principal = account.Value?.Trim();
                    if (string.IsNullOrWhiteSpace(principal))
                    {
                        continue;
                    }

                    // Skip built-in principals that are not AD security-filtering principals
                    if (principal.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase) ||
                        principal.StartsWith(@"BUILTIN\", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    principals.Add(principal);
                }

                foreach (var principal in principals.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    rows.Add(new AdAuditRepository.AdGpoSecurityFilterInsert(gpoDn, gpoName, principal));
                }
            }
            catch
            {
                // skip GPO when security descriptor cannot be read
            }
        }

        return rows;
    }

    /// <summary>
    /// Returns the DN suffix that starts at the first 'OU='. For example,
    /// 'CN=User1,OU=Sales,OU=Staff,DC=corp,DC=local' gives 'OU=Sales,OU=Staff,DC=corp,DC=local'. A
    /// user with no OU component returns null and is left out of link collection.
    /// </summary>
    private static string? GetImmediateOuDnFromUserDn(string? userDn)
    {
        if (string.IsNullOrWhiteSpace(userDn))
        {
            return null;
        }
        var ouIndex = userDn.IndexOf("OU=", StringComparison.OrdinalIgnoreCase);
        if (ouIndex < 0)
        {
            return null;
        }
        return userDn[ouIndex..].Trim();
    }

    /// <summary>
    /// Reads DomainRole from the first Win32_ComputerSystem instance that has one, and returns -1
    /// when none does. WMI errors propagate to DetectCapability, which turns them into role -1.
    /// </summary>
    private static int GetDomainRole()
    {
        using var searcher = new ManagementObjectSearcher("SELECT DomainRole FROM Win32_ComputerSystem");
        foreach (ManagementObject item in searcher.Get())
        {
            if (item["DomainRole"] is not null)
            {
                return Convert.ToInt32(item["DomainRole"], CultureInfo.InvariantCulture);
            }
        }

        return -1;
    }

    /// <summary>
    /// Binding RootDSE and reading defaultNamingContext serves as the LDAP probe. Any exception
    /// means no access.
    /// </summary>
    private static bool HasLdapAccess()
    {
        try
        {
            using var rootDse = new DirectoryEntry("LDAP://RootDSE");
            var dnc = AsString(rootDse.Properties["defaultNamingContext"]?.Value);
            return !string.IsNullOrWhiteSpace(dnc);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Does the same read as HasLdapAccess but throws instead of returning false, because every
    /// search root is built from this value.
    /// </summary>
    private static string GetDefaultNamingContext()
    {
        using var rootDse = new DirectoryEntry("LDAP://RootDSE");
        var dnc = AsString(rootDse.Properties["defaultNamingContext"]?.Value);
        if (string.IsNullOrWhiteSpace(dnc))
        {
            throw new InvalidOperationException("Could not resolve defaultNamingContext from LDAP RootDSE.");
        }

        return dnc;
    }

    /// <summary>
    /// This is an iterator, so the LDAP search runs only when the caller starts enumerating. The
    /// entry, searcher and results are disposed when enumeration ends or the caller stops early,
    /// for example on cancellation.
    /// </summary>
    private static IEnumerable<string> EnumerateServerComputers(string domainNc)
    {
        using var root = new DirectoryEntry($"LDAP://{domainNc}");
        using var searcher = new DirectorySearcher(root)
        {
            PageSize = 1000,
            Filter = "(&(objectCategory=computer)(|(operatingSystem=*Windows Server*)(operatingSystem=*Hyper-V*)(operatingSystem=*Azure Stack HCI*)))"
        };
        searcher.PropertiesToLoad.Add("dNSHostName");
        searcher.PropertiesToLoad.Add("name");
        searcher.PropertiesToLoad.Add("userAccountControl");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var results = searcher.FindAll();
        foreach (SearchResult result in results)
        {
            var uac = GetIntProperty(result, "userAccountControl");
            // Computers with bit 0x0002 set in userAccountControl are skipped. This is the same
            // test that marks users as not enabled.
            if ((uac & 0x0002) != 0)
            {
                continue;
            }

            var hostName = GetProperty(result, "dNSHostName");
            var cnName = GetProperty(result, "name");
            // The DNS host name is preferred for remote connections, with the short name as
            // fallback. Case-insensitive duplicates are yielded only once.
            var server = string.IsNullOrWhiteSpace(hostName) ? cnName : hostName;
            if (string.IsNullOrWhiteSpace(server) || !seen.Add(server))
            {
                continue;
            }

            yield return server;
        }
    }

    /// <summary>Adds file share and ACL rows for one server; returns the number of shares recorded.</summary>
    private static int CollectSharesForServer(
        string databasePath,
        long runId,
        string server,
        CancellationToken cancellationToken,
        ShareScanOptions scanOptions)
    {
        // Any exception is recorded as one '(scan error)' share row and does not propagate,
        // including cancellation raised inside this loop. The caller's next cancellation check
        // then stops the run.
        var shareCount = 0;
        try
        {
            var scope = new ManagementScope($@"\\{server}\root\cimv2");
            // Connects to the server's root\cimv2 namespace with the current credentials. An
            // unreachable server throws here and lands in the catch.
            scope.Connect();
            // Only shares whose WMI Type is 0 are returned. Names that still match administrative
            // patterns are dropped by IsExcludedSmbShare.
            var query = new ObjectQuery("SELECT Name, Path, Type FROM Win32_Share WHERE Type = 0");
            using var searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject share in searcher.Get())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = AsString(share["Name"]) ?? "";
                if (IsExcludedSmbShare(name))
                {
                    continue;
                }

                var localPath = AsString(share["Path"]);
                var shareRow = new AdAuditRepository.AdFileShareInsert(server, name, localPath, CaptureError: null);
                // The share row is inserted first because its returned id is stored on every ACL
                // row for this share.
                var shareId = AdAuditRepository.InsertFileShare(databasePath, runId, shareRow);

                var aclRows = CollectAclRows(server, name, shareId, cancellationToken, scanOptions);
                // ACL rows are written per share, so the rows of shares finished before an error
                // stay stored.
                AdAuditRepository.InsertFileShareAcls(databasePath, runId, aclRows);
                shareCount++;
            }
        }
        catch (Exception ex)
        {
            // The error row uses the placeholder name '(scan error)' with the exception text and
            // is not counted in the return value.
            AdAuditRepository.InsertFileShare(
                databasePath,
                runId,
                new AdAuditRepository.AdFileShareInsert(server, "(scan error)", null, ex.Message));
        }

        return shareCount;
    }

    /// <summary>
    /// Records the share root's ACL, then walks subfolders breadth-first through a queue. With
    /// depth 2 and a cap of 300, folders /a and /a/b get rows but /a/b/c does not, and at most 300
    /// subfolder entries are examined.
    /// </summary>
    private static List<AdAuditRepository.AdFileShareAclInsert> CollectAclRows(
        string server,
        string shareName,
        long fileShareId,
        CancellationToken cancellationToken,
        ShareScanOptions scanOptions)
    {
        var rows = new List<AdAuditRepository.AdFileShareAclInsert>();
        var uncRoot = $@"\\{server}\{shareName}";
        // The root ACL is read through the UNC share path, so it reflects the folder behind the
        // share rather than the share-level permissions.
        CollectAclForPath(fileShareId, "ShareRoot", "/", uncRoot, rows);

        var maxDepth = scanOptions.MaxSubfolderDepth;
        var maxPerShare = scanOptions.MaxSubfoldersPerShare;
        var queue = new Queue<(string FullPath, string RelPath, int Depth)>();
        queue.Enqueue((uncRoot, "/", 0));
        var processed = 0;

        // The cap is checked both here and inside the child loop, so the walk stops as soon as the
        // cap is reached instead of finishing the current folder.
        while (queue.Count > 0 && processed < maxPerShare)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (fullPath, relPath, depth) = queue.Dequeue();

            try
            {
                foreach (var child in Directory.EnumerateDirectories(fullPath))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var childDepth = depth + 1;
                    // Children deeper than the limit are skipped before counting. With depth 0, no
                    // subfolder is ever recorded, though the root is still listed once.
                    if (childDepth > maxDepth)
                    {
                        continue;
                    }

                    // The counter rises before the blank-name check, so a skipped child still
                    // counts toward the cap.
                    processed++;
                    var leafName = Path.GetFileName(child);
                    if (string.IsNullOrWhiteSpace(leafName))
                    {
                        continue;
                    }

                    // Relative paths use forward slashes and start at '/', for example '/Finance'
                    // and then '/Finance/Reports'.
                    var childRel = relPath == "/" ? "/" + leafName : relPath + "/" + leafName;
                    CollectAclForPath(fileShareId, "Subfolder", childRel, child, rows);

                    // Folders at the depth limit get ACL rows but are not queued, so their
                    // contents are never listed.
                    if (childDepth < maxDepth)
                    {
                        queue.Enqueue((child, childRel, childDepth));
                    }

                    if (processed >= maxPerShare)
                    {
                        break;
                    }
                }
            }
            catch
            {
                // skip folders that cannot be listed
            }
        }

        return rows;
    }

    /// <summary>
    /// Adds one row per access rule on the folder, explicit and inherited, with the type and rights
    /// stored as enum text. If the ACL cannot be read, a single row with identity '(acl capture
    /// error)' and the exception message in Rights marks the folder instead.
    /// </summary>
    private static void CollectAclForPath(
        long fileShareId,
        string pathType,
        string relPath,
        string fullPath,
        ICollection<AdAuditRepository.AdFileShareAclInsert> rows)
    {
        try
        {
            var di = new DirectoryInfo(fullPath);
            var sec = di.GetAccessControl();
            var rules = sec.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(NTAccount));
            foreach (FileSystemAccessRule rule in rules)
            {
                rows.Add(new AdAuditRepository.AdFileShareAclInsert(
                    fileShareId,
                    pathType,
                    relPath,
                    rule.IdentityReference?.Value,
                    rule.AccessControlType.ToString(),
                    rule.FileSystemRights.ToString(),
                    rule.IsInherited));
            }
        }
        catch (Exception ex)
        {
            rows.Add(new AdAuditRepository.AdFileShareAclInsert(
                fileShareId,
                pathType,
                relPath,
                Principal: "(acl capture error)",
                AccessType: "Error",
                Rights: ex.Message,
                IsInherited: false));
        }
    }

    /// <summary>
    /// Queries the server's shared printers over WMI and adds one row for each. Any error,
    /// including cancellation raised inside the loop, becomes a '(scan error)' row with the message
    /// and is not rethrown.
    /// </summary>
    private static void CollectPrintersForServer(
        long runId,
        string server,
        ICollection<AdAuditRepository.AdPrinterInsert> rows,
        CancellationToken cancellationToken)
    {
        try
        {
            var scope = new ManagementScope($@"\\{server}\root\cimv2");
            scope.Connect();
            var query = new ObjectQuery("SELECT Name, ShareName, DriverName, PortName, PrinterStatus, Location, Shared FROM Win32_Printer WHERE Shared = TRUE");
            using var searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject printer in searcher.Get())
            {
                cancellationToken.ThrowIfCancellationRequested();
                rows.Add(new AdAuditRepository.AdPrinterInsert(
                    server,
                    AsString(printer["Name"]),
                    AsString(printer["ShareName"]),
                    AsString(printer["DriverName"]),
                    AsString(printer["PortName"]),
                    PrinterStatusLabel(AsInt(printer["PrinterStatus"])),
                    AsString(printer["Location"]),
                    null));
            }
        }
        catch (Exception ex)
        {
            rows.Add(new AdAuditRepository.AdPrinterInsert(server, "(scan error)", null, null, null, null, null, ex.Message));
        }
    }

    /// <summary>
    /// Treats blank names, two-character drive shares such as 'C$', and a fixed list of system
    /// share names as excluded, ignoring case. For example, 'D$' and 'admin$' are excluded while
    /// 'Data$' is kept.
    /// </summary>
    private static bool IsExcludedSmbShare(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        if (name.Length == 2 && char.IsLetter(name[0]) && name[1] == '$')
        {
            return true;
        }

        return name.Equals("ADMIN$", StringComparison.OrdinalIgnoreCase)
            || name.Equals("IPC$", StringComparison.OrdinalIgnoreCase)
            || name.Equals("PRINT$", StringComparison.OrdinalIgnoreCase)
            || name.Equals("FAX$", StringComparison.OrdinalIgnoreCase)
            || name.Equals("WSDPrintHelper", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps codes 1 to 7 to text. Any other value, including 0, becomes 'Status n'.
    /// </summary>
    private static string PrinterStatusLabel(int printerStatus)
        => printerStatus switch
        {
            1 => "Other",
            2 => "Unknown",
            3 => "Idle",
            4 => "Printing",
            5 => "Warmup",
            6 => "Stopped printing",
            7 => "Offline",
            _ => $"Status {printerStatus}"
        };

    /// <summary>
    /// Returns the first value of a search-result attribute as text, or null when the attribute is
    /// absent or empty. For multi-valued attributes, only the first value is returned.
    /// </summary>
    private static string? GetProperty(SearchResult result, string propertyName)
    {
        if (result.Properties.Contains(propertyName) && result.Properties[propertyName].Count > 0)
        {
            return AsString(result.Properties[propertyName][0]);
        }

        return null;
    }

    /// <summary>
    /// Yields every non-blank value of a multi-valued attribute. An absent attribute yields
    /// nothing.
    /// </summary>
    private static IEnumerable<string> GetMultiProperty(SearchResult result, string propertyName)
    {
        if (!result.Properties.Contains(propertyName))
        {
            yield break;
        }

        foreach (var value in result.Properties[propertyName])
        {
            var text = AsString(value);
            if (!string.IsNullOrWhiteSpace(text))
            {
                yield return text;
            }
        }
    }

    /// <summary>
    /// Yields every value of a group's member attribute. One read returns at most the server's
    /// per-attribute value limit (1500 by default), so the values are asked for a range at a time,
    /// 'member;range=N-*'; the server names the range it sent, ending the last one with '*'.
    /// </summary>
    private static IEnumerable<object> ReadAllGroupMembers(DirectoryEntry group)
    {
        var start = 0;
        while (true)
        {
            using var searcher = new DirectorySearcher(group, "(objectClass=*)", new[] { $"member;range={start}-*" }, SearchScope.Base);
            var result = searcher.FindOne();
            // A group with no members returns no member attribute at all.
            var rangeName = result?.Properties.PropertyNames.Cast<string>()
                .FirstOrDefault(n => n.StartsWith("member;range=", StringComparison.OrdinalIgnoreCase));
            if (rangeName is null)
            {
                yield break;
            }

            var values = result!.Properties[rangeName];
            foreach (var value in values)
            {
                yield return value;
            }

            if (rangeName.EndsWith("-*", StringComparison.Ordinal) || values.Count == 0)
            {
                yield break;
            }

            start += values.Count;
        }
    }

    /// <summary>
    /// Missing or empty attributes read as 0, which callers treat as no flag bits set.
    /// </summary>
    private static int GetIntProperty(SearchResult result, string propertyName)
    {
        if (!result.Properties.Contains(propertyName) || result.Properties[propertyName].Count == 0)
        {
            return 0;
        }

        return AsInt(result.Properties[propertyName][0]);
    }

    /// <summary>
    /// Null becomes 0. Other values go through Convert.ToInt32, which throws for values it cannot
    /// convert or that overflow.
    /// </summary>
    private static int AsInt(object? value)
    {
        if (value is null)
        {
            return 0;
        }

        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Widens the common boxed integer types directly; a ulong above long.MaxValue wraps to a
    /// negative number. Anything else goes through Convert.ToInt64, and if that throws, the
    /// fallbacks below are tried in turn, ending at 0.
    /// </summary>
    private static long AsLong(object? value)
    {
        if (value is null)
        {
            return 0;
        }

        try
        {
            return value switch
            {
                byte b => b,
                sbyte sb => sb,
                short s => s,
                ushort us => us,
                int i => i,
                uint ui => ui,
                long l => l,
                ulong ul => (long)ul,
                _ => Convert.ToInt64(value, CultureInfo.InvariantCulture)
            };
        }
        catch
        {
            // AD large integer objects expose HighPart/LowPart instead of converting directly
            var t = value.GetType();
            var highProp = t.GetProperty("HighPart");
            var lowProp = t.GetProperty("LowPart");
            if (highProp is not null && lowProp is not null)
            {
                var high = Convert.ToInt32(highProp.GetValue(value), CultureInfo.InvariantCulture);
                var low = Convert.ToInt32(lowProp.GetValue(value), CultureInfo.InvariantCulture);
                // The high word is shifted into the top 32 bits, and the low word is added as
                // unsigned so a negative LowPart does not sign-extend. For example, high 1 and low
                // -1 give 8589934591.
                return ((long)high << 32) | unchecked((uint)low);
            }

            // As a last resort, the value's text is parsed; if that fails, the result is 0.
            if (long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }

            return 0;
        }
    }

    private static string? AsString(object? value)
        => value?.ToString();

    /// <summary>
    /// Returns the value of the first OU= component after splitting on commas, which is the nearest
    /// enclosing OU. It returns null when there is none.
    /// </summary>
    private static string? GetLeafOuNameFromDn(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return null;
        }

        var parts = distinguishedName.Split(',');
        foreach (var raw in parts)
        {
            var part = raw.Trim();
            if (part.StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
            {
                return part[3..];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first CN= value, or the whole DN when there is no CN component, so the result is
    /// never null.
    /// </summary>
    private static string ExtractCn(string distinguishedName)
    {
        var parts = distinguishedName.Split(',');
        foreach (var raw in parts)
        {
            var part = raw.Trim();
            if (part.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                return part[3..];
            }
        }

        return distinguishedName;
    }

    /// <summary>
    /// The class is inferred from the DN text only; no directory lookup is made.
    /// </summary>
    private static string GuessObjectClassFromDn(string distinguishedName)
    {
        if (distinguishedName.Contains("OU=Domain Controllers", StringComparison.OrdinalIgnoreCase))
        {
            return "computer";
        }

        return "unknown";
    }

    /// <summary>
    /// The top bit chooses Security over Distribution. Scope bits are tested in the order 2, 4, 8,
    /// and the first set bit wins. For example, -2147483646 (0x80000002) gives Security and Global,
    /// and 0 gives Distribution and Unknown.
    /// </summary>
    private static (string Category, string Scope) DecodeGroupType(long groupType)
    {
        var value = unchecked((uint)groupType);
        var security = (value & 0x80000000u) != 0;
        var scopeText = "Unknown";
        if ((value & 0x00000002u) != 0) scopeText = "Global";
        else if ((value & 0x00000004u) != 0) scopeText = "DomainLocal";
        else if ((value & 0x00000008u) != 0) scopeText = "Universal";
        return (security ? "Security" : "Distribution", scopeText);
    }
}

/*
 * Holds one group-policy security-filter entry, matching an AdGpoSecurityFilter row.
 */
namespace ConnectAudit.Storage;

public static partial class AdAuditRepository
{

    public sealed record AdGpoSecurityFilterInsert(string GpoDistinguishedName, string GpoDisplayName, string Principal);
}

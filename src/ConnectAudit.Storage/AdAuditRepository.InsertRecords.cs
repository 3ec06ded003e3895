/*
 * Immutable positional records, nested in a static partial class, each carry the column values for
 * one audit row; as records, two rows with equal fields compare equal.
 */
namespace ConnectAudit.Storage;
public static partial class AdAuditRepository
{
   public sealed record AdGroupMemberInsert(string GroupDistinguishedName,string MemberDistinguishedName,string MemberName,string MemberObjectClass);
   public sealed record AdFileShareInsert(string ServerName,string ShareName,string LocalPath,string CaptureError);
   /// <summary>
   /// Unlike the other shapes, an access entry names its share only by the numeric ShareId, not by
   /// server and share name.
   /// </summary>
   public sealed record AdFileShareAclInsert(long ShareId,string PathType,string RelativePath,string Principal,string AccessType,string Rights,bool IsInherited);
   public sealed record AdPrinterInsert(string ServerName,string PrinterName,string ShareName,string DriverName,string PortName,string PrinterStatus,string Location,string CaptureError);
   public sealed record AdOuGpoLinkInsert(string OuDistinguishedName,string OuName,string GpoDistinguishedName,string GpoDisplayName,int LinkOrder,bool IsEnforced);
   public sealed record AdGpoSecurityFilterInsert(string GpoDistinguishedName,string GpoDisplayName,string Principal);
}

/*
 * The storage library's example: creates a database at the given path, seeds the sample audit run
 * and writes that run's HTML report beside it. Usage: ConnectAudit.Example <database.db> [report.html]
 */
using ConnectAudit.Storage;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: ConnectAudit.Example <database.db> [report.html]");
    return 1;
}

var databasePath = Path.GetFullPath(args[0]);
var reportPath = args.Length > 1 ? args[1] : Path.ChangeExtension(databasePath, ".html");

// InsertSampleData creates the file and schema, then one run with one root grant.
var runId = AuditRepository.InsertSampleData(databasePath);
AuditRepository.ExportHtml(databasePath, runId, reportPath);
Console.WriteLine($"Run {runId} written to {reportPath}");
return 0;

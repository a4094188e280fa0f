// Plays the IRIS web site's part: calls one job of IRISBackupRestore, then prints its return value and its audit messages.
using System;
using IRISBackupRestore;

int result;
Func<string> firstAuditMessage, nextAuditMessage;
// The first argument picks the job, and each when guard demands an exact argument count, the job
// word included: 7 for create, 5 for restore, 4 for delete. Any other word or count prints the
// usage and exits with 2.
switch (args.Length > 0 ? args[0] : "")
{
    case "create" when args.Length == 7:
        var backup = new Backup();
        result = backup.Create(args[1], args[2], args[3], args[4], args[5], args[6]);
        (firstAuditMessage, nextAuditMessage) = (backup.GetFirstAuditMessage, backup.GetNextAuditMessage);
        break;
    case "restore" when args.Length == 5:
        var restore = new Restore();
        result = restore.RestoreFromBackUp(args[1], args[2], args[3], args[4]);
        (firstAuditMessage, nextAuditMessage) = (restore.GetFirstAuditMessage, restore.GetNextAuditMessage);
        break;
    case "delete" when args.Length == 4:
        var delete = new Backup();
        result = delete.Delete(args[1], args[2], args[3]);
        (firstAuditMessage, nextAuditMessage) = (delete.GetFirstAuditMessage, delete.GetNextAuditMessage);
        break;
    default:
        Console.Error.WriteLine("usage: create <webSitePath> <backupFolder> <pictureFolders> <rmConnectionString> <coreConnectionString> <userName>");
        Console.Error.WriteLine("       restore <backupFolderName> <rmConnectionString> <coreConnectionString> <userName>");
        Console.Error.WriteLine("       delete <backupFolderName> <coreConnectionString> <userName>");
        return 2;
}
// The job's own return value is printed as it is; the tests expect 0 on success and -1 on failure.
Console.WriteLine(result);
// Messages are read by one call to the first getter, then by the next getter until it returns
// null.
for (string message = firstAuditMessage(); message != null; message = nextAuditMessage())
    Console.WriteLine(message);
// The exit code is 0 only when the job returned 0, and 1 otherwise.
return result == 0 ? 0 : 1;

using System;
using System.IO;
using IDEA.Databases.Backup;

// Backs a database up to a script, then restores the database from that script.
// Usage: dotnet run --project example -- <database> <file> <username> <password>
if (args.Length != 4)
{
    Console.Error.WriteLine("usage: <database> <file> <username> <password>");
    return 1;
}
var (dbName, path, username, password) = (args[0], Path.GetFullPath(args[1]), args[2], args[3]);

DatabaseBackup.Backup(dbName, path, new DatabaseBackupOptions { IncludeDBStructure = true });
Console.WriteLine($"Backed up {dbName} to {path} ({new FileInfo(path).Length} bytes).");

// The pause lets rows be changed after the backup, to see the restore bring them back.
Console.WriteLine("Press Enter to restore the database from it.");
Console.ReadLine();

DatabaseBackup.Restore(username, password, dbName, path);
Console.WriteLine($"Restored {dbName} from {path}.");
return 0;

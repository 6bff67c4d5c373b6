/*
 * Integration tests that run DatabaseBackup and DatabaseUtils against a live MySQL server, with
 * setup and checks done through the mysql client as root. Each test instance creates its own
 * database holding an items table with two rows, a user of the same name with a hard-to-quote
 * password, and a temporary folder, and Dispose removes all three. Tests write backups into the
 * folder, change rows through Root, run a library call, and compare the table with Items().
 */
using System;
using System.Diagnostics;
using System.IO;
using IDEA.Databases.Backup;
using Xunit;

namespace IDEA.Databases.Backup.Tests
{
    // Runs each job against the real server, with its own database, account and folder.
    public class JobTests : IDisposable
    {
        // A double quote and a trailing backslash put the library's argument quoting to work.
        const string Password = "se\"cret\\";
        /// <summary>
        /// Rows is what Items() prints for the two seed rows, tab-separated and newline-ended, so a
        /// restored table can be checked by plain string equality.
        /// </summary>
        const string Rows = "1\tapple\n2\tÄpfel\n";

        /// <summary>
        /// The name is used both as the database and as the user, and the GUID part keeps test
        /// instances apart.
        /// </summary>
        readonly string db = "bk_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        readonly string dir = Directory.CreateTempSubdirectory("bk_").FullName;

        public JobTests()
        {
            // Backslashes are doubled because MySQL treats a backslash as an escape inside a
            // string literal, so se"cret\ is written as se"cret\\ and stored as se"cret\.
            Root($"CREATE DATABASE {db}; CREATE TABLE {db}.items (id INT PRIMARY KEY, name VARCHAR(50));" +
                 $"INSERT INTO {db}.items VALUES (1, 'apple'), (2, 'Äpfel');" +
                 $"CREATE USER '{db}'@'localhost' IDENTIFIED BY '{Password.Replace("\\", "\\\\")}'; GRANT ALL ON *.* TO '{db}'@'localhost';");
        }

        public void Dispose()
        {
            Root($"DROP DATABASE IF EXISTS {db}; DROP USER '{db}'@'localhost';");
            // The recursive delete also removes every backup and script the test wrote.
            Directory.Delete(dir, true);
        }

        // Runs SQL as root, for setup and checks, and returns the rows without a header.
        static string Root(string sql)
        {
            // The -N option drops the column header and -B gives tab-separated batch output.
            // Reading all output before WaitForExit keeps a full pipe from stalling the client,
            // and the exit-code assertion makes failing SQL fail the test.
            var p = Process.Start(new ProcessStartInfo("mysql", new[] { "-uroot", "-N", "-B", "-e", sql }) { RedirectStandardOutput = true });
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        string Items() => Root($"SELECT id, name FROM {db}.items ORDER BY id");

        [Fact]
        public void BackupWritesDumpBetweenSetLines()
        {
            var path = Path.Combine(dir, "backup.sql");
            DatabaseBackup.Backup(db, path, new DatabaseBackupOptions());

            var lines = File.ReadAllLines(path);
            Assert.StartsWith("SET @OLD_UNIQUE_CHECKS =@@UNIQUE_CHECKS", lines[0]);
            Assert.StartsWith("SET @OLD_FOREIGN_KEY_CHECKS =@@FOREIGN_KEY_CHECKS", lines[1]);
            Assert.StartsWith("SET @OLD_SQL_MODE =@@SQL_MODE", lines[2]);
            Assert.Equal(new[] { "SET SQL_MODE=@OLD_SQL_MODE;", "SET FOREIGN_KEY_CHECKS=@OLD_FOREIGN_KEY_CHECKS;", "SET UNIQUE_CHECKS=@OLD_UNIQUE_CHECKS;" }, lines[^3..]);
            // Rows are written as one extended INSERT, with each tuple on its own line.
            Assert.Contains("(1,'apple'),\n(2,'Äpfel');", string.Join("\n", lines));
            // Only the backup remains in the folder, so the dump leaves no side files next to it.
            Assert.Equal(new[] { path }, Directory.GetFiles(dir));

            // A dump that writes no file, here because the GUID prefix makes its name too long,
            // must leave the existing backup at the path as it was.
            var longPath = Path.Combine(dir, new string('b', 226) + ".sql");
            File.WriteAllText(longPath, "old");
            Assert.ThrowsAny<IOException>(() => DatabaseBackup.Backup(db, longPath, new DatabaseBackupOptions()));
            Assert.Equal("old", File.ReadAllText(longPath));
        }

        [Fact]
        public void BackupOptionsShapeTheDump()
        {
            var plain = Path.Combine(dir, "plain.sql");
            var full = Path.Combine(dir, "full.sql");
            DatabaseBackup.Backup(db, plain, new DatabaseBackupOptions());
            DatabaseBackup.Backup(db, full, new DatabaseBackupOptions { IncludeDBStructure = true, SkipComments = true });

            var plainLines = File.ReadAllLines(plain);
            var fullLines = File.ReadAllLines(full);
            Assert.DoesNotContain(plainLines, l => l.Contains("CREATE DATABASE"));
            Assert.Contains(plainLines, l => l.StartsWith("-- "));
            // IncludeDBStructure adds a guarded CREATE DATABASE, and SkipComments removes the "--
            // " comment lines that the plain dump keeps.
            Assert.Contains(fullLines, l => l.Contains($"CREATE DATABASE /*!32312 IF NOT EXISTS*/ `{db}`"));
            Assert.DoesNotContain(fullLines, l => l.StartsWith("-- "));
        }

        [Fact]
        public void RestoreBringsBackTheBackedUpDatabase()
        {
            var path = Path.Combine(dir, "backup.sql");
            DatabaseBackup.Backup(db, path, new DatabaseBackupOptions());
            // The update, the delete and the extra table all happen after the backup, so the
            // assertions show that the restore undoes each of them.
            Root($"UPDATE {db}.items SET name = 'changed' WHERE id = 1; DELETE FROM {db}.items WHERE id = 2; CREATE TABLE {db}.extra (x INT);");

            // Restore logs in as the test user, which sends the password with its quote and
            // backslash.
            DatabaseBackup.Restore(db, Password, db, path);

            Assert.Equal(Rows, Items());
            Assert.Equal("items\n", Root($"SHOW TABLES FROM {db}"));
        }

        [Fact]
        public void RunMySqlProcessRunsTheStatements()
        {
            DatabaseBackup.RunMySqlProcess(db, Password, db, "INSERT INTO items VALUES (3, 'pear'); DELETE FROM items WHERE id = 1;");

            Assert.Equal("2\tÄpfel\n3\tpear\n", Items());
        }

        [Fact]
        public void UtilsBackupDumpsToTheFile()
        {
            var path = Path.Combine(dir, "dump.sql");

            Assert.Equal("", DatabaseUtils.Backup(db, path));
            Assert.Contains("(1,'apple'),\n(2,'Äpfel');", File.ReadAllText(path));
        }

        [Fact]
        public void UtilsRestoreLoadsTheScriptAndReturnsWhatMysqlPrints()
        {
            var path = Path.Combine(dir, "script.sql");
            File.WriteAllText(path, "INSERT INTO items VALUES (3, 'pear');\nSELECT name FROM items ORDER BY id;\n");
            // Unlike Root, this mysql output keeps the column header line.
            Assert.Equal("name\napple\nÄpfel\npear\n", DatabaseUtils.Restore(db, Password, db, path));

            // Without a database name the script must choose its database itself.
            File.WriteAllText(path, $"USE {db};\nDELETE FROM items WHERE id = 3;\n");
            Assert.Equal("", DatabaseUtils.Restore(db, Password, "", path));
            // Deleting row 3 leaves the table equal to the original two seed rows.
            Assert.Equal(Rows, Items());
        }
    }
}

/*
 * Backs up a MySQL database by running mysqldump into a temporary file beside the target, then
 * writing the target as that dump wrapped in SET statements. The opening statements turn off
 * unique and foreign key checks and set a fixed SQL mode, and the closing statements put the saved
 * values back. Restore drops and recreates the database through a mysql process fed on standard
 * input, then runs a second mysql process that loads the file. Caller-supplied values reach the
 * command lines through QuoteArgument so each stays a single argument, and every call waits until
 * its child process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace IDEA.Databases.Backup
{
    public static class DatabaseBackup
    {
        public static void Backup(string dbName, string path, DatabaseBackupOptions options)
        {
            var mySqlArgumentBuilder = new StringBuilder();
            using var p = new Process();

            // gets file name and directory from given path
            var fileName = Path.GetFileName(path);
            // The Guid prefix keeps the dump from colliding with the target in the same directory;
            // for example, C:\b\db.sql gives C:\b\{guid}_db.sql.
            var tempBackupPath = Path.Combine(Path.GetDirectoryName(path), $"{Guid.NewGuid()}_{fileName}");

            // append static default builder args for running mysqldump.exe.
            mySqlArgumentBuilder.Append("-uroot ");

            // if skip comments is enabled, it skips comments.
            if (options.SkipComments) {
                mySqlArgumentBuilder.Append("--skip-comments ");
            }
            
            // enables compact mode
            if (options.Compact) {
                mySqlArgumentBuilder.Append("--compact ");
            }

            // default arguments such as quick and single-transaction are used in backup process.
            mySqlArgumentBuilder.Append("--quick ");
            mySqlArgumentBuilder.Append("--single-transaction ");

            // if database structure must be included, then enables add-drop-database and databases.
            if(options.IncludeDBStructure)
            {
                // With --databases the name is read as a database list, so the dump carries CREATE
                // DATABASE and USE statements, and --add-drop-database puts a DROP DATABASE before
                // each.
                mySqlArgumentBuilder.Append("--databases ");
                mySqlArgumentBuilder.Append("--add-drop-database ");
            }

            // appends database name that will be taken backup
            mySqlArgumentBuilder.Append(QuoteArgument(dbName));

            // default backup arguments
            mySqlArgumentBuilder.Append(" --default-character-set=utf8mb4");

            // dump path
            mySqlArgumentBuilder.Append(" --result-file=\"");
            mySqlArgumentBuilder.Append(tempBackupPath);
            mySqlArgumentBuilder.Append('\"');

            // With UseShellExecute false, the bare name is resolved by the process launcher's
            // normal search, such as the application directory and PATH.
            p.StartInfo.FileName = "mysqldump.exe";
            p.StartInfo.Arguments = mySqlArgumentBuilder.ToString();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = false;
            // CreateNoWindow and WindowStyle both follow the same option so the console is either
            // fully hidden or shown normally.
            p.StartInfo.CreateNoWindow = options.HideConsoleWindow;
            p.StartInfo.WindowStyle = options.HideConsoleWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;
            p.Start();

            // wait for complete process
            p.WaitForExit();

            // This runs only after the dump process has exited, so the temporary file is complete
            // when read. It is read before path is opened, so a dump that wrote no file leaves an
            // existing backup at path as it was.
            var temporaryBackupReadAllLines = File.ReadAllLines(tempBackupPath);

            // CreateText creates path or truncates an existing file, writing UTF-8.
            using var backupFile = File.CreateText(path);
            
            // The current session values are saved into user variables before they are overridden,
            // so the footer can restore them after the dump has run.
            backupFile.WriteLine("SET @OLD_UNIQUE_CHECKS =@@UNIQUE_CHECKS, UNIQUE_CHECKS = 0;");
            backupFile.WriteLine("SET @OLD_FOREIGN_KEY_CHECKS =@@FOREIGN_KEY_CHECKS, FOREIGN_KEY_CHECKS = 0;");
            backupFile.WriteLine("SET @OLD_SQL_MODE =@@SQL_MODE, SQL_MODE = 'ONLY_FULL_GROUP_BY,STRICT_TRANS_TABLES,NO_ZERO_IN_DATE,NO_ZERO_DATE,ERROR_FOR_DIVISION_BY_ZERO,NO_ENGINE_SUBSTITUTION';");

            foreach (var line in temporaryBackupReadAllLines)
            {
                backupFile.WriteLine(line);
            }

            // The settings are restored in reverse order of the header, and only after every dump
            // line has been written.
            backupFile.WriteLine("SET SQL_MODE=@OLD_SQL_MODE;");
            backupFile.WriteLine("SET FOREIGN_KEY_CHECKS=@OLD_FOREIGN_KEY_CHECKS;");
            backupFile.WriteLine("SET UNIQUE_CHECKS=@OLD_UNIQUE_CHECKS;");

            backupFile.Close();

            // The temporary file is deleted only after the final file is closed; if an earlier
            // step throws, the temporary file stays on disk.
            File.Delete(tempBackupPath);
        }

        public static void Restore(string username, string password, string dbName, string path, bool hideConsoleWindow = true)
        {
            // The database is emptied before loading so tables from its previous state cannot
            // survive next to the restored ones.
            CleanCurrentDatabase(username, password, dbName, hideConsoleWindow);
            UploadData(username, password, dbName, path, hideConsoleWindow);
        }

        private static void CleanCurrentDatabase(string username, string password, string dbName, bool hideConsoleWindow = true)
            => RunMySqlProcess(username, password, dbName, "DROP DATABASE IF EXISTS `" + dbName?.Replace("`", "``") + "`; CREATE DATABASE `" + dbName?.Replace("`", "``") + "`; ", hideConsoleWindow);

        /// <summary>
        /// Runs the file through mysql's source command (\. path) passed with -e, in batch mode
        /// (-B) with compression (-C), against the local server on port 3306.
        /// </summary>
        private static void UploadData(string username, string password, string dbName, string path, bool hideConsoleWindow = true)
        {
            using Process p = new Process()
            {
                StartInfo = {
                FileName = "mysql.exe",
                Arguments = $"-C -B --host=localhost -P 3306 --user={QuoteArgument(username)} --password={QuoteArgument(password)} --database={QuoteArgument(dbName)} --default-character-set=utf8mb4 -e {QuoteArgument("\\. " + path)}",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = false,
                CreateNoWindow = hideConsoleWindow,
                WindowStyle = hideConsoleWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
                }
            };
            p.Start();
            p.WaitForExit();
        }

        public static void RunMySqlProcess(string username, string password, string dbName, string content, bool hideConsoleWindow = true)
        {
            // Initialize mysql process.
            using Process p = InitializeMySqlProcess(username, password, dbName, hideConsoleWindow);

            // Write query/file to the standart input.
            p.StandardInput.Write(content);
            // Closing standard input marks the end of the script; without it mysql keeps waiting
            // for more input and WaitForExit never returns.
            p.StandardInput.Flush();
            p.StandardInput.Close();

            //  wait for complete process
            p.WaitForExit();
        }

        /// <summary>
        /// Returns an already started process with standard input redirected, so the caller writes
        /// the SQL and owns disposal.
        /// </summary>
        private static Process InitializeMySqlProcess(string username, string password, string dbName, bool hideConsoleWindow = true)
        {
            Process p = new Process();
            p.StartInfo.FileName = "mysql.exe";
            p.StartInfo.Arguments = $"-u{QuoteArgument(username)} --password={QuoteArgument(password)} {QuoteArgument(dbName)}";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = false;
            p.StartInfo.CreateNoWindow = hideConsoleWindow;
            p.StartInfo.WindowStyle = hideConsoleWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;
            p.Start();
            return p;
        }

        // quotes a single command line argument so that it cannot be split into several arguments
        private static string QuoteArgument(string value)
        {
            // A null or empty value yields nothing at all, so --password= with an empty password
            // ends right after the equals sign.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value)
            {
                // Backslashes are counted rather than written because their meaning depends on the
                // next character: before a quote they must be doubled, and elsewhere they are
                // literal.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Each pending backslash is doubled and one more escapes the quote; for
                    // example, a\"b becomes "a\\\"b".
                    quoted.Append('\\', backslashes * 2 + 1).Append('"');
                }
                else
                {
                    quoted.Append('\\', backslashes).Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped; for example,
            // C:\dir\ becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2).Append('"');
            return quoted.ToString();
        }
    }
}

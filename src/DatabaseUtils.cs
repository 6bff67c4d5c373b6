/*
 * Runs the MySQL command-line clients as child processes to dump a database into a file and to
 * load a SQL script back in. Both methods return what the child writes to standard output, while
 * standard error is not redirected.
 */
using System.Diagnostics;
using System.IO;

namespace IDEA.Databases.Backup
{
    public static class DatabaseUtils
    {

        /// <summary>
        /// Backup Database
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="filename"></param>
        public static string Backup(string dbName, string filename)
        {
            using Process BackupSQL = new Process();
            BackupSQL.StartInfo.FileName = "mysqldump.exe";
            // Backup always connects as root with no password argument, while Restore takes its
            // credentials from the caller.
            BackupSQL.StartInfo.ArgumentList.Add("-uroot");
            // A null or empty name leaves the database out of the argument list.
            if (!string.IsNullOrEmpty(dbName))
                BackupSQL.StartInfo.ArgumentList.Add(dbName);
            // mysqldump writes the dump into filename itself, so the returned text does not
            // contain the dump.
            BackupSQL.StartInfo.ArgumentList.Add("--result-file=" + filename);
            BackupSQL.StartInfo.UseShellExecute = false;
            BackupSQL.StartInfo.RedirectStandardInput = true;
            BackupSQL.StartInfo.RedirectStandardOutput = true;
            BackupSQL.StartInfo.RedirectStandardError = false;
            BackupSQL.Start();
            return BackupSQL.StandardOutput.ReadToEnd();

        }

        /// <summary>
        /// Restore Database
        /// </summary>
        public static string Restore(string username, string password, string dbName, string path)
        {
            using Process RestoreSQL = new Process();
            RestoreSQL.StartInfo.FileName = "mysql.exe";
            RestoreSQL.StartInfo.ArgumentList.Add("-u" + username);
            RestoreSQL.StartInfo.ArgumentList.Add("--password=" + password);
            if (!string.IsNullOrEmpty(dbName))
                RestoreSQL.StartInfo.ArgumentList.Add(dbName);
            RestoreSQL.StartInfo.UseShellExecute = false;
            RestoreSQL.StartInfo.RedirectStandardInput = true;
            RestoreSQL.StartInfo.RedirectStandardOutput = true;
            RestoreSQL.StartInfo.RedirectStandardError = false;
            RestoreSQL.Start();

            using (StreamReader reader = new StreamReader(path))
            {
                // The whole script is read into memory and sent in one write.
                RestoreSQL.StandardInput.Write(reader.ReadToEnd());
                RestoreSQL.StandardInput.Flush();
            }
            // Closing standard input signals end of input, which lets mysql finish so that
            // WaitForExit can return.
            RestoreSQL.StandardInput.Close();
            RestoreSQL.WaitForExit();
            return RestoreSQL.StandardOutput.ReadToEnd();
        }
    }
}

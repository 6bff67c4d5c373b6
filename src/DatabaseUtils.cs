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
            // ArgumentList passes each entry as a separate argument, so no quoting of values is
            // done here.
            BackupSQL.StartInfo.ArgumentList.Add("-uroot");
            // With a null or empty dbName, no database argument is passed at all.
            if (!string.IsNullOrEmpty(dbName))
                BackupSQL.StartInfo.ArgumentList.Add(dbName);
            // The dump is written to this file, not to standard output, so the returned text is
            // only what the tool prints besides the dump.
            BackupSQL.StartInfo.ArgumentList.Add("--result-file=" + filename);
            // Redirecting standard streams requires UseShellExecute to be false.
            BackupSQL.StartInfo.UseShellExecute = false;
            BackupSQL.StartInfo.RedirectStandardInput = true;
            BackupSQL.StartInfo.RedirectStandardOutput = true;
            BackupSQL.StartInfo.RedirectStandardError = false;
            BackupSQL.Start();
            string output = BackupSQL.StandardOutput.ReadToEnd();
            return output;

        }

        /// <summary>
        /// Restore Database
        /// </summary>
        public static string Restore(string username, string password, string dbName, string path)
        {
            using Process BackupSQL = new Process();
            BackupSQL.StartInfo.FileName = "mysql.exe";
            BackupSQL.StartInfo.ArgumentList.Add("-u" + username);
            BackupSQL.StartInfo.ArgumentList.Add("--password=" + password);
            if (!string.IsNullOrEmpty(dbName))
                BackupSQL.StartInfo.ArgumentList.Add(dbName);
            BackupSQL.StartInfo.UseShellExecute = false;
            BackupSQL.StartInfo.RedirectStandardInput = true;
            BackupSQL.StartInfo.RedirectStandardOutput = true;
            BackupSQL.StartInfo.RedirectStandardError = false;
            BackupSQL.Start();

            // The whole script is read into memory and written in one call.
            using (StreamReader reader = new StreamReader(path))
            {
                BackupSQL.StandardInput.Write(reader.ReadToEnd());
                BackupSQL.StandardInput.Flush();
            }
            // Closing standard input signals end of script to mysql; without it mysql keeps
            // waiting for input and WaitForExit never returns.
            BackupSQL.StandardInput.Close();
            BackupSQL.WaitForExit();
            return BackupSQL.StandardOutput.ReadToEnd();
        }
    }
}

namespace IDEA.Databases.Backup
{
    public class DatabaseBackupOptions
    {
        public bool SkipComments { get; set; }

        public bool Compact { get; set; }

        public bool IncludeDBStructure { get; set; }

        // Hidden by default, as the hideConsoleWindow parameters of Restore and RunMySqlProcess are.
        public bool HideConsoleWindow { get; set; } = true;
    }
}

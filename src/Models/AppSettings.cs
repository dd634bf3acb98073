using System.Collections.Generic;

namespace BackupApp.Models
{
    public enum DatabaseSourceType { SqlServer, Access }

    public enum FtpProtocolType { Api, Sftp, Ftps, Ftp }

    public class AppSettings
    {
        // ---------- المصدر ----------
        public DatabaseSourceType SourceType { get; set; } = DatabaseSourceType.SqlServer;
        public string SqlConnectionString { get; set; } = "";
        public bool IncludeSystemDatabases { get; set; }
        public List<string> SelectedDatabases { get; set; } = new();
        public string AccessFolderPath { get; set; } = "";
        public string StagingPath { get; set; } = "";

        // ---------- الوجهات ----------
        public bool LocalEnabled { get; set; } = true;
        public string LocalBackupPath { get; set; } = "";
        public bool OfflineEnabled { get; set; } = true;
        public string OfflineBackupPath { get; set; } = "";
        public bool CloudEnabled { get; set; }
        public string RclonePath { get; set; } = "rclone.exe";
        public string RcloneRemote { get; set; } = "";
        public bool FtpEnabled { get; set; }
        public FtpProtocolType FtpProtocol { get; set; } = FtpProtocolType.Api;
        public string ApiBaseUrl { get; set; } = "";
        public string ApiKeyProtected { get; set; } = "";
        public int ApiChunkSizeMb { get; set; } = 10;
        public string FtpHost { get; set; } = "";
        public int FtpPort { get; set; } = 22;
        public string FtpUsername { get; set; } = "";
        public string FtpPasswordProtected { get; set; } = "";
        public string FtpRemoteFolder { get; set; } = "/backups";
        public bool FtpUsePassiveMode { get; set; } = true;

        // ---------- الحماية ----------
        public bool CompressBackups { get; set; } = true;
        public bool EncryptBackups { get; set; }
        public string EncryptionPassphraseProtected { get; set; } = "";
        public int RetentionDays { get; set; } = 30;
        public string SettingsPinHash { get; set; } = "";

        // ---------- الجدولة ----------
        public bool ScheduleEnabled { get; set; }
        public string ScheduleTime { get; set; } = "02:00";
        public string LastScheduledRunDate { get; set; } = "";
    }

    public class BackupHistoryItem
    {
        public string RunFolder { get; set; } = "";
        public string FileName { get; set; } = "";
        public long SizeBytes { get; set; }
        public DateTime? Timestamp { get; set; }
        public string RemotePath { get; set; } = "";
    }
}

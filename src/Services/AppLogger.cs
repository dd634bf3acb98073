using System;
using System.IO;

namespace BackupApp.Services
{
    /// <summary>
    /// سجل العمليات: كل سطر يُضاف بختم زمني إلى ملف السجل بجانب الإعدادات
    /// (السجل الوحيد للتشغيل الصامت) ويُبلَّغ للنوافذ عبر OnLog.
    /// </summary>
    public class AppLogger
    {
        private static readonly object FileLock = new();

        public event Action<string>? OnLog;

        public static string LogFilePath => Path.Combine(SettingsService.DataFolder, "backup.log");

        public void Log(string message)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            try
            {
                lock (FileLock)
                {
                    Directory.CreateDirectory(SettingsService.DataFolder);
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch { }
            OnLog?.Invoke(line);
        }
    }
}

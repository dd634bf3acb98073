using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BackupApp.Models;

namespace BackupApp.Services
{
    /// <summary>سجل النسخ في مجلد محلي أو NAS: ملف لكل نسخة داخل مجلد جلستها.</summary>
    public class BackupHistoryService
    {
        public List<BackupHistoryItem> ListLocalFolder(string path)
        {
            var items = new List<BackupHistoryItem>();
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return items;

            foreach (var dir in Directory.GetDirectories(path))
            {
                string run = Path.GetFileName(dir);
                bool named = DateTime.TryParseExact(run, BackupOrchestrator.RunFolderFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var runTime);
                foreach (var file in Directory.GetFiles(dir))
                {
                    var info = new FileInfo(file);
                    items.Add(new BackupHistoryItem
                    {
                        RunFolder = run,
                        FileName = info.Name,
                        SizeBytes = info.Length,
                        Timestamp = named ? runTime : info.LastWriteTime,
                        RemotePath = info.FullName
                    });
                }
            }
            return items;
        }
    }
}

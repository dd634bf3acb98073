using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BackupApp.Models;

namespace BackupApp.Services
{
    /// <summary>الوجهة السحابية عبر برنامج rclone في المسار الذي حدده المستخدم.</summary>
    public class CloudUploadService
    {
        private const string NoRemote = "لم يُحدَّد مسار السحابة (remote) في الإعدادات.";

        /// <summary>rclone copy of the file into &lt;remote&gt;/&lt;runFolder&gt;; throws when it fails.</summary>
        public async Task UploadAsync(string rclonePath, string remote, string runFolder, string localFile, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(remote)) throw new InvalidOperationException(NoRemote);
            var (ok, _) = await RunAsync(rclonePath, log, "copy", localFile, Join(remote, runFolder));
            if (!ok) throw new InvalidOperationException($"فشل رفع {Path.GetFileName(localFile)} إلى السحابة عبر rclone.");
            log($"تم رفع {Path.GetFileName(localFile)} إلى السحابة: {Join(remote, runFolder)}");
        }

        public async Task<List<BackupHistoryItem>> ListRemoteAsync(string rclonePath, string remote, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(remote)) { log(NoRemote); return new List<BackupHistoryItem>(); }
            var (ok, output) = await RunAsync(rclonePath, log, "lsjson", "-R", "--files-only", remote);
            if (!ok) return new List<BackupHistoryItem>();
            try
            {
                // ملفات مجلدات التشغيل فقط: <مجلد التشغيل>/<الملف>
                return JsonSerializer.Deserialize<List<Entry>>(output)!
                    .Select(e => (e, parts: e.Path.Split('/')))
                    .Where(x => x.parts.Length == 2)
                    .Select(x => new BackupHistoryItem
                    {
                        RunFolder = x.parts[0],
                        FileName = x.e.Name,
                        SizeBytes = x.e.Size,
                        Timestamp = x.e.ModTime,
                        RemotePath = Join(remote, x.e.Path),
                    }).ToList();
            }
            catch (JsonException ex)
            {
                log("تعذّر قراءة قائمة الملفات من rclone: " + ex.Message);
                return new List<BackupHistoryItem>();
            }
        }

        public async Task<bool> DownloadFileAsync(string rclonePath, string remotePath, string destFolder, Action<string> log)
        {
            var (ok, _) = await RunAsync(rclonePath, log, "copy", remotePath, destFolder);
            string dest = Path.Combine(destFolder, remotePath.Substring(remotePath.LastIndexOfAny(new[] { '/', '\\', ':' }) + 1));
            if (ok && File.Exists(dest)) { log("تم تحميل النسخة من السحابة إلى: " + dest); return true; }
            if (ok) log("لم يُعثر على الملف في السحابة: " + remotePath);
            return false;
        }

        private sealed class Entry
        {
            public string Path { get; set; } = "";
            public string Name { get; set; } = "";
            public long Size { get; set; }
            public DateTime? ModTime { get; set; }
        }

        // "remote:" أو "remote:folder" أو مسار محلي، يُضاف إليه الجزء التالي
        private static string Join(string remote, string part)
            => remote.EndsWith(":") || remote.EndsWith("/") ? remote + part : remote + "/" + part;

        /// <summary>يشغّل rclone؛ رمز الخروج ورسائل الخطأ تُكتب في السجل عند الفشل.</summary>
        private static Task<(bool ok, string output)> RunAsync(string rclonePath, Action<string> log, params string[] args) => Task.Run(() =>
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo(rclonePath, string.Join(" ", args.Select(a => "\"" + (a.EndsWith("\\") ? a + "\\" : a) + "\"")))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                })!;
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode == 0) return (true, output);
                log($"فشل أمر rclone {args[0]} (رمز الخروج {p.ExitCode}): {error.Result.Trim()}");
            }
            catch (Exception ex)
            {
                log($"تعذّر تشغيل rclone من المسار '{rclonePath}': {ex.Message}");
            }
            return (false, "");
        });
    }
}

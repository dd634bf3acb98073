using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BackupApp.Models;
using Renci.SshNet;

namespace BackupApp.Services
{
    /// <summary>سرفر الشركة عبر SFTP (SSH.NET) أو FTPS / FTP (FtpWebRequest، FTPS بـ TLS صريح).</summary>
    public class FtpUploadService
    {
        public Task<(bool connected, string message)> TestConnectionAsync(FtpProtocolType protocol, string host, int port, string user, string password, bool passive)
            => Task.Run(() =>
            {
                try
                {
                    if (protocol == FtpProtocolType.Sftp)
                        using (var sftp = Sftp(host, port, user, password)) { }
                    else
                        using (Ftp(protocol == FtpProtocolType.Ftps, host, port, user, password, passive, "/", WebRequestMethods.Ftp.PrintWorkingDirectory).GetResponse()) { }
                    return (true, $"تم الاتصال بنجاح بسرفر {protocol.ToString().ToUpperInvariant()} على {host}:{port}.");
                }
                catch (Exception ex) { return (false, "تعذّر الاتصال بالسرفر:\n" + ex.Message); }
            });

        /// <summary>Upload into remoteFolder/runFolder/, creating the folders; throws when it fails.</summary>
        public Task UploadAsync(FtpProtocolType protocol, string host, int port, string user, string password, bool passive,
            string remoteFolder, string runFolder, string localFile, Action<string> log)
            => Task.Run(() =>
            {
                var folder = Join(remoteFolder, runFolder);
                var target = Join(folder, Path.GetFileName(localFile));
                if (protocol == FtpProtocolType.Sftp)
                {
                    using var sftp = Sftp(host, port, user, password);
                    foreach (var dir in Parents(folder))
                        if (!sftp.Exists(dir)) sftp.CreateDirectory(dir);
                    using var input = File.OpenRead(localFile);
                    sftp.UploadFile(input, target, true);
                }
                else
                {
                    bool ftps = protocol == FtpProtocolType.Ftps;
                    foreach (var dir in Parents(folder))
                    {
                        // 550: المجلد موجود مسبقاً (أو لا يُنشأ، فيفشل الرفع بعده برسالة واضحة)
                        try { using (Ftp(ftps, host, port, user, password, passive, dir, WebRequestMethods.Ftp.MakeDirectory).GetResponse()) { } }
                        catch (WebException e) when ((e.Response as FtpWebResponse)?.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable) { }
                    }
                    var request = Ftp(ftps, host, port, user, password, passive, target, WebRequestMethods.Ftp.UploadFile);
                    using (var input = File.OpenRead(localFile))
                    using (var output = request.GetRequestStream())
                        input.CopyTo(output);
                    using (request.GetResponse()) { }
                }
                log($"تم رفع {Path.GetFileName(localFile)} إلى سرفر الشركة ({protocol.ToString().ToUpperInvariant()}): {target}");
            });

        public List<BackupHistoryItem> ListRemoteSftp(string host, int port, string user, string password, string folder, Action<string> log)
        {
            try
            {
                using var sftp = Sftp(host, port, user, password);
                return sftp.ListDirectory(folder).Where(d => d.IsDirectory && d.Name is not ("." or ".."))
                    .SelectMany(run => sftp.ListDirectory(run.FullName).Where(f => f.IsRegularFile)
                        .Select(f => Item(run.Name, f.Name, f.Length, f.FullName, f.LastWriteTime)))
                    .ToList();
            }
            catch (Exception ex)
            {
                log("تعذّر قراءة النسخ من سرفر SFTP: " + ex.Message);
                return new List<BackupHistoryItem>();
            }
        }

        public List<BackupHistoryItem> ListRemoteFtp(bool ftps, string host, int port, string user, string password, bool passive, string folder, Action<string> log)
        {
            try
            {
                // أسطر LIST بصيغة ls في يونكس: الصلاحيات ... الحجم الشهر اليوم الوقت الاسم
                List<string[]> List(string path)
                {
                    // الشرطة في آخر المسار تجعل الطلب يدخل المجلد أولاً، فيفشل إن لم يكن موجوداً
                    using var response = Ftp(ftps, host, port, user, password, passive, path + "/", WebRequestMethods.Ftp.ListDirectoryDetails).GetResponse();
                    using var reader = new StreamReader(response.GetResponseStream());
                    return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries))
                        .Where(p => p.Length == 9 && p[8] is not ("." or "..")).ToList();
                }
                return List(folder).Where(d => d[0].StartsWith("d"))
                    .SelectMany(run => List(Join(folder, run[8])).Where(f => f[0].StartsWith("-"))
                        .Select(f => Item(run[8], f[8], long.Parse(f[4]), Join(Join(folder, run[8]), f[8]), null)))
                    .ToList();
            }
            catch (Exception ex)
            {
                log($"تعذّر قراءة النسخ من سرفر {(ftps ? "FTPS" : "FTP")}: " + ex.Message);
                return new List<BackupHistoryItem>();
            }
        }

        public bool DownloadSftp(string host, int port, string user, string password, string remotePath, string destPath, Action<string> log)
            => Download(destPath, log, output =>
            {
                using var sftp = Sftp(host, port, user, password);
                sftp.DownloadFile(remotePath, output);
            });

        public bool DownloadFtp(bool ftps, string host, int port, string user, string password, bool passive, string remotePath, string destPath, Action<string> log)
            => Download(destPath, log, output =>
            {
                using var response = Ftp(ftps, host, port, user, password, passive, remotePath, WebRequestMethods.Ftp.DownloadFile).GetResponse();
                using var input = response.GetResponseStream();
                input.CopyTo(output);
            });

        private static bool Download(string destPath, Action<string> log, Action<Stream> copy)
        {
            var partial = destPath + ".part";
            try
            {
                using (var output = File.Create(partial)) copy(output);
                if (File.Exists(destPath)) File.Delete(destPath);
                File.Move(partial, destPath);
                log("تم تحميل النسخة إلى: " + destPath);
                return true;
            }
            catch (Exception ex)
            {
                try { File.Delete(partial); } catch { }
                log("تعذّر تحميل النسخة من سرفر الشركة: " + ex.Message);
                return false;
            }
        }

        private static SftpClient Sftp(string host, int port, string user, string password)
        {
            var client = new SftpClient(host, port, user, password);
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
            try { client.Connect(); }
            catch { client.Dispose(); throw; }
            return client;
        }

        private static FtpWebRequest Ftp(bool ftps, string host, int port, string user, string password, bool passive, string path, string method)
        {
            // %2F: المسار المطلق يبدأ من جذر السرفر لا من مجلد دخول المستخدم
            var escaped = Uri.EscapeDataString(path.TrimStart('/')).Replace("%2F", "/");
            var request = (FtpWebRequest)WebRequest.Create($"ftp://{host}:{port}/{(path.StartsWith("/") ? "%2F" : "")}{escaped}");
            request.Method = method;
            request.Credentials = new NetworkCredential(user, password);
            request.EnableSsl = ftps;
            request.UsePassive = passive;
            request.UseBinary = true;
            request.KeepAlive = false;
            request.Timeout = 30000;
            return request;
        }

        private static BackupHistoryItem Item(string run, string name, long size, string remotePath, DateTime? modified) => new()
        {
            RunFolder = run,
            FileName = name,
            SizeBytes = size,
            RemotePath = remotePath,
            Timestamp = DateTime.TryParseExact(run, BackupOrchestrator.RunFolderFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : modified,
        };

        private static string Join(string folder, string name) => folder.TrimEnd('/') + "/" + name;

        // "/a/b/c" ← "/a", "/a/b", "/a/b/c"
        private static IEnumerable<string> Parents(string folder)
        {
            var parts = folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i <= parts.Length; i++)
                yield return (folder.StartsWith("/") ? "/" : "") + string.Join("/", parts.Take(i));
        }
    }
}

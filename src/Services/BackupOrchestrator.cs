using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BackupApp.Models;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace BackupApp.Services
{
    /// <summary>
    /// تشغيل نسخة احتياطية كاملة: المصدر (SQL Server أو Access) إلى مجلد التجهيز، ثم ضغط/تشفير كل ملف،
    /// ثم نسخه إلى كل وجهة مفعّلة داخل مجلد جلسة واحد، ثم حذف الجلسات القديمة محلياً وعلى NAS.
    /// </summary>
    public class BackupOrchestrator
    {
        public const string RunFolderFormat = "yyyy-MM-dd_HH-mm-ss";

        private readonly AppLogger _logger;
        private readonly SqlServerBackupService _sqlService = new();
        private readonly AccessBackupService _accessService = new();

        public BackupOrchestrator(AppLogger logger) { _logger = logger; }

        public async Task RunFullBackupAsync(AppSettings settings, IProgress<int>? progress = null)
        {
            progress?.Report(0);
            string runFolder = DateTime.Now.ToString(RunFolderFormat, CultureInfo.InvariantCulture);
            _logger.Log($"بدء النسخ الاحتياطي - الجلسة: {runFolder}");

            string passphrase = settings.EncryptBackups ? CredentialProtector.Unprotect(settings.EncryptionPassphraseProtected) : "";
            if (settings.EncryptBackups && passphrase.Length == 0)
                throw new InvalidOperationException("التشفير مفعّل لكن لم تُحدَّد كلمة مرور التشفير.");

            var destinations = GetDestinations(settings, runFolder);
            if (destinations.Count == 0)
                throw new InvalidOperationException("لا توجد أي وجهة حفظ مفعّلة.");

            string staging = string.IsNullOrWhiteSpace(settings.StagingPath)
                ? Path.Combine(Path.GetTempPath(), "VELTATO_SecureBackup")
                : settings.StagingPath;
            if (!FolderPermissionHelper.EnsureFolderWithUserAndServicesFullControl(staging))
                _logger.Log("تنبيه: تعذّر منح صلاحيات مجلد التجهيز تلقائياً: " + staging);
            string runStaging = Directory.CreateDirectory(Path.Combine(staging, runFolder)).FullName;

            try
            {
                var sourceFiles = await BackupSourceAsync(settings, runStaging, progress);
                if (sourceFiles.Count == 0)
                    throw new InvalidOperationException("لم يُنشأ أي ملف نسخ احتياطي من المصدر.");

                var failed = new HashSet<string>();
                for (int i = 0; i < sourceFiles.Count; i++)
                {
                    string file = PrepareFile(sourceFiles[i], settings, passphrase);
                    foreach (var (name, copy) in destinations)
                    {
                        try
                        {
                            _logger.Log($"جارٍ النسخ إلى {name}: {Path.GetFileName(file)}");
                            await copy(file);
                        }
                        catch (Exception ex)
                        {
                            failed.Add(name);
                            _logger.Log($"فشل النسخ إلى {name}: {ex.Message}");
                        }
                    }
                    progress?.Report(40 + 55 * (i + 1) / sourceFiles.Count);
                }

                if (failed.Count == destinations.Count)
                    throw new InvalidOperationException("فشل النسخ إلى كل الوجهات المفعّلة.");

                if (settings.RetentionDays > 0)
                {
                    if (settings.LocalEnabled) ApplyRetention(settings.LocalBackupPath, settings.RetentionDays);
                    if (settings.OfflineEnabled) ApplyRetention(settings.OfflineBackupPath, settings.RetentionDays);
                }

                _logger.Log(failed.Count == 0
                    ? $"اكتملت النسخة الاحتياطية: {sourceFiles.Count} ملف إلى {destinations.Count} وجهة."
                    : $"اكتملت النسخة الاحتياطية مع فشل بعض الوجهات: {string.Join("، ", failed)}.");
                progress?.Report(100);
            }
            finally
            {
                try { Directory.Delete(runStaging, true); }
                catch (Exception ex) { _logger.Log("تعذّر حذف ملفات التجهيز المؤقتة: " + ex.Message); }
            }
        }

        private List<(string Name, Func<string, Task> Copy)> GetDestinations(AppSettings s, string runFolder)
        {
            var list = new List<(string, Func<string, Task>)>();
            if (s.LocalEnabled)
                list.Add(("النسخة المحلية", f => CopyToFolderAsync(s.LocalBackupPath, runFolder, f)));
            if (s.OfflineEnabled)
                list.Add(("NAS / القرص الخارجي", f => CopyToFolderAsync(s.OfflineBackupPath, runFolder, f)));
            if (s.CloudEnabled)
                list.Add(("السحابة", f => new CloudUploadService().UploadAsync(s.RclonePath, s.RcloneRemote, runFolder, f, _logger.Log)));
            if (s.FtpEnabled && s.FtpProtocol == FtpProtocolType.Api)
                list.Add(("سرفر API", f => new ApiUploadService().UploadFileAsync(s.ApiBaseUrl,
                    CredentialProtector.Unprotect(s.ApiKeyProtected), runFolder, f, s.ApiChunkSizeMb, _logger.Log)));
            else if (s.FtpEnabled)
                list.Add(("سرفر " + s.FtpProtocol.ToString().ToUpperInvariant(), f => new FtpUploadService().UploadAsync(s.FtpProtocol,
                    s.FtpHost, s.FtpPort, s.FtpUsername, CredentialProtector.Unprotect(s.FtpPasswordProtected), s.FtpUsePassiveMode,
                    s.FtpRemoteFolder, runFolder, f, _logger.Log)));
            return list;
        }

        private async Task<List<string>> BackupSourceAsync(AppSettings settings, string runStaging, IProgress<int>? progress)
        {
            var files = new List<string>();
            if (settings.SourceType == DatabaseSourceType.SqlServer)
            {
                var databases = settings.SelectedDatabases.Count > 0
                    ? settings.SelectedDatabases
                    : await _sqlService.GetDatabaseNamesAsync(settings.SqlConnectionString, settings.IncludeSystemDatabases);
                for (int i = 0; i < databases.Count; i++)
                {
                    string bak = Path.Combine(runStaging, databases[i] + ".bak");
                    try
                    {
                        _logger.Log($"جارٍ نسخ قاعدة البيانات: {databases[i]}");
                        await _sqlService.BackupDatabaseAsync(settings.SqlConnectionString, databases[i], bak);
                        files.Add(bak);
                    }
                    catch (Exception ex) { _logger.Log($"فشل نسخ قاعدة البيانات {databases[i]}: {ex.Message}"); }
                    progress?.Report(40 * (i + 1) / databases.Count);
                }
            }
            else
            {
                var sources = _accessService.GetAccessFiles(settings.AccessFolderPath);
                for (int i = 0; i < sources.Count; i++)
                {
                    string copy = Path.Combine(runStaging, Path.GetFileName(sources[i]));
                    try
                    {
                        _logger.Log($"جارٍ نسخ ملف Access: {Path.GetFileName(sources[i])}");
                        await _accessService.BackupFileAsync(sources[i], copy);
                        files.Add(copy);
                    }
                    catch (Exception ex) { _logger.Log($"فشل نسخ الملف {Path.GetFileName(sources[i])}: {ex.Message}"); }
                    progress?.Report(40 * (i + 1) / sources.Count);
                }
            }
            return files;
        }

        /// <summary>يضغط الملف (.zip) و/أو يشفّره (.enc) حسب الإعدادات ويرجع مسار الناتج.</summary>
        private string PrepareFile(string file, AppSettings settings, string passphrase)
        {
            if (settings.CompressBackups)
            {
                string zip = file + ".zip";
                using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
                using (var entry = archive.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal).Open())
                using (var input = File.OpenRead(file))
                    input.CopyTo(entry);
                _logger.Log($"تم ضغط الملف: {Path.GetFileName(zip)}");
                file = zip;
            }
            if (settings.EncryptBackups)
            {
                string enc = file + ".enc";
                EncryptFile(file, enc, passphrase);
                _logger.Log($"تم تشفير الملف (AES-256-GCM): {Path.GetFileName(enc)}");
                file = enc;
            }
            return file;
        }

        /// <summary>
        /// AES-256-GCM: الملف الناتج = ملح (16 بايت) + nonce (12 بايت) + النص المشفّر + وسم المصادقة (16 بايت)؛
        /// المفتاح من كلمة المرور عبر PBKDF2-SHA256 (200000 تكرار) بالملح نفسه.
        /// </summary>
        private static void EncryptFile(string source, string dest, string passphrase)
        {
            var salt = new byte[16];
            var nonce = new byte[12];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); rng.GetBytes(nonce); }
            byte[] key;
            using (var kdf = new Rfc2898DeriveBytes(passphrase, salt, 200_000, HashAlgorithmName.SHA256)) key = kdf.GetBytes(32);

            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce));

            using var input = File.OpenRead(source);
            using var output = File.Create(dest);
            output.Write(salt, 0, salt.Length);
            output.Write(nonce, 0, nonce.Length);
            var buffer = new byte[81920];
            var outBuffer = new byte[buffer.Length + 32];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                output.Write(outBuffer, 0, gcm.ProcessBytes(buffer, 0, read, outBuffer, 0));
            output.Write(outBuffer, 0, gcm.DoFinal(outBuffer, 0));
        }

        private static Task CopyToFolderAsync(string root, string runFolder, string file)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("لم يُحدَّد مسار هذه الوجهة.");
            string dir = Directory.CreateDirectory(Path.Combine(root, runFolder)).FullName;
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), overwrite: true);
            return Task.CompletedTask;
        }

        /// <summary>حذف مجلدات الجلسات الأقدم من عدد الأيام المحدد (فقط المجلدات التي يحمل اسمها تاريخ جلسة).</summary>
        private void ApplyRetention(string root, int days)
        {
            if (!Directory.Exists(root)) return;
            var cutoff = DateTime.Now.AddDays(-days);
            foreach (var dir in Directory.GetDirectories(root))
            {
                if (!DateTime.TryParseExact(Path.GetFileName(dir), RunFolderFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var runTime)
                    || runTime >= cutoff) continue;
                try
                {
                    Directory.Delete(dir, true);
                    _logger.Log($"حُذفت نسخة قديمة (أقدم من {days} يوم): {dir}");
                }
                catch (Exception ex) { _logger.Log($"تعذّر حذف النسخة القديمة {dir}: {ex.Message}"); }
            }
        }
    }
}

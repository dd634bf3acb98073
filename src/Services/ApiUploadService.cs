using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BackupApp.Models;

namespace BackupApp.Services
{
    /// <summary>
    /// عميل BackupReceiverApi على سرفر الشركة: مفتاح الجهاز في الترويسة X-Api-Key، والرفع على أجزاء قابلة
    /// لإعادة المحاولة والاستئناف، والسرفر يقيس حجم ما استلمه وبصمة SHA-256 بنفسه فنقارنهما بالأصل.
    /// </summary>
    public class ApiUploadService
    {
        private const int ChunkAttempts = 3;
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10), DefaultRequestHeaders = { ExpectContinue = false } };

        public async Task<(bool connected, string message)> TestConnectionAsync(string baseUrl, string apiKey)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var response = await SendAsync(HttpMethod.Get, baseUrl, apiKey, "/ping", null, cts.Token);
                return (true, "تم الاتصال بسرفر الـ API بنجاح، ومفتاح هذا الجهاز مقبول.");
            }
            catch (UnauthorizedAccessException)
            {
                return (false, "السرفر يعمل لكنه رفض مفتاح هذا الجهاز (401). تأكد من المفتاح المسجّل على السرفر.");
            }
            catch (Exception ex)
            {
                return (false, "تعذّر الوصول إلى سرفر الـ API:\n" + Reason(ex));
            }
        }

        /// <summary>Chunked, resumable upload into runFolder on the server; throws when it fails.</summary>
        public async Task UploadFileAsync(string baseUrl, string apiKey, string runFolder, string localFile, int chunkSizeMb, Action<string> log)
        {
            string name = Path.GetFileName(localFile);
            string path = "/upload/" + Uri.EscapeDataString(runFolder) + "/" + Uri.EscapeDataString(name);
            using var file = File.OpenRead(localFile);
            long length = file.Length;
            int chunkSize = Math.Max(1, chunkSizeMb) * 1024 * 1024;
            var buffer = new byte[Math.Min(chunkSize, Math.Max(1, length))];

            long offset = await HeldAsync(baseUrl, apiKey, path);
            if (offset > 0) log($"استئناف رفع {name} إلى سرفر الـ API من البايت {offset} (موجود على السرفر مسبقاً).");
            int chunks = 0;
            while (offset < length)
            {
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        // بعد أي فشل نستأنف مما يقول السرفر إنه استلمه فعلاً
                        if (attempt > 1) offset = await HeldAsync(baseUrl, apiKey, path);
                        if (offset >= length) break;
                        int want = (int)Math.Min(buffer.Length, length - offset), count = 0, n;
                        file.Position = offset;
                        while (count < want && (n = file.Read(buffer, count, want - count)) > 0) count += n;
                        var held = await JsonAsync(HttpMethod.Put, baseUrl, apiKey, $"{path}?offset={offset}", new ByteArrayContent(buffer, 0, count));
                        offset = held.GetProperty("received").GetInt64();
                        chunks++;
                        break;
                    }
                    catch (Exception ex) when (ex is not UnauthorizedAccessException && attempt < ChunkAttempts)
                    {
                        log($"فشل إرسال جزء من {name} (المحاولة {attempt} من {ChunkAttempts}): {Reason(ex)} - إعادة المحاولة...");
                        await Task.Delay(1000 * attempt);
                    }
                }
            }

            // السرفر يقيس ما استلمه بنفسه، ونحن نقارن بالأصل
            var result = await JsonAsync(HttpMethod.Post, baseUrl, apiKey, path + "/complete");
            long size = result.GetProperty("size").GetInt64();
            string serverSha = result.GetProperty("sha256").GetString() ?? "";
            file.Position = 0;
            using var sha = SHA256.Create();
            string localSha = Convert.ToHexString(sha.ComputeHash(file));
            if (size != length || !string.Equals(serverSha, localSha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"ما استلمه سرفر الـ API من {name} لا يطابق الأصل (الحجم {size} من {length} بايت، أو بصمة SHA-256 مختلفة).");
            log($"تم رفع {name} إلى سرفر الـ API ({chunks} جزء) وتطابق الحجم وبصمة SHA-256.");
        }

        public async Task<List<BackupHistoryItem>> ListBackupsAsync(string baseUrl, string apiKey, Action<string> log)
        {
            try
            {
                return (await JsonAsync(HttpMethod.Get, baseUrl, apiKey, "")).EnumerateArray().Select(e =>
                {
                    string run = e.GetProperty("run").GetString() ?? "", file = e.GetProperty("file").GetString() ?? "";
                    return new BackupHistoryItem
                    {
                        RunFolder = run,
                        FileName = file,
                        SizeBytes = e.GetProperty("size").GetInt64(),
                        Timestamp = DateTime.TryParse(e.GetProperty("modified").GetString(), out var t) ? t : null,
                        RemotePath = run + "/" + file,
                    };
                }).ToList();
            }
            catch (Exception ex)
            {
                log("تعذّر جلب قائمة النسخ من سرفر الـ API: " + Reason(ex));
                return new List<BackupHistoryItem>();
            }
        }

        public async Task<bool> DownloadBackupAsync(string baseUrl, string apiKey, string remotePath, string fileName, string destPath, Action<string> log)
        {
            try
            {
                string path = "/download/" + string.Join("/", remotePath.Split('/').Select(Uri.EscapeDataString));
                using var response = await SendAsync(HttpMethod.Get, baseUrl, apiKey, path);
                using (var output = File.Create(destPath))
                    await response.Content.CopyToAsync(output);
                log($"تم تحميل {fileName} من سرفر الـ API إلى: {destPath}");
                return true;
            }
            catch (Exception ex)
            {
                log($"تعذّر تحميل {fileName} من سرفر الـ API: {Reason(ex)}");
                return false;
            }
        }

        private static async Task<long> HeldAsync(string baseUrl, string apiKey, string path) =>
            (await JsonAsync(HttpMethod.Get, baseUrl, apiKey, path)).GetProperty("received").GetInt64();

        private static async Task<JsonElement> JsonAsync(HttpMethod method, string baseUrl, string apiKey, string path, HttpContent? content = null)
        {
            using var response = await SendAsync(method, baseUrl, apiKey, path, content);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.Clone();
        }

        private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string baseUrl, string apiKey, string path,
            HttpContent? content = null, CancellationToken ct = default)
        {
            using var request = new HttpRequestMessage(method, baseUrl.Trim().TrimEnd('/') + "/api/backups" + path) { Content = content };
            request.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
            var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.IsSuccessStatusCode) return response;
            response.Dispose();
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("السرفر رفض مفتاح هذا الجهاز (401).");
            throw new HttpRequestException($"ردّ السرفر بالرمز {(int)response.StatusCode} ({response.ReasonPhrase}).");
        }

        private static string Reason(Exception ex) => ex.GetBaseException().Message;
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BackupApp.Models;

namespace BackupApp.Services
{
    public class ApiUploadService
    {
        public Task<(bool connected, string message)> TestConnectionAsync(string baseUrl, string apiKey)
            => throw new NotImplementedException("issue 5: Company server over the API");

        /// <summary>Chunked, resumable upload into runFolder on the server; throws when it fails.</summary>
        public Task UploadFileAsync(string baseUrl, string apiKey, string runFolder, string localFile, int chunkSizeMb, Action<string> log)
            => throw new NotImplementedException("issue 5: Company server over the API");

        public Task<List<BackupHistoryItem>> ListBackupsAsync(string baseUrl, string apiKey, Action<string> log)
            => throw new NotImplementedException("issue 5: Company server over the API");

        public Task<bool> DownloadBackupAsync(string baseUrl, string apiKey, string remotePath, string fileName, string destPath, Action<string> log)
            => throw new NotImplementedException("issue 5: Company server over the API");
    }
}

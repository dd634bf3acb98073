using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BackupApp.Models;

namespace BackupApp.Services
{
    public class CloudUploadService
    {
        /// <summary>rclone copy of the file into &lt;remote&gt;/&lt;runFolder&gt;; throws when it fails.</summary>
        public Task UploadAsync(string rclonePath, string remote, string runFolder, string localFile, Action<string> log)
            => throw new NotImplementedException("issue 7: Cloud through rclone");

        public Task<List<BackupHistoryItem>> ListRemoteAsync(string rclonePath, string remote, Action<string> log)
            => throw new NotImplementedException("issue 7: Cloud through rclone");

        public Task<bool> DownloadFileAsync(string rclonePath, string remotePath, string destFolder, Action<string> log)
            => throw new NotImplementedException("issue 7: Cloud through rclone");
    }
}

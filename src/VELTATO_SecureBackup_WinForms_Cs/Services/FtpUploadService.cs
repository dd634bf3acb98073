using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BackupApp.Models;

namespace BackupApp.Services
{
    public class FtpUploadService
    {
        public Task<(bool connected, string message)> TestConnectionAsync(FtpProtocolType protocol, string host, int port, string user, string password, bool passive)
            => throw new NotImplementedException("issue 6: Company server over SFTP, FTPS and FTP");

        /// <summary>Upload into remoteFolder/runFolder/, creating the folders; throws when it fails.</summary>
        public Task UploadAsync(FtpProtocolType protocol, string host, int port, string user, string password, bool passive,
            string remoteFolder, string runFolder, string localFile, Action<string> log)
            => throw new NotImplementedException("issue 6: Company server over SFTP, FTPS and FTP");

        public List<BackupHistoryItem> ListRemoteSftp(string host, int port, string user, string password, string folder, Action<string> log)
            => throw new NotImplementedException("issue 6: Company server over SFTP, FTPS and FTP");

        public List<BackupHistoryItem> ListRemoteFtp(bool ftps, string host, int port, string user, string password, bool passive, string folder, Action<string> log)
            => throw new NotImplementedException("issue 6: Company server over SFTP, FTPS and FTP");

        public bool DownloadSftp(string host, int port, string user, string password, string remotePath, string destPath, Action<string> log)
            => throw new NotImplementedException("issue 6: Company server over SFTP, FTPS and FTP");

        public bool DownloadFtp(bool ftps, string host, int port, string user, string password, bool passive, string remotePath, string destPath, Action<string> log)
            => throw new NotImplementedException("issue 6: Company server over SFTP, FTPS and FTP");
    }
}

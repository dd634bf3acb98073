using System;
using System.Threading.Tasks;
using BackupApp.Models;

namespace BackupApp.Services
{
    public class BackupOrchestrator
    {
        private readonly AppLogger _logger;

        public BackupOrchestrator(AppLogger logger) { _logger = logger; }

        public Task RunFullBackupAsync(AppSettings settings, IProgress<int>? progress = null)
            => throw new NotImplementedException("issue 3: The backup run");
    }
}

using System;
using System.Collections.Generic;
using BackupApp.Models;

namespace BackupApp.Services
{
    public class BackupHistoryService
    {
        public List<BackupHistoryItem> ListLocalFolder(string path)
            => throw new NotImplementedException("issue 3: The backup run");
    }
}

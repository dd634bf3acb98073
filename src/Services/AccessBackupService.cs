/*
 * Lists Access database files in one folder and copies one file to a destination, retrying briefly
 * on I/O errors.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
namespace BackupApp.Services
{
    public class AccessBackupService
    {
        public List<string> GetAccessFiles(string folderPath)
        {
            var result = new List<string>();
            // A missing folder yields an empty list rather than an exception.
            if (!Directory.Exists(folderPath)) return result;
            result.AddRange(Directory.GetFiles(folderPath, "*.accdb", SearchOption.TopDirectoryOnly));
            result.AddRange(Directory.GetFiles(folderPath, "*.mdb", SearchOption.TopDirectoryOnly));
            return result;
        }
        public async Task BackupFileAsync(string sourceFile, string destFile)
        {
            int attempts = 3;
            while (true)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
                    File.Copy(sourceFile, destFile, overwrite: true);
                    break;
                }
                catch (IOException) when (attempts > 0)
                {
                    attempts--;
                    await Task.Delay(1500);
                }
            }
        }
    }
}

using System;
using System.IO;
using System.Text.Json;
using BackupApp.Models;

namespace BackupApp.Services
{
    public static class SettingsService
    {
        public static string DataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VELTATO SecureBackup");

        private static string SettingsPath => Path.Combine(DataFolder, "settings.json");

        public static AppSettings Load()
        {
            if (!File.Exists(SettingsPath)) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

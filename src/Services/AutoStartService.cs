using Microsoft.Win32;
using System.Windows.Forms;

namespace BackupApp.Services
{
    /// <summary>تشغيل البرنامج مع ويندوز: قيمة في مفتاح Run للمستخدم الحالي تشغّله مقيماً في شريط المهام.</summary>
    public static class AutoStartService
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "VELTATO SecureBackup";

        public static bool IsEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            return key?.GetValue(ValueName) != null;
        }

        public static void SetEnabled(bool enabled)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
                key.SetValue(ValueName, $"\"{Application.ExecutablePath}\" --tray");
            else if (key.GetValue(ValueName) != null)
                key.DeleteValue(ValueName);
        }
    }
}

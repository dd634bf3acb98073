using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace BackupApp.Services
{
    /// <summary>
    /// مهمة يومية في Windows Task Scheduler (schtasks) تشغّل البرنامج بـ --silent كشبكة أمان
    /// إلى جانب الجدولة داخل البرنامج المقيم في شريط المهام.
    /// </summary>
    public class ScheduleService
    {
        private const string TaskName = "VELTATO SecureBackup";

        public bool ApplySchedule(bool enabled, string time, Action<string> log)
        {
            int code;
            if (enabled)
            {
                string command = $"\\\"{Application.ExecutablePath}\\\" --silent";
                code = Run($"/Create /SC DAILY /TN \"{TaskName}\" /TR \"{command}\" /ST {time} /F", log);
            }
            else
            {
                code = Run($"/Query /TN \"{TaskName}\"", log);
                if (code == 1) return true; // لا توجد مهمة لحذفها
                if (code == 0) code = Run($"/Delete /TN \"{TaskName}\" /F", log);
            }
            if (code == 0) log(enabled ? $"تم ضبط المهمة اليومية في Task Scheduler على الساعة {time}." : "تم حذف المهمة المجدولة من Task Scheduler.");
            else if (code > 0) log($"تعذّر ضبط المهمة المجدولة في Task Scheduler (رمز الخروج {code}).");
            return code == 0;
        }

        /// <summary>يشغّل schtasks ويكتب مخرجاته في السجل؛ يعيد رمز الخروج أو -1 إن تعذّر تشغيله.</summary>
        private static int Run(string arguments, Action<string> log)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo("schtasks", arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                })!;
                var error = p.StandardError.ReadToEndAsync();
                string output = (p.StandardOutput.ReadToEnd() + error.Result).Trim();
                p.WaitForExit();
                if (output.Length > 0) log("schtasks: " + output);
                return p.ExitCode;
            }
            catch (Exception ex)
            {
                log("تعذّر تشغيل schtasks لضبط المهمة المجدولة: " + ex.Message);
                return -1;
            }
        }
    }
}

/*
 * Chooses between a headless run and the tray app from command-line switches. The headless path
 * loads settings and applies a once-per-day guard, shared with the tray scheduler through
 * LastScheduledRunDate, before running one full backup.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BackupApp.Services;
using BackupApp.Models;

namespace BackupApp
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool silent = args.Contains("--silent", StringComparer.OrdinalIgnoreCase);
            // --silent takes priority over --tray and returns before any WinForms initialization,
            // blocking until the backup finishes.
            if (silent) { RunSilentAsync().GetAwaiter().GetResult(); return; }

            bool startMinimized = args.Contains("--tray", StringComparer.OrdinalIgnoreCase);
            ApplicationConfiguration.Initialize();
            Application.Run(new TrayApplicationContext(startMinimized));
        }

        private static async System.Threading.Tasks.Task RunSilentAsync()
        {
            var logger = new AppLogger();
            try
            {
                var settings = SettingsService.Load();

                // ضمان تشغيل الجدولة لمرة واحدة فقط في اليوم
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                // The guard only applies when scheduling is enabled; otherwise every silent launch
                // backs up.
                if (settings.ScheduleEnabled && settings.LastScheduledRunDate == today)
                {
                    logger.Log("تم تنفيذ النسخة المجدولة لهذا اليوم مسبقاً (على الأرجح عبر البرنامج المقيم في شريط المهام) - تم تخطي هذا التشغيل المكرر.");
                    return;
                }

                if (settings.ScheduleEnabled)
                {
                    // The date is saved before the backup starts, so a run that then fails still
                    // counts as today's run for both the silent and tray paths.
                    settings.LastScheduledRunDate = today;
                    SettingsService.Save(settings);
                }

                var orchestrator = new BackupOrchestrator(logger);
                await orchestrator.RunFullBackupAsync(settings);
            }
            catch (Exception ex) { logger.Log("خطأ عام أثناء التشغيل الصامت: " + ex.Message); }
        }
    }
}

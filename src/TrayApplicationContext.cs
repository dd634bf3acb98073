/*
 * Keeps the app resident in the notification area. A context menu and double-click open the
 * operator screen, a PIN-gated settings screen, an immediate backup or exit, while a one-minute
 * timer checks the saved schedule. Settings are reloaded from SettingsService on every check and
 * action, and their LastScheduledRunDate is the once-a-day marker also honoured by the silent
 * command-line run. All handlers run on the UI thread, so the _backupRunning flag alone keeps
 * backups from overlapping.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using BackupApp.Services;
using BackupApp.Models;

namespace BackupApp
{
    public class TrayApplicationContext : ApplicationContext
    {
        private readonly NotifyIcon _trayIcon;
        private readonly System.Windows.Forms.Timer _schedulerTimer;
        private readonly AppLogger _logger = new();
        private OperatorForm? _operatorForm;
        private MainForm? _settingsForm;
        /// <summary>
        /// Set and cleared only on the UI thread, where the timer and menu handlers and the await
        /// continuations all run, so no lock is used.
        /// </summary>
        private bool _backupRunning;

        public TrayApplicationContext(bool startMinimized = false)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("فتح شاشة النسخ الاحتياطي", null, (_, _) => ShowOperatorForm());
            menu.Items.Add("تشغيل نسخة احتياطية الآن", null, async (_, _) => await RunBackupNowAsync(fromMenu: true));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("⚙ الإعدادات الكاملة (للمسؤول)", null, (_, _) => OpenFullSettings());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("خروج نهائي من البرنامج", null, (_, _) => ExitApplication());

            _trayIcon = new NotifyIcon
            {
                Icon = SystemIcons.Shield,
                Text = "VELTATO SecureBackup - نظام النسخ الاحتياطي",
                Visible = true,
                ContextMenuStrip = menu
            };
            _trayIcon.DoubleClick += (_, _) => ShowOperatorForm();

            _schedulerTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            _schedulerTimer.Tick += async (_, _) => await CheckScheduleAsync();
            _schedulerTimer.Start();
            // An immediate check covers a launch after the scheduled time without waiting a minute
            // for the first tick.
            _ = CheckScheduleAsync();

            if (!startMinimized) { ShowOperatorForm(); }
            else { _trayIcon.ShowBalloonTip(3000, "VELTATO SecureBackup", "يعمل البرنامج في الخلفية وجاهز لتنفيذ النسخ الاحتياطي المجدول.", ToolTipIcon.Info); }
        }

        private void ShowOperatorForm()
        {
            // A closed non-modal form is disposed, so the reference is replaced rather than shown
            // again.
            if (_operatorForm == null || _operatorForm.IsDisposed)
            {
                // تمرير وظيفة فتح شاشة المسؤول المحمية برمز PIN إلى شاشة المشغل
                _operatorForm = new OperatorForm(OpenFullSettings);
                _operatorForm.Show();
            }
            else { if (_operatorForm.WindowState == FormWindowState.Minimized) _operatorForm.WindowState = FormWindowState.Normal; _operatorForm.Activate(); }
        }

        private void OpenFullSettings()
        {
            // يطلب البرنامج رمز PIN قبل فتح شاشة الإعدادات الكاملة.
            // إذا لم يكن هناك رمز PIN محفوظ يُفتح مباشرة بدون سؤال
            var settings = SettingsService.Load();
            // Settings are reread here, so a PIN changed in the settings screen applies the next
            // time it is opened.
            if (!string.IsNullOrEmpty(settings.SettingsPinHash))
            {
                var entered = PinDialog.Prompt("رمز الوصول مطلوب", "أدخل رمز الوصول لفتح شاشة الإعدادات الكاملة:");
                if (entered == null) return; // ألغى المشغل
                if (!PinProtectionService.Verify(entered, settings.SettingsPinHash))
                {
                    MessageBox.Show("رمز الوصول غير صحيح.", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            if (_settingsForm == null || _settingsForm.IsDisposed) { _settingsForm = new MainForm(); _settingsForm.Show(); }
            else { if (_settingsForm.WindowState == FormWindowState.Minimized) _settingsForm.WindowState = FormWindowState.Normal; _settingsForm.Activate(); }
        }

        private async Task RunBackupNowAsync(bool fromMenu)
        {
            if (_backupRunning)
            {
                // A scheduled call that finds a backup running returns silently, yet
                // CheckScheduleAsync has already saved today's date, so that day's scheduled run
                // is dropped.
                if (fromMenu) _trayIcon.ShowBalloonTip(3000, "VELTATO SecureBackup", "توجد عملية نسخ احتياطي قيد التنفيذ بالفعل.", ToolTipIcon.Warning);
                return;
            }

            _backupRunning = true;
            try
            {
                var settings = SettingsService.Load();
                var orchestrator = new BackupOrchestrator(_logger);
                _trayIcon.ShowBalloonTip(3000, "VELTATO SecureBackup", "بدأ تشغيل نسخة احتياطية...", ToolTipIcon.Info);
                await orchestrator.RunFullBackupAsync(settings);
                _trayIcon.ShowBalloonTip(4000, "VELTATO SecureBackup", "اكتملت النسخة الاحتياطية بنجاح.", ToolTipIcon.Info);
            }
            catch (Exception ex) { _trayIcon.ShowBalloonTip(6000, "VELTATO SecureBackup", "فشلت النسخة الاحتياطية: " + ex.Message, ToolTipIcon.Error); }
            finally { _backupRunning = false; }
        }

        private async Task CheckScheduleAsync()
        {
            var settings = SettingsService.Load();
            if (!settings.ScheduleEnabled) return;

            // TimeSpan.TryParse accepts forms such as 08:30; an unparsable value is logged again
            // on every tick.
            if (!TimeSpan.TryParse(settings.ScheduleTime, out var target))
            {
                _logger.Log($"تعذّر فهم وقت الجدولة المحفوظ: '{settings.ScheduleTime}'.");
                return;
            }

            var now = DateTime.Now;
            string today = now.ToString("yyyy-MM-dd");
            if (settings.LastScheduledRunDate == today) return; // تم التنفيذ اليوم مسبقاً
            if (now.TimeOfDay < target) return; // لم يحن الموعد بعد

            // إذا تأخرنا أكثر من ساعتين عن وقت الجدولة لا تُنفَّذ النسخة ولا تُسجَّل كأنها منفذة
            if (now.TimeOfDay - target > TimeSpan.FromHours(2))
            {
                _logger.Log($"تخطّي النسخة المجدولة لهذا اليوم: تأخرنا أكثر من ساعتين عن الموعد المحدد ({settings.ScheduleTime}).");
                return;
            }

            _logger.Log($"حان وقت النسخة المجدولة ({settings.ScheduleTime}) - جارٍ التنفيذ الآن...");
            // The date is saved before awaiting the backup so that ticks arriving while it runs
            // stop at the date check above.
            settings.LastScheduledRunDate = today;
            SettingsService.Save(settings);
            await RunBackupNowAsync(fromMenu: false);
        }

        private void ExitApplication()
        {
            if (MessageBox.Show("سيؤدي هذا لإيقاف الجدولة التلقائية بالكامل طالما البرنامج غير مقيم في شريط المهام.\nهل تريد الخروج فعلاً؟", "تأكيد الخروج", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Hiding the icon first keeps it from lingering in the notification area after exit;
            // stopping the timer keeps a tick from starting a backup during shutdown.
            _trayIcon.Visible = false;
            _schedulerTimer.Stop();
            _operatorForm?.Close();
            _settingsForm?.Close();
            Application.Exit();
        }
    }
}

using System.Diagnostics;
using System.Text.Json;
using BackupApp;
using BackupApp.Services;
using Microsoft.Win32;
using Xunit;

namespace SecureBackup.Tests;

/// <summary>The schedule, with the schtasks stand-in (stubs/schtasks) first on PATH and its tasks under the test's folder.</summary>
public class ScheduleTests : TestHome
{
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH")!;

    public ScheduleTests()
    {
        Environment.SetEnvironmentVariable("PATH", Stub("schtasks") + Path.PathSeparator + OriginalPath);
        Environment.SetEnvironmentVariable("SCHTASKS_STORE", Dir("tasks"));
    }

    /// <summary>"schedule time command" of the program's task in the stand-in's store, or null.</summary>
    private string? Task()
    {
        var file = Path.Combine(Root, "tasks", "VELTATO%20SecureBackup.json");
        if (!File.Exists(file)) return null;
        var t = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        return $"{t.GetProperty("schedule")} {t.GetProperty("time")} {t.GetProperty("command")}";
    }

    private static void SetSchedule(Form form, bool on, int hour, int minute)
    {
        Ui.Field<CheckBox>(form, "_chkScheduleEnabled").Checked = on;
        Ui.Field<DateTimePicker>(form, "_dtpScheduleTime").Value = DateTime.Today.AddHours(hour).AddMinutes(minute);
    }

    [Fact]
    public void OperatorSaveScheduleCreatesReplacesAndDeletesTheDailyTask()
    {
        Ui.Run(() =>
        {
            using var d = new Ui.Dialogs(_ => DialogResult.OK);
            var form = new OperatorForm(() => { });
            form.Show();
            SetSchedule(form, true, 2, 30);
            Ui.Field<CheckBox>(form, "_chkAutoStart").Checked = true;
            Ui.Call(form, "SaveSchedule");
            Assert.Equal($"DAILY 02:30 \"{Application.ExecutablePath}\" --silent", Task());
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal($"\"{Application.ExecutablePath}\" --tray", run?.GetValue("VELTATO SecureBackup"));

            SetSchedule(form, true, 3, 15);
            Ui.Call(form, "SaveSchedule");
            Assert.StartsWith("DAILY 03:15 ", Task());

            SetSchedule(form, false, 3, 15);
            Ui.Field<CheckBox>(form, "_chkAutoStart").Checked = false;
            Ui.Call(form, "SaveSchedule");
            Assert.Null(Task());
            Assert.False(AutoStartService.IsEnabled());
        });
    }

    [Fact]
    public void SettingsWindowSaveAppliesTheScheduleAndWarnsWhenSchtasksFails()
    {
        Ui.Run(() =>
        {
            using var d = new Ui.Dialogs(_ => DialogResult.OK);
            var form = Ui.SettingsWindow(d);
            SetSchedule(form, true, 4, 0);
            Ui.Call(form, "SaveSettingsFromUi", true);
            Assert.StartsWith("DAILY 04:00 ", Task());
            Assert.Contains("تم حفظ الإعدادات بنجاح", d.Messages.Last());

            // a store that can't be written: schtasks fails, the settings are saved with a warning
            var blocked = Path.Combine(Root, "blocked");
            File.WriteAllText(blocked, "");
            Environment.SetEnvironmentVariable("SCHTASKS_STORE", blocked);
            SetSchedule(form, true, 5, 0);
            Ui.Call(form, "SaveSettingsFromUi", true);
            Assert.StartsWith("تنبيه", d.Messages.Last());
            Assert.Equal("05:00", SettingsService.Load().ScheduleTime);
            Assert.Contains("Access is denied", Ui.Field<TextBox>(form, "_txtLog").Text);
        });
    }

    [Fact]
    public void TraySchedulerRunsTheBackupOnceWhenDueOnly()
    {
        var settings = AccessSettings();
        int Runs() => Directory.GetDirectories(settings.LocalBackupPath).Length;
        Ui.Run(() =>
        {
            var tray = Ui.Tray(startMinimized: true); // schedule still off at its own first check
            void Check(string time)
            {
                settings.ScheduleEnabled = true;
                settings.ScheduleTime = time;
                SettingsService.Save(settings);
                Ui.CallAsync(tray, "CheckScheduleAsync");
            }
            var now = DateTime.Now;
            if (now.TimeOfDay < new TimeSpan(23, 59, 0)) Check("23:59"); // too early
            if (now.TimeOfDay > new TimeSpan(2, 1, 0))
            {
                Check("00:00"); // more than two hours late
                Assert.Contains("تأخرنا أكثر من ساعتين", File.ReadAllText(AppLogger.LogFilePath));
            }
            Assert.Equal(0, Runs());

            Check(now.ToString("HH:mm"));
            Assert.Equal(1, Runs());
            Assert.Equal(now.ToString("yyyy-MM-dd"), SettingsService.Load().LastScheduledRunDate);
            Ui.CallAsync(tray, "CheckScheduleAsync"); // done today
            Assert.Equal(1, Runs());
        });
    }

    [Fact]
    public void SilentRunTwiceOnAScheduledDayBacksUpOnce()
    {
        var settings = AccessSettings();
        settings.ScheduleEnabled = true;
        SettingsService.Save(settings);
        for (int i = 0; i < 2; i++)
        {
            // the child inherits this test's XDG folders
            using var p = Process.Start("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "VELTATO_SecureBackup.exe")}\" --silent");
            Assert.True(p.WaitForExit(120_000));
        }
        Assert.Single(Directory.GetDirectories(settings.LocalBackupPath));
        Assert.Contains("تم تخطي هذا التشغيل المكرر", File.ReadAllText(AppLogger.LogFilePath));
    }
}

using System.Text.Json;
using BackupApp;
using BackupApp.Services;
using Microsoft.Win32;
using Xunit;

namespace SecureBackup.Tests;

public class WindowsTests : TestHome
{
    public WindowsTests()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\veltato\bkapp", false);
    }

    private static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().Single(f => !f.IsDisposed);

    private static void Click(Control link) => Ui.Call(link, "OnClick", EventArgs.Empty);

    private static LinkLabel Link(Control root, string text) =>
        root.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).OfType<LinkLabel>().Single(l => l.Text == text);

    [Fact]
    public void TrayStartsWithTheOperatorWindowOrInTheTrayOnly()
    {
        Ui.Run(() =>
        {
            var tray = Ui.Tray(startMinimized: true);
            Assert.Empty(Application.OpenForms.OfType<OperatorForm>());
            tray.Dispose();

            tray = Ui.Tray();
            var first = Open<OperatorForm>();
            first.WindowState = FormWindowState.Minimized;
            Ui.Call(tray, "ShowOperatorForm");
            Assert.Same(first, Open<OperatorForm>());
        });
    }

    [Fact]
    public void FullSettingsAskForThePinAndRefuseAWrongOne()
    {
        var settings = SettingsService.Load();
        settings.SettingsPinHash = PinProtectionService.Hash("2468");
        SettingsService.Save(settings);
        string pin = "1111";
        Ui.Run(() =>
        {
            using var dialogs = new Ui.Dialogs(f =>
            {
                if (f is PinDialog) Ui.Field<TextBox>(f, "_txtPin").Text = pin;
                return DialogResult.OK;
            });
            var tray = Ui.Tray();
            var link = Link(Open<OperatorForm>(), "⚙ الإعدادات الكاملة (للمسؤول)");

            Click(link);
            Assert.Contains("رمز الوصول غير صحيح", dialogs.Messages.Last());
            Assert.Empty(Application.OpenForms.OfType<MainForm>());

            pin = "2468";
            Click(link);
            Ui.Until(() => dialogs.Messages.Any(m => m.StartsWith("تجربة: النسخة التجريبية فعّالة. تبقى 30 يوم.")));
            Assert.Single(Application.OpenForms.OfType<MainForm>());
        });
    }

    [Fact]
    public void ExitAsksFirst()
    {
        Ui.Run(() =>
        {
            var answer = DialogResult.No;
            using var dialogs = new Ui.Dialogs(_ => answer);
            var tray = Ui.Tray();
            Ui.Call(tray, "ExitApplication");
            Assert.Contains("هل تريد الخروج فعلاً", dialogs.Messages.Last());
            Assert.True(Ui.Field<NotifyIcon>(tray, "_trayIcon").Visible);

            answer = DialogResult.Yes;
            Ui.Call(tray, "ExitApplication");
            Assert.False(Ui.Field<NotifyIcon>(tray, "_trayIcon").Visible);
            Assert.Empty(Application.OpenForms.OfType<OperatorForm>());
            Ui.Wait(Task.Delay(200)); // the quit that Application.Exit posted would end the next test's dialogs
        });
    }

    [Fact]
    public void SettingsWindowAboutStagingAndPin()
    {
        var staging = Path.Combine(Root, "staging-new");
        Ui.Run(() =>
        {
            using var dialogs = new Ui.Dialogs(f => f switch
            {
                _ when f.Text == "Browse For Folder" => Ui.PickFolder(f, Root),
                ChangePinForm => FillPin(f),
                _ => DialogResult.Yes
            });
            var form = Ui.SettingsWindow(dialogs);

            Click(form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<LinkLabel>().Single(l => l.Text.StartsWith("حول البرنامج")));
            Assert.Contains("info@vendor.example", dialogs.Messages.Last());

            Ui.Call(form, "FixStagingPermissions");
            Assert.Contains("حدد مسار مجلد التجهيز أولاً", dialogs.Messages.Last());
            Ui.Field<Button>(form, "_btnBrowseStaging").PerformClick();
            Assert.Equal(Root, Ui.Field<TextBox>(form, "_txtStagingPath").Text);
            Ui.Field<TextBox>(form, "_txtStagingPath").Text = staging;
            Ui.Call(form, "FixStagingPermissions");
            Assert.True(Directory.Exists(staging));
            Assert.StartsWith("إصلاح الصلاحيات", dialogs.Messages.Last());

            Ui.Call(form, "SetPin");
            Assert.True(PinProtectionService.Verify("9876", SettingsService.Load().SettingsPinHash));
            Assert.True(Ui.Field<Button>(form, "_btnRemovePin").Enabled);
            Ui.Call(form, "RemovePin");
            Assert.Equal("", SettingsService.Load().SettingsPinHash);
        });

        static DialogResult FillPin(Form f)
        {
            Ui.Field<TextBox>(f, "_txtNewPin").Text = "9876";
            Ui.Field<TextBox>(f, "_txtConfirmPin").Text = "9876";
            Ui.Call(f, "TrySave");
            return DialogResult.None;
        }
    }

    [Fact]
    public void ChangingThePinChecksTheCurrentOneLengthAndConfirmation()
    {
        Ui.Run(() =>
        {
            var form = new ChangePinForm(PinProtectionService.Hash("1234"));
            string Try(string current, string fresh, string confirm)
            {
                Ui.Field<TextBox>(form, "_txtCurrentPin").Text = current;
                Ui.Field<TextBox>(form, "_txtNewPin").Text = fresh;
                Ui.Field<TextBox>(form, "_txtConfirmPin").Text = confirm;
                Ui.Call(form, "TrySave");
                return Ui.Field<Label>(form, "_lblError").Text;
            }
            Assert.Contains("الرمز الحالي غير صحيح", Try("9999", "5678", "5678"));
            Assert.Contains("4 خانات على الأقل", Try("1234", "567", "567"));
            Assert.Contains("غير متطابقين", Try("1234", "5678", "5679"));
            Assert.Equal("", Try("1234", " 5678 ", "5678"));
            Assert.Equal("5678", form.NewPin);
        });
    }

    [Fact]
    public void TrialStatesAndAnUnsignedLicence()
    {
        var trial = new TrialManager();
        Assert.Equal(TrialState.Active, trial.CheckTrialStartupAsync(false).Result);
        Assert.Equal(30, trial.RemainingDays());

        trial.CurrentTrial!.TrialStartUtc = DateTime.UtcNow.AddDays(-31);
        trial.SaveLocalTrial();
        Assert.Equal(TrialState.Expired, new TrialManager().CheckTrialStartupAsync(false).Result);

        File.Delete(Path.Combine(Root, "data", ".bk_tral.dat"));
        Assert.Equal(TrialState.EndedByDeletion, new TrialManager().CheckTrialStartupAsync(false).Result);

        var payload = JsonSerializer.Serialize(new { ProductKey = "K", InvoiceNo = "1", HWID = DeviceFingerprint.GetStableFingerprintSha256() });
        File.WriteAllText(LicenseHelper.LicenseFilePath, JsonSerializer.Serialize(new
        {
            Payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload)),
            Signature = Convert.ToBase64String(new byte[256])
        }));
        Assert.False(LicenseHelper.IsLicensedLocal(out _, out var reason));
        Assert.NotEqual("", reason);
    }
}

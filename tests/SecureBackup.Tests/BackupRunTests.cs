using System.IO.Compression;
using BackupApp;
using BackupApp.Models;
using BackupApp.Services;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;
using Xunit;

namespace SecureBackup.Tests;

public class BackupRunTests : TestHome
{
    /// <summary>Restores a file as a user would with the passphrase: salt | nonce | AES-256-GCM ciphertext and tag.</summary>
    private static byte[] Decrypt(string file, string passphrase)
    {
        var data = File.ReadAllBytes(file);
        using var kdf = new Rfc2898DeriveBytes(passphrase, data.Take(16).ToArray(), 200_000, HashAlgorithmName.SHA256);
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(false, new AeadParameters(new KeyParameter(kdf.GetBytes(32)), 128, data.Skip(16).Take(12).ToArray()));
        var plain = new byte[gcm.GetOutputSize(data.Length - 28)];
        int n = gcm.ProcessBytes(data, 28, data.Length - 28, plain, 0);
        gcm.DoFinal(plain, n);
        return plain;
    }

    private static string Unzip(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        using var reader = new StreamReader(archive.Entries.Single().Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public void OperatorRunNowZipsEncryptsAndCopiesToLocalAndNas()
    {
        var settings = AccessSettings();
        settings.OfflineEnabled = true;
        settings.OfflineBackupPath = Dir("nas");
        settings.EncryptBackups = true;
        settings.EncryptionPassphraseProtected = CredentialProtector.Protect("correct horse");
        SettingsService.Save(settings);

        Ui.Run(() =>
        {
            using var dialogs = new Ui.Dialogs(_ => DialogResult.OK);
            var form = new OperatorForm(() => { });
            form.Show();
            Ui.CallAsync(form, "RunBackupAsync");
            Assert.Equal(100, Ui.Field<ProgressBar>(form, "_progressBar").Value);
            Assert.Contains("اكتملت", Ui.Field<TextBox>(form, "_txtLog").Text);
        });

        foreach (var root in new[] { settings.LocalBackupPath, settings.OfflineBackupPath })
        {
            var run = Assert.Single(Directory.GetDirectories(root));
            var files = Directory.GetFiles(run).Select(Path.GetFileName).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { "sales.accdb.zip.enc", "stock.mdb.zip.enc" }, files);
            Assert.Equal("data of sales.accdb", Unzip(Decrypt(Path.Combine(run, "sales.accdb.zip.enc"), "correct horse")));
            Assert.Throws<InvalidCipherTextException>(() => Decrypt(Path.Combine(run, "sales.accdb.zip.enc"), "wrong horse"));
        }
        Assert.Empty(Directory.GetFileSystemEntries(settings.StagingPath));
        Assert.Contains("اكتملت النسخة الاحتياطية", File.ReadAllText(AppLogger.LogFilePath));
    }

    [Fact]
    public void SettingsWindowChecksBeforeRunningAndListsAccessFiles()
    {
        var settings = AccessSettings();
        SettingsService.Save(settings);
        Ui.Run(() =>
        {
            using var dialogs = new Ui.Dialogs(_ => DialogResult.OK);
            var form = Ui.SettingsWindow(dialogs);
            Assert.Equal(new[] { "sales.accdb", "stock.mdb" }, Ui.Field<ListBox>(form, "_lstAccessFiles").Items.Cast<string>().OrderBy(x => x));

            Ui.Field<CheckBox>(form, "_chkLocalEnabled").Checked = false;
            Ui.CallAsync(form, "RunBackupAsync");
            Assert.Contains("وجهة واحدة على الأقل", dialogs.Messages.Last());

            Ui.Field<CheckBox>(form, "_chkLocalEnabled").Checked = true;
            Ui.Field<CheckBox>(form, "_chkEncryptBackups").Checked = true;
            Ui.CallAsync(form, "RunBackupAsync");
            Assert.Contains("لم تُدخل كلمة مرور", dialogs.Messages.Last());
            Assert.Empty(Directory.GetDirectories(settings.LocalBackupPath));

            Ui.Field<CheckBox>(form, "_chkEncryptBackups").Checked = false;
            Ui.CallAsync(form, "RunBackupAsync");
            Assert.Contains("اكتملت عملية النسخ الاحتياطي", dialogs.Messages.Last());
        });
        Assert.Equal(2, Directory.GetFiles(Assert.Single(Directory.GetDirectories(settings.LocalBackupPath)), "*.zip").Length);
    }

    [Fact]
    public void TrayRunNowRefusesASecondRunWhileOneRuns()
    {
        var settings = AccessSettings();
        SettingsService.Save(settings);
        Ui.Run(() =>
        {
            var tray = Ui.Tray(startMinimized: true);
            var running = typeof(TrayApplicationContext).GetField("_backupRunning", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            running.SetValue(tray, true);
            Ui.CallAsync(tray, "RunBackupNowAsync", true);
            Assert.Empty(Directory.GetDirectories(settings.LocalBackupPath));

            running.SetValue(tray, false);
            Ui.CallAsync(tray, "RunBackupNowAsync", true);
            Assert.Single(Directory.GetDirectories(settings.LocalBackupPath));
            Assert.False((bool)running.GetValue(tray)!);
        });
    }

    [Fact]
    public void HistoryListsLocalAndNasRunsAndDownloadsTheChosenFile()
    {
        var settings = AccessSettings();
        settings.OfflineEnabled = true;
        settings.OfflineBackupPath = Dir("nas");
        settings.CompressBackups = false;
        SettingsService.Save(settings);
        new BackupOrchestrator(new AppLogger()).RunFullBackupAsync(settings).GetAwaiter().GetResult();
        var target = Dir("restored");

        Ui.Run(() =>
        {
            using var dialogs = new Ui.Dialogs(f => f.Text == "Browse For Folder" ? Ui.PickFolder(f, target) : DialogResult.No);
            var form = new OperatorForm(() => { });
            form.Show();
            var grid = Ui.Field<DataGridView>(form, "_dgvHistory");

            Ui.Call(form, "DownloadSelectedAsync");
            Assert.Contains("اختر نسخة من القائمة أولاً", dialogs.Messages.Last());

            foreach (var source in new[] { 1, 0 })
            {
                Ui.Field<ComboBox>(form, "_cmbHistorySource").SelectedIndex = source;
                Ui.CallAsync(form, "RefreshHistoryAsync");
                Assert.Equal(2, grid.Rows.Count);
            }
            var item = (BackupHistoryItem)grid.Rows[1].Tag;
            Assert.StartsWith(settings.LocalBackupPath, item.RemotePath);
            grid.Rows[1].Selected = true;
            Ui.Field<ComboBox>(form, "_cmbHistorySource").SelectedIndex = 3;
            Ui.CallAsync(form, "DownloadSelectedAsync");
            Assert.Equal("data of " + item.FileName, File.ReadAllText(Path.Combine(target, item.FileName)));
        });
    }

    [Fact]
    public void RetentionRemovesOnlyOldRunFolders()
    {
        var settings = AccessSettings();
        settings.RetentionDays = 7;
        var old = Dir(Path.Combine("local", DateTime.Now.AddDays(-8).ToString("yyyy-MM-dd_HH-mm-ss")));
        var recent = Dir(Path.Combine("local", DateTime.Now.AddDays(-6).ToString("yyyy-MM-dd_HH-mm-ss")));
        var other = Dir(Path.Combine("local", "keep-me"));

        new BackupOrchestrator(new AppLogger()).RunFullBackupAsync(settings).GetAwaiter().GetResult();
        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(recent) && Directory.Exists(other));
        Assert.Equal(3, Directory.GetDirectories(settings.LocalBackupPath).Length);

        settings.RetentionDays = 0;
        var ancient = Dir(Path.Combine("local", "2000-01-01_00-00-00"));
        new BackupOrchestrator(new AppLogger()).RunFullBackupAsync(settings).GetAwaiter().GetResult();
        Assert.True(Directory.Exists(ancient));
    }

    [Fact]
    public void AFailedDestinationDoesNotStopTheOthersButNoCopyAtAllFails()
    {
        var lines = new List<string>();
        var settings = AccessSettings();
        settings.OfflineEnabled = true;
        settings.OfflineBackupPath = "";

        new BackupOrchestrator(Logger(lines)).RunFullBackupAsync(settings).GetAwaiter().GetResult();
        Assert.Equal(2, Directory.GetFiles(Assert.Single(Directory.GetDirectories(settings.LocalBackupPath))).Length);
        Assert.Contains(lines, l => l.Contains("فشل النسخ إلى NAS"));

        settings.LocalEnabled = false;
        var all = Assert.Throws<InvalidOperationException>(() => new BackupOrchestrator(Logger(lines)).RunFullBackupAsync(settings).GetAwaiter().GetResult());
        Assert.Contains("كل الوجهات", all.Message);

        settings.LocalEnabled = true;
        settings.AccessFolderPath = Dir("empty");
        var none = Assert.Throws<InvalidOperationException>(() => new BackupOrchestrator(Logger(lines)).RunFullBackupAsync(settings).GetAwaiter().GetResult());
        Assert.Contains("لم يُنشأ أي ملف", none.Message);
    }
}

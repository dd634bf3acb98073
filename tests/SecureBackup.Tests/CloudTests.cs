using BackupApp;
using BackupApp.Models;
using BackupApp.Services;
using Xunit;

namespace SecureBackup.Tests;

/// <summary>The cloud destination through the real rclone, with a local remote of the test's own config.</summary>
public class CloudTests : TestHome
{
    private readonly List<string> _log = new();

    private AppSettings CloudSettings(string rclonePath)
    {
        var config = Path.Combine(Root, "rclone.conf");
        File.WriteAllText(config, "[testcloud]\ntype = local\n");
        Environment.SetEnvironmentVariable("RCLONE_CONFIG", config);
        var settings = AccessSettings();
        settings.CloudEnabled = true;
        settings.RclonePath = rclonePath;
        settings.RcloneRemote = "testcloud:" + Dir("cloud");
        settings.CompressBackups = false;
        return settings;
    }

    private static string[] Files(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray()!;

    [Fact]
    public async Task CloudBackupLandsInTheRunFolderListsInTheHistoryTabAndDownloads()
    {
        var settings = CloudSettings("rclone");
        await new BackupOrchestrator(Logger(_log)).RunFullBackupAsync(settings);
        var local = Assert.Single(Directory.GetDirectories(settings.LocalBackupPath));
        var cloud = Assert.Single(Directory.GetDirectories(Path.Combine(Root, "cloud")));
        Assert.Equal(Path.GetFileName(local), Path.GetFileName(cloud));
        Assert.Equal(new[] { "sales.accdb", "stock.mdb" }, Files(cloud));

        SettingsService.Save(settings);
        var restore = Dir("restore");
        Ui.Run(() =>
        {
            using var d = new Ui.Dialogs(f => f.Text == "Browse For Folder" ? Ui.PickFolder(f, restore) : DialogResult.No);
            var form = new OperatorForm(() => { });
            form.Show();
            Ui.Field<ComboBox>(form, "_cmbHistorySource").SelectedIndex = 2;
            Ui.CallAsync(form, "RefreshHistoryAsync");
            var rows = Ui.Field<DataGridView>(form, "_dgvHistory").Rows;
            var items = rows.Cast<DataGridViewRow>().Select(r => (BackupHistoryItem)r.Tag).ToList();
            Assert.Equal(Files(cloud), items.Select(i => i.FileName).OrderBy(f => f));
            Assert.All(items, i => Assert.Equal(Path.GetFileName(cloud), i.RunFolder));

            rows[0].Selected = true;
            Ui.CallAsync(form, "DownloadSelectedAsync");
            Assert.StartsWith("تم التحميل", d.Messages.Last());
        });
        var name = Files(restore).Single();
        Assert.Equal(File.ReadAllBytes(Path.Combine(local, name)), File.ReadAllBytes(Path.Combine(restore, name)));
    }

    [Fact]
    public async Task WrongRclonePathIsLoggedAndTheLocalCopyIsStillMade()
    {
        var missing = Path.Combine(Root, "no-rclone");
        var settings = CloudSettings(missing);
        await new BackupOrchestrator(Logger(_log)).RunFullBackupAsync(settings);
        Assert.Contains(_log, l => l.Contains($"تعذّر تشغيل rclone من المسار '{missing}'"));
        Assert.Equal(2, Files(Assert.Single(Directory.GetDirectories(settings.LocalBackupPath))).Length);

        var cloud = new CloudUploadService();
        Assert.Empty(await cloud.ListRemoteAsync(missing, settings.RcloneRemote, _log.Add));
        Assert.Empty(await cloud.ListRemoteAsync("rclone", "nosuchremote:", _log.Add));
        Assert.Contains(_log, l => l.Contains("فشل أمر rclone lsjson (رمز الخروج 1)"));
        Assert.False(await cloud.DownloadFileAsync("rclone", settings.RcloneRemote + "/run/none.zip", Dir("restore"), _log.Add));
    }
}

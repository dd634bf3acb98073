using BackupApp;
using BackupApp.Models;
using BackupApp.Services;
using Xunit;

namespace SecureBackup.Tests;

/// <summary>Company server over SFTP, FTPS and FTP, against the real servers that .ci/ftp.sh starts.</summary>
public class FtpTests : TestHome
{
    // the same as in .ci/ftp.sh
    const string Host = "127.0.0.1", User = "sbtest", Password = "Sb-Test-Pass1", Home = "/home/sbtest";
    const int SftpPort = 2222, FtpsPort = 2990, FtpPort = 2121;
    static int Port(FtpProtocolType p) => p switch { FtpProtocolType.Sftp => SftpPort, FtpProtocolType.Ftps => FtpsPort, _ => FtpPort };

    public static TheoryData<FtpProtocolType> Protocols => new() { FtpProtocolType.Sftp, FtpProtocolType.Ftps, FtpProtocolType.Ftp };

    readonly string _remote = Home + "/test-" + Guid.NewGuid().ToString("N");
    readonly List<string> _log = new();
    readonly FtpUploadService _ftp = new();

    [Theory, MemberData(nameof(Protocols))]
    public void TestConnectionInSettingsWindow(FtpProtocolType protocol) => Ui.Run(() =>
    {
        using var d = new Ui.Dialogs(_ => DialogResult.OK);
        var form = Ui.SettingsWindow(d);
        Ui.Field<ComboBox>(form, "_cmbFtpProtocol").SelectedIndex = (int)protocol;
        Ui.Field<TextBox>(form, "_txtFtpHost").Text = Host;
        Ui.Field<NumericUpDown>(form, "_numFtpPort").Value = Port(protocol);
        Ui.Field<TextBox>(form, "_txtFtpUsername").Text = User;
        Ui.Field<TextBox>(form, "_txtFtpPassword").Text = Password;
        Ui.CallAsync(form, "TestFtpConnectionAsync");
        Assert.Contains("تم الاتصال بنجاح بسرفر " + protocol.ToString().ToUpperInvariant(), d.Messages.Last());

        Ui.Field<TextBox>(form, "_txtFtpPassword").Text = "wrong";
        Ui.CallAsync(form, "TestFtpConnectionAsync");
        Assert.Contains("تعذّر الاتصال بالسرفر", d.Messages.Last());

        Ui.Field<TextBox>(form, "_txtFtpHost").Text = " ";
        Ui.CallAsync(form, "TestFtpConnectionAsync");
        Assert.StartsWith("تنبيه: أدخل عنوان السرفر", d.Messages.Last());
    });

    [Theory, MemberData(nameof(Protocols))]
    public async Task BackupRunLeavesFilesThatTheHistoryTabListsAndDownloads(FtpProtocolType protocol)
    {
        var settings = AccessSettings();
        var source = Path.Combine(settings.AccessFolderPath, "sales.accdb");
        var bytes = new byte[3_000_000];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(source, bytes);
        settings.LocalEnabled = false;
        settings.CompressBackups = false;
        settings.FtpEnabled = true;
        settings.FtpProtocol = protocol;
        (settings.FtpHost, settings.FtpPort, settings.FtpUsername) = (Host, Port(protocol), User);
        settings.FtpPasswordProtected = CredentialProtector.Protect(Password);
        settings.FtpRemoteFolder = _remote;
        await new BackupOrchestrator(Logger(_log)).RunFullBackupAsync(settings);
        SettingsService.Save(settings);

        var target = Dir("restore");
        Ui.Run(() =>
        {
            using var d = new Ui.Dialogs(f => f.Text == "Browse For Folder" ? Ui.PickFolder(f, target) : DialogResult.No);
            var form = new OperatorForm(() => { });
            form.Show();
            var grid = Ui.Field<DataGridView>(form, "_dgvHistory");
            Ui.Field<ComboBox>(form, "_cmbHistorySource").SelectedIndex = 3;
            Ui.CallAsync(form, "RefreshHistoryAsync");

            var rows = grid.Rows.Cast<DataGridViewRow>().ToList();
            Assert.Equal(new[] { "sales.accdb", "stock.mdb" }, rows.Select(r => ((BackupHistoryItem)r.Tag).FileName).OrderBy(n => n));
            var row = rows.Single(r => ((BackupHistoryItem)r.Tag).FileName == "sales.accdb");
            var item = (BackupHistoryItem)row.Tag;
            Assert.Equal($"{_remote}/{item.RunFolder}/sales.accdb", item.RemotePath);
            Assert.Equal(bytes.Length, item.SizeBytes);
            Assert.NotNull(item.Timestamp);

            row.Selected = true;
            Ui.CallAsync(form, "DownloadSelectedAsync");
            Assert.StartsWith("تم التحميل", d.Messages.Last());
        });
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, "sales.accdb")));
    }

    [Fact]
    public async Task WrongPasswordAndMissingFolderFailWithALoggedMessage()
    {
        var file = Path.Combine(Dir("src"), "a.bak");
        File.WriteAllText(file, "x");
        await Assert.ThrowsAnyAsync<Exception>(() =>
            _ftp.UploadAsync(FtpProtocolType.Ftp, Host, FtpPort, User, "wrong", true, _remote, "run", file, _log.Add));
        Assert.Empty(_ftp.ListRemoteFtp(true, Host, FtpsPort, User, "wrong", true, Home, _log.Add));
        Assert.Empty(_ftp.ListRemoteSftp(Host, SftpPort, User, Password, _remote, _log.Add));
        Assert.Empty(_ftp.ListRemoteFtp(false, Host, FtpPort, User, Password, false, _remote, _log.Add));

        var dest = Path.Combine(Root, "a.bak");
        Assert.False(_ftp.DownloadSftp(Host, SftpPort, User, Password, _remote + "/run/a.bak", dest, _log.Add));
        Assert.False(_ftp.DownloadFtp(true, Host, FtpsPort, User, Password, true, _remote + "/run/a.bak", dest, _log.Add));
        Assert.False(File.Exists(dest));
        Assert.Equal(5, _log.Count(l => l.StartsWith("تعذّر")));
    }
}

using BackupApp;
using BackupApp.Models;
using BackupApp.Services;
using Xunit;

namespace SecureBackup.Tests;

/// <summary>Company server over SFTP, FTPS and FTP against the real servers that .ci/ftp.sh starts.</summary>
public class FtpTests : TestHome
{
    // as in .ci/ftp.sh
    const string Host = "127.0.0.1", User = "sbtest", Password = "Sb-Test-Pass1", Home = "/home/sbtest";
    static int Port(FtpProtocolType p) => p switch { FtpProtocolType.Sftp => 2222, FtpProtocolType.Ftps => 2990, _ => 2121 };

    public static TheoryData<FtpProtocolType> Protocols => new() { FtpProtocolType.Sftp, FtpProtocolType.Ftps, FtpProtocolType.Ftp };

    readonly string _remote = Home + "/test-" + Guid.NewGuid().ToString("N");
    readonly List<string> _log = new();
    readonly FtpUploadService _ftp = new();

    static MainForm Window()
    {
        var form = new MainForm();
        form.Show();
        return form;
    }

    [Theory, MemberData(nameof(Protocols))]
    public void TestConnectionInSettingsWindow(FtpProtocolType protocol) => Ui.Run(() =>
    {
        using var d = new Ui.Dialogs(_ => DialogResult.OK);
        var form = Window();
        Ui.Field<ComboBox>(form, "_cmbFtpProtocol").SelectedIndex = (int)protocol;
        Ui.Field<TextBox>(form, "_txtFtpHost").Text = Host;
        Ui.Field<NumericUpDown>(form, "_numFtpPort").Value = Port(protocol);
        Ui.Field<TextBox>(form, "_txtFtpUsername").Text = User;
        Ui.Field<TextBox>(form, "_txtFtpPassword").Text = Password;
        Ui.CallAsync(form, "TestFtpConnectionAsync");
        Ui.Field<TextBox>(form, "_txtFtpPassword").Text = "wrong";
        Ui.CallAsync(form, "TestFtpConnectionAsync");

        Assert.Equal(3, d.Messages.Count);
        Assert.Contains("تم الاتصال بنجاح بسرفر " + protocol.ToString().ToUpperInvariant(), d.Messages[1]);
        Assert.Contains("تعذّر الاتصال", d.Messages[2]);
    });

    [Fact]
    public void TestConnectionWarnsWhenHostIsEmpty() => Ui.Run(() =>
    {
        using var d = new Ui.Dialogs(_ => DialogResult.OK);
        var form = Window();
        Ui.Field<ComboBox>(form, "_cmbFtpProtocol").SelectedIndex = (int)FtpProtocolType.Sftp;
        Ui.CallAsync(form, "TestFtpConnectionAsync");
        Assert.StartsWith("تنبيه: أدخل عنوان السرفر", d.Messages.Last());
    });

    [Theory, MemberData(nameof(Protocols))]
    public async Task BackupRunUploadsAndHistoryListsAndDownloads(FtpProtocolType protocol)
    {
        var settings = AccessSettings();
        settings.LocalEnabled = false;
        settings.CompressBackups = false;
        settings.FtpEnabled = true;
        settings.FtpProtocol = protocol;
        (settings.FtpHost, settings.FtpPort, settings.FtpUsername) = (Host, Port(protocol), User);
        settings.FtpPasswordProtected = CredentialProtector.Protect(Password);
        settings.FtpRemoteFolder = _remote;
        await new BackupOrchestrator(Logger(_log)).RunFullBackupAsync(settings);
        SettingsService.Save(settings);

        var items = new List<BackupHistoryItem>();
        Ui.Run(() =>
        {
            using var d = new Ui.Dialogs(_ => DialogResult.OK);
            var form = Window();
            Ui.Field<ComboBox>(form, "_cmbHistorySource").SelectedIndex = 4;
            Ui.CallAsync(form, "RefreshHistoryAsync");
            items.AddRange(Ui.Field<DataGridView>(form, "_dgvHistory").Rows.Cast<DataGridViewRow>().Select(r => (BackupHistoryItem)r.Tag));
        });

        Assert.Equal(new[] { "sales.accdb", "stock.mdb" }, items.Select(i => i.FileName).OrderBy(n => n));
        var sales = items.Single(i => i.FileName == "sales.accdb");
        Assert.Equal($"{_remote}/{sales.RunFolder}/sales.accdb", sales.RemotePath);
        Assert.Equal("data of sales.accdb".Length, sales.SizeBytes);
        Assert.NotNull(sales.Timestamp);

        var dest = Path.Combine(Dir("restore"), "sales.accdb");
        Assert.True(protocol == FtpProtocolType.Sftp
            ? _ftp.DownloadSftp(Host, Port(protocol), User, Password, sales.RemotePath, dest, _log.Add)
            : _ftp.DownloadFtp(protocol == FtpProtocolType.Ftps, Host, Port(protocol), User, Password, true, sales.RemotePath, dest, _log.Add));
        Assert.Equal(File.ReadAllBytes(Path.Combine(settings.AccessFolderPath, "sales.accdb")), File.ReadAllBytes(dest));
    }

    [Fact]
    public async Task WrongPasswordAndMissingFolderFailWithALoggedMessage()
    {
        var file = Path.Combine(Dir("src"), "a.bak");
        File.WriteAllText(file, "x");
        await Assert.ThrowsAnyAsync<Exception>(() =>
            _ftp.UploadAsync(FtpProtocolType.Ftp, Host, 2121, User, "wrong", true, _remote, "run", file, _log.Add));
        Assert.Empty(_ftp.ListRemoteFtp(true, Host, 2990, User, "wrong", true, Home, _log.Add));
        Assert.Empty(_ftp.ListRemoteSftp(Host, 2222, User, Password, _remote, _log.Add));
        Assert.Empty(_ftp.ListRemoteFtp(false, Host, 2121, User, Password, false, _remote, _log.Add));

        var dest = Path.Combine(Root, "a.bak");
        Assert.False(_ftp.DownloadSftp(Host, 2222, User, Password, _remote + "/run/a.bak", dest, _log.Add));
        Assert.False(_ftp.DownloadFtp(true, Host, 2990, User, Password, true, _remote + "/run/a.bak", dest, _log.Add));
        Assert.False(File.Exists(dest));
        Assert.Equal(5, _log.Count(l => l.StartsWith("تعذّر")));
    }
}

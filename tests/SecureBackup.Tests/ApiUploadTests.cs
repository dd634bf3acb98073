using System.Diagnostics;
using System.Security.Cryptography;
using BackupApp;
using BackupApp.Models;
using BackupApp.Services;
using Xunit;

namespace SecureBackup.Tests;

/// <summary>The BackupReceiverApi stand-in (stubs/) on a free loopback port, keeping its files in folder.</summary>
public sealed class ApiReceiver : IDisposable
{
    public const string Key = "device-key-1";
    public readonly string Folder, Url;
    public readonly List<string> Requests = new();
    private readonly Process _process;

    public ApiReceiver(string folder)
    {
        Folder = folder;
        var script = Path.Combine(TestHome.Stub("BackupReceiverApi"), "backup_receiver.py");
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port 0 --key {Key} --folder \"{folder}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        _process.ErrorDataReceived += (_, e) => { lock (Requests) if (e.Data != null) Requests.Add(e.Data); };
        _process.BeginErrorReadLine();
        Url = _process.StandardOutput.ReadLine()!.Split(' ').Last();
    }

    /// <summary>Puts bytes on the server as an upload it already holds in part.</summary>
    public void Hold(string run, string file, byte[] bytes) =>
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, ".incoming", run)).FullName, file), bytes);

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}

public class ApiUploadTests : TestHome
{
    private readonly ApiUploadService _api = new();
    private readonly List<string> _log = new();

    private static string Sha(string path)
    {
        using var sha = SHA256.Create();
        using var file = File.OpenRead(path);
        return Convert.ToBase64String(sha.ComputeHash(file));
    }

    private string RandomFile(string name)
    {
        var bytes = new byte[2_500_000];
        new Random().NextBytes(bytes);
        var path = Path.Combine(Dir("files"), name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void TestConnectionSaysConnectedWrongKeyUnreachableAndEmptyAddress()
    {
        using var server = new ApiReceiver(Dir("server"));
        Ui.Run(() =>
        {
            using var d = new Ui.Dialogs(_ => DialogResult.OK);
            var form = Ui.SettingsWindow(d);
            Ui.Field<ComboBox>(form, "_cmbFtpProtocol").SelectedIndex = 0;
            foreach (var (url, key, said) in new[] { (server.Url, ApiReceiver.Key, "تم الاتصال"), (server.Url, "wrong", "رفض مفتاح"),
                         ("http://127.0.0.1:1", ApiReceiver.Key, "تعذّر الوصول"), ("", ApiReceiver.Key, "أدخل رابط الـ API أولاً") })
            {
                Ui.Field<TextBox>(form, "_txtApiBaseUrl").Text = url;
                Ui.Field<TextBox>(form, "_txtApiKey").Text = key;
                Ui.CallAsync(form, "TestFtpConnectionAsync");
                Assert.Contains(said, d.Messages.Last());
            }
        });
    }

    [Fact]
    public async Task BackupRunSendsChunksThatArriveWhole_BothHistoryTabsListThemAndDownloadOne()
    {
        using var server = new ApiReceiver(Dir("server"));
        var settings = AccessSettings("sales.accdb", "stock.mdb");
        File.Copy(RandomFile("sales.accdb"), Path.Combine(settings.AccessFolderPath, "sales.accdb"), true);
        settings.CompressBackups = false;
        settings.FtpEnabled = true;
        settings.FtpProtocol = FtpProtocolType.Api;
        settings.ApiBaseUrl = server.Url;
        settings.ApiKeyProtected = CredentialProtector.Protect(ApiReceiver.Key);
        settings.ApiChunkSizeMb = 1;
        await new BackupOrchestrator(Logger(_log)).RunFullBackupAsync(settings);

        var run = Assert.Single(Directory.GetDirectories(server.Folder), d => !Path.GetFileName(d).StartsWith("."));
        Assert.Equal(Directory.GetFiles(settings.AccessFolderPath).Select(Sha).OrderBy(s => s),
            Directory.GetFiles(run).Select(Sha).OrderBy(s => s));
        Assert.Contains(_log, l => l.Contains("(3 جزء)"));

        SettingsService.Save(settings);
        var restore = Dir("restore");
        Ui.Run(() =>
        {
            using var d = new Ui.Dialogs(f => f.Text == "Browse For Folder" ? Ui.PickFolder(f, restore) : DialogResult.OK);
            var form = Ui.SettingsWindow(d);
            Ui.Field<ComboBox>(form, "_cmbHistorySource").SelectedIndex = 3;
            Ui.CallAsync(form, "RefreshHistoryAsync");
            var grid = Ui.Field<DataGridView>(form, "_dgvHistory");
            Assert.Equal(2, grid.Rows.Count);
            grid.Rows[0].Selected = true;
            Ui.Field<ComboBox>(form, "_cmbHistorySource").SelectedIndex = 4;
            Ui.CallAsync(form, "DownloadSelectedHistoryItemAsync");
            var item = (BackupHistoryItem)grid.Rows[0].Tag;
            Assert.Equal(Sha(Path.Combine(run, item.FileName)), Sha(Path.Combine(restore, item.FileName)));

            var op = new OperatorForm(() => { });
            op.Show();
            Ui.Field<ComboBox>(op, "_cmbHistorySource").SelectedIndex = 3;
            Ui.CallAsync(op, "RefreshHistoryAsync");
            Assert.Equal(2, Ui.Field<DataGridView>(op, "_dgvHistory").Rows.Count);
        });
    }

    [Fact]
    public async Task UploadResumesFromWhatTheServerHolds()
    {
        using var server = new ApiReceiver(Dir("server"));
        var file = RandomFile("sales.bak");
        server.Hold("run1", "sales.bak", File.ReadAllBytes(file).Take(1 << 20).ToArray());

        await _api.UploadFileAsync(server.Url, ApiReceiver.Key, "run1", file, 1, _log.Add);

        Assert.Equal(Sha(file), Sha(Path.Combine(server.Folder, "run1", "sales.bak")));
        Assert.Contains(_log, l => l.Contains("1048576") && l.Contains("استئناف"));
        Assert.Contains(_log, l => l.Contains("(2 جزء)"));
        Assert.DoesNotContain(server.Requests, r => r.Contains("offset=0"));
    }

    [Fact]
    public async Task DamagedServerCopyAndWrongKeyAreRefused()
    {
        using var server = new ApiReceiver(Dir("server"));
        var file = RandomFile("sales.bak");
        server.Hold("run1", "sales.bak", new byte[1 << 20]);
        await Assert.ThrowsAsync<InvalidDataException>(() => _api.UploadFileAsync(server.Url, ApiReceiver.Key, "run1", file, 1, _log.Add));

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _api.UploadFileAsync(server.Url, "wrong", "run2", file, 1, _log.Add));
        Assert.False(Directory.Exists(Path.Combine(server.Folder, "run2")));
        Assert.Empty(await _api.ListBackupsAsync(server.Url, "wrong", _log.Add));
        Assert.False(await _api.DownloadBackupAsync(server.Url, "wrong", "run1/sales.bak", "sales.bak", Path.Combine(Root, "x.bak"), _log.Add));
        Assert.Equal(2, _log.Count(l => l.Contains("401")));
    }
}

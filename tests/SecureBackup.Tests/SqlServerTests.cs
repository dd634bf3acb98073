using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BackupApp;
using BackupApp.Models;
using BackupApp.Services;
using Xunit;

namespace SecureBackup.Tests;

/// <summary>The SQL Server stand-in (stubs/sqlserver) on a free port, with a data folder of its own databases.</summary>
public sealed class SqlStandIn : IDisposable
{
    private readonly Process _process;
    public int Port { get; }
    public string BackupDir { get; }

    public SqlStandIn(string folder, bool express = false)
    {
        var data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
        BackupDir = Directory.CreateDirectory(Path.Combine(folder, "backup")).FullName;
        foreach (var db in new[] { "master", "model", "msdb", "tempdb", "Sales", "Stock", "HR" })
            File.WriteAllText(Path.Combine(data, db + ".mdf"), "pages of " + db);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _process = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(TestHome.Stub("sqlserver"), "sqlserver.py")}\" --port {Port} --data \"{data}\" " +
            $"--backup-dir \"{BackupDir}\" --user sa --password Pa55w0rd{(express ? " --express" : "")}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        _process.StandardOutput.ReadLine(); // "listening"
    }

    public string ConnectionString(string password = "Pa55w0rd") =>
        $"Server=127.0.0.1,{Port};Database=master;User Id=sa;Password={password};Encrypt=False;Connect Timeout=5;";

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}

public class SqlServerTests : TestHome
{
    [Fact]
    public void TestConnectionLoadDatabasesAndDefaultStagingFromTheWindow()
    {
        using var sql = new SqlStandIn(Dir("sql"));
        Ui.Run(() =>
        {
            using var d = new Ui.Dialogs(f => DialogResult.OK);
            var form = Ui.SettingsWindow(d);
            var conn = Ui.Field<TextBox>(form, "_txtConnectionString");

            conn.Text = sql.ConnectionString();
            Ui.CallAsync(form, "TestConnectionAsync");
            Assert.Contains("تم الاتصال بنجاح", d.Messages.Last());
            conn.Text = sql.ConnectionString("wrong");
            Ui.CallAsync(form, "TestConnectionAsync");
            Assert.Contains("Login failed for user 'sa'.", d.Messages.Last());
            conn.Text = "Server=127.0.0.1,1;User Id=sa;Password=x;Encrypt=False;Connect Timeout=1;";
            Ui.CallAsync(form, "TestConnectionAsync");
            Assert.Contains("فشل الاتصال", d.Messages.Last());

            conn.Text = sql.ConnectionString();
            var list = Ui.Field<CheckedListBox>(form, "_clbDatabases");
            Ui.CallAsync(form, "LoadDatabasesAsync");
            Assert.Equal(new[] { "HR", "Sales", "Stock" }, list.Items.Cast<string>());
            Ui.Field<CheckBox>(form, "_chkIncludeSystemDb").Checked = true;
            Ui.CallAsync(form, "LoadDatabasesAsync");
            Assert.Equal(new[] { "HR", "master", "model", "msdb", "Sales", "Stock", "tempdb" }, list.Items.Cast<string>());

            Ui.CallAsync(form, "UseSqlDefaultStagingAsync");
            Assert.Equal(sql.BackupDir, Ui.Field<TextBox>(form, "_txtStagingPath").Text);

            // two ticked and the window closed: opened again they are still ticked, Run now backs up only
            // those two and keeps them in settings.json, and loading the list again keeps them ticked
            list.SetItemChecked(list.Items.IndexOf("Sales"), true);
            list.SetItemChecked(list.Items.IndexOf("Stock"), true);
            var local = Dir("local");
            Ui.Field<TextBox>(form, "_txtLocalPath").Text = local;
            Ui.Field<CheckBox>(form, "_chkOfflineEnabled").Checked = false;
            form.Close();
            form = Ui.SettingsWindow(d);
            list = Ui.Field<CheckedListBox>(form, "_clbDatabases");
            Assert.Equal(new[] { "Sales", "Stock" }, list.CheckedItems.Cast<string>());
            Ui.CallAsync(form, "RunBackupAsync");
            Assert.Equal(new[] { "Sales.bak.zip", "Stock.bak.zip" },
                Directory.GetFiles(Directory.GetDirectories(local).Single()).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "Sales", "Stock" }, SettingsService.Load().SelectedDatabases);
            Ui.CallAsync(form, "LoadDatabasesAsync");
            Assert.Equal(7, list.Items.Count);
            Assert.Equal(new[] { "Sales", "Stock" }, list.CheckedItems.Cast<string>());
        });
    }

    [Fact]
    public async Task BackupRunWithSqlServerSourceLeavesOneBakPerDatabase()
    {
        using var sql = new SqlStandIn(Dir("sql"));
        var settings = AccessSettings();
        settings.SourceType = DatabaseSourceType.SqlServer;
        settings.SqlConnectionString = sql.ConnectionString();
        settings.EncryptBackups = true;
        settings.EncryptionPassphraseProtected = CredentialProtector.Protect("passphrase");
        settings.OfflineEnabled = true;
        settings.OfflineBackupPath = Dir("nas");
        var log = new List<string>();

        // no database ticked: every user database, zipped and encrypted, in both destinations
        await new BackupOrchestrator(Logger(log)).RunFullBackupAsync(settings);
        foreach (var dest in new[] { settings.LocalBackupPath, settings.OfflineBackupPath })
            Assert.Equal(new[] { "HR.bak.zip.enc", "Sales.bak.zip.enc", "Stock.bak.zip.enc" },
                Directory.GetFiles(Directory.GetDirectories(dest).Single()).Select(Path.GetFileName).OrderBy(n => n));

        // two ticked, plain: the server's copy of each database
        settings.SelectedDatabases = new() { "Sales", "HR" };
        settings.CompressBackups = settings.EncryptBackups = settings.OfflineEnabled = false;
        settings.LocalBackupPath = Dir("local2");
        await new BackupOrchestrator(Logger(log)).RunFullBackupAsync(settings);
        var run = Directory.GetDirectories(settings.LocalBackupPath).Single();
        Assert.Equal(new[] { "HR.bak", "Sales.bak" }, Directory.GetFiles(run).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("pages of Sales", File.ReadAllText(Path.Combine(run, "Sales.bak")));

        // Express edition refuses COMPRESSION: the retry without it still gives a .bak; an unknown database is logged and skipped
        using var express = new SqlStandIn(Dir("express"), express: true);
        settings.SqlConnectionString = express.ConnectionString();
        settings.SelectedDatabases = new() { "Stock", "Nope" };
        settings.LocalBackupPath = Dir("local3");
        await new BackupOrchestrator(Logger(log)).RunFullBackupAsync(settings);
        Assert.Equal(new[] { "Stock.bak" }, Directory.GetFiles(Directory.GetDirectories(settings.LocalBackupPath).Single()).Select(Path.GetFileName));
        Assert.Contains(log, l => l.Contains("Nope") && l.Contains("Database 'Nope' does not exist."));
    }
}

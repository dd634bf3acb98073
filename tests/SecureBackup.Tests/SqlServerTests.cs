using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BackupApp;
using Xunit;

namespace SecureBackup.Tests;

/// <summary>The SQL Server stand-in (stubs/sqlserver) on a free port, with a data folder of its own databases.</summary>
public sealed class SqlStandIn : IDisposable
{
    private readonly Process _process;
    public int Port { get; }
    public string Data { get; }
    public string BackupDir { get; }

    public SqlStandIn(string root, bool express = false)
    {
        Data = Directory.CreateDirectory(Path.Combine(root, "sql-data")).FullName;
        BackupDir = Directory.CreateDirectory(Path.Combine(root, "sql-backup")).FullName;
        foreach (var db in new[] { "master", "model", "msdb", "tempdb", "Sales", "Stock", "HR" })
            File.WriteAllText(Path.Combine(Data, db + ".mdf"), "pages of " + db);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repo.FullName, "stubs", "sqlserver"))) repo = repo.Parent!;
        _process = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(repo.FullName, "stubs", "sqlserver", "sqlserver.py")}\" --port {Port} --data \"{Data}\" " +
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
        using var sql = new SqlStandIn(Root);
        Ui.Run(() =>
        {
            using var d = new Ui.Dialogs(f => DialogResult.OK);
            var form = new MainForm();
            form.Show();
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
        });
    }
}

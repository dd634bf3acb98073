using BackupApp.Models;
using BackupApp.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecureBackup.Tests;

/// <summary>
/// Each test gets a folder of its own: the program's settings, log and trial file go under it
/// (XDG folders), and Dir() makes working folders inside it.
/// </summary>
public abstract class TestHome : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "sb-test-" + Guid.NewGuid().ToString("N"));

    protected TestHome()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir("config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("data"));
    }

    /// <summary>The path of stubs/name in the checkout the tests were built from.</summary>
    public static string Stub(string name)
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", name))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs", name);
    }

    protected string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>Settings with only the local destination on, an Access folder of two files as source.</summary>
    protected AppSettings AccessSettings(params string[] files)
    {
        var source = Dir("access");
        foreach (var f in files.Length > 0 ? files : new[] { "sales.accdb", "stock.mdb" })
            File.WriteAllText(Path.Combine(source, f), "data of " + f);
        return new AppSettings
        {
            SourceType = DatabaseSourceType.Access,
            AccessFolderPath = source,
            StagingPath = Dir("staging"),
            LocalBackupPath = Dir("local"),
            OfflineEnabled = false,
        };
    }

    protected static AppLogger Logger(List<string> lines)
    {
        var logger = new AppLogger();
        logger.OnLog += lines.Add;
        return logger;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}

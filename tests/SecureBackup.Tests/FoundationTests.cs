using BackupApp.Models;
using BackupApp.Services;
using Xunit;

namespace SecureBackup.Tests;

public class FoundationTests : TestHome
{
    [Fact]
    public void PinHashVerifiesOnlyTheSamePin()
    {
        var hash = PinProtectionService.Hash("1234");
        Assert.True(PinProtectionService.Verify("1234", hash));
        Assert.False(PinProtectionService.Verify("1235", hash));
        Assert.NotEqual(hash, PinProtectionService.Hash("1234"));
    }

    [Fact]
    public void SettingsRoundTripKeepsSecretsProtected()
    {
        Assert.Equal("02:00", SettingsService.Load().ScheduleTime);
        var settings = new AppSettings { FtpPasswordProtected = CredentialProtector.Protect("s3cret"), FtpProtocol = FtpProtocolType.Sftp };
        settings.SelectedDatabases.Add("Sales");
        SettingsService.Save(settings);

        var text = File.ReadAllText(Path.Combine(SettingsService.DataFolder, "settings.json"));
        Assert.StartsWith(Path.Combine(Root, "config"), SettingsService.DataFolder);
        Assert.DoesNotContain("s3cret", text);
        var loaded = SettingsService.Load();
        Assert.Equal("s3cret", CredentialProtector.Unprotect(loaded.FtpPasswordProtected));
        Assert.Equal(FtpProtocolType.Sftp, loaded.FtpProtocol);
        Assert.Equal(new[] { "Sales" }, loaded.SelectedDatabases);
        Assert.Equal("", CredentialProtector.Protect(""));
    }
}

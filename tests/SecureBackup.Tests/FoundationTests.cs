using BackupApp.Services;
using Xunit;

namespace SecureBackup.Tests;

public class FoundationTests
{
    [Fact]
    public void PinHashVerifiesOnlyTheSamePin()
    {
        var hash = PinProtectionService.Hash("1234");
        Assert.True(PinProtectionService.Verify("1234", hash));
        Assert.False(PinProtectionService.Verify("1235", hash));
    }
}

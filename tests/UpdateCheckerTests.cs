using AddyIME.App.Models;
using Xunit;

namespace AddyIME.App.Tests;

public class UpdateCheckerTests
{
    [Fact]
    public void CompareSemVer_OrdersReleasesAndPreReleases()
    {
        Assert.Equal(1, UpdateChecker.CompareSemVer("1.2.0", "1.2.0-pre.13"));
        Assert.Equal(-1, UpdateChecker.CompareSemVer("1.2.0-pre.13", "1.2.0"));
        Assert.Equal(1, UpdateChecker.CompareSemVer("1.2.0-pre.13", "1.2.0-pre.9"));
        Assert.Equal(1, UpdateChecker.CompareSemVer("v1.3.0", "1.2.9"));
        Assert.Equal(1, UpdateChecker.CompareSemVer("1.2.0-pre.1.1", "1.2.0-pre.1"));
        Assert.Equal(0, UpdateChecker.CompareSemVer("v1.2.0-pre.13", "1.2.0-pre.13"));
    }

    [Fact]
    public void ShouldRunAutoCheck_FollowsSwitchAndLastCheckTime()
    {
        string HoursAgo(double h) => DateTime.UtcNow.AddHours(-h).ToString("O");

        Assert.False(UpdateChecker.ShouldRunAutoCheck(new AddySettings { CheckUpdatesOnStartup = false }));
        Assert.True(UpdateChecker.ShouldRunAutoCheck(new AddySettings()));
        Assert.False(UpdateChecker.ShouldRunAutoCheck(new AddySettings { LastUpdateCheckUtc = HoursAgo(23) }));
        Assert.True(UpdateChecker.ShouldRunAutoCheck(new AddySettings { LastUpdateCheckUtc = HoursAgo(24) }));
        Assert.True(UpdateChecker.ShouldRunAutoCheck(new AddySettings { LastUpdateCheckUtc = "not a time" }));
    }
}

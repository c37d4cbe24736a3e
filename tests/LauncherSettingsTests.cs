using Xunit;

namespace TaigaLauncher.Tests;

public class LauncherSettingsTests
{
    [Fact]
    public void LoadFriend_ReturnsTheEmbeddedPlaytestConfiguration()
    {
        var settings = LauncherSettings.LoadFriend();
        Assert.Equal("https://updates.taiga.example", settings.BaseUrl);
        Assert.Equal("https://api.taiga.example", settings.BackendUrl);
        Assert.Equal("playtest", settings.Channel);
        Assert.Equal("play.taiga.example", settings.ServerAddress);
        Assert.Equal(7777, settings.ServerPort);
        string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Assert.StartsWith(TestProfile.Home, localData);
        Assert.Equal(Path.Combine(localData, "TaigaGame", "Playtest", "playtest"), settings.InstallDirectory);
    }
}

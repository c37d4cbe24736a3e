using System.Text.Json;
using Taiga.ReleaseManifest;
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

    [Fact]
    public void Save_ThenLoad_GivesBackTheSavedValues()
    {
        var saved = new LauncherSettings { InstallDirectory = "/games/taiga", BaseUrl = "https://updates.example.test", BackendUrl = "https://api.example.test", Channel = "beta", ServerAddress = "game.example.test", ServerPort = 7800 };
        saved.Save();
        Assert.Equal(JsonSerializer.Serialize(saved, ReleaseManifestJson.Options), JsonSerializer.Serialize(LauncherSettings.Load(), ReleaseManifestJson.Options));
    }

    [Fact]
    public void Load_GivesTheBuiltInDefaultsForAnUnreadableFile()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaigaGame", "launcher-config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ \"serverPort\": ");
        Assert.Equal(JsonSerializer.Serialize(new LauncherSettings(), ReleaseManifestJson.Options), JsonSerializer.Serialize(LauncherSettings.Load(), ReleaseManifestJson.Options));
    }
}

using Taiga.ReleaseManifest;
using Xunit;

namespace TaigaLauncher.Tests;

public class LauncherUpdaterTests
{
    [Fact]
    public async Task Update_InstallsTheReleaseAndThenFindsItInstalled()
    {
        using var feed = new TestFeed();
        var settings = feed.Settings(TestFeed.NewFolder());
        feed.Publish(feed.Release("1.0.0"));
        Assert.Equal("Updated to 1.0.0.", await TestFeed.Update(settings));
        string active = TestFeed.ActiveFolder(settings.InstallDirectory);
        Assert.StartsWith("playtest-1.0.0-", Path.GetFileName(active));
        Assert.Equal(TestFeed.Game, File.ReadAllBytes(Path.Combine(active, "Taiga MMO.exe")));
        Assert.Equal("release 1.0.0", File.ReadAllText(Path.Combine(active, "data", "release.txt")));
        Assert.Equal("Version 1.0.0 is already installed.", await TestFeed.Update(settings));
    }

    [Fact]
    public async Task Update_ReusesUnchangedFilesForANewerVersion()
    {
        using var feed = new TestFeed();
        var settings = await feed.Install();
        feed.Publish(feed.Release("1.0.1"));
        // The unchanged game can only come from the installed version.
        feed.Remove("releases/playtest/1.0.1/Taiga MMO.exe");
        Assert.Equal("Updated to 1.0.1.", await TestFeed.Update(settings));
        string active = TestFeed.ActiveFolder(settings.InstallDirectory);
        Assert.Equal(TestFeed.Game, File.ReadAllBytes(Path.Combine(active, "Taiga MMO.exe")));
        Assert.Equal("release 1.0.1", File.ReadAllText(Path.Combine(active, "data", "release.txt")));
    }

    [Fact]
    public async Task Update_KeepsThePreviousVersionWhenAFileFailsItsHash()
    {
        using var feed = new TestFeed();
        var settings = await feed.Install();
        string previous = TestFeed.ActiveFolder(settings.InstallDirectory);
        var release = feed.Release("1.0.1");
        release.Files[1].Sha256 = new string('0', 64);
        feed.Publish(release);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => TestFeed.Update(settings));
        Assert.Contains("could not be verified", error.Message);
        Assert.Equal(previous, TestFeed.ActiveFolder(settings.InstallDirectory));
        Assert.Single(Directory.GetDirectories(Path.Combine(settings.InstallDirectory, ".taiga", "versions")));
    }

    [Fact]
    public async Task Update_RefusesAnOlderVersionOnTheSameChannel()
    {
        using var feed = new TestFeed();
        var settings = await feed.Install("1.0.1");
        feed.Publish(feed.Release("1.0.0"));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => TestFeed.Update(settings));
        Assert.Contains("older release", error.Message);
        Assert.StartsWith("playtest-1.0.1-", Path.GetFileName(TestFeed.ActiveFolder(settings.InstallDirectory)));
    }

    [Theory]
    [InlineData("app", "different app or channel")]
    [InlineData("channel", "different app or channel")]
    [InlineData("launcher", "requires launcher 9.0.0")]
    [InlineData("case", "Duplicate")]
    [InlineData("file and folder", "both a file and a directory")]
    [InlineData("entry", "not in the release")]
    public async Task Update_RefusesAnInvalidManifest(string fault, string message)
    {
        using var feed = new TestFeed();
        var settings = feed.Settings(TestFeed.NewFolder());
        var release = feed.Release("1.0.0");
        var data = release.Files[1];
        ReleaseManifestFile Copy(string path) => new() { RelativePath = path, Sha256 = data.Sha256, ByteSize = data.ByteSize, DownloadUrl = data.DownloadUrl };
        switch (fault)
        {
            case "app": release.AppId = "other-game"; break;
            case "channel": release.Channel = "beta"; break;
            case "launcher": release.MinimumLauncherVersion = "9.0.0"; break;
            case "case": release.Files.Add(Copy("DATA/Release.txt")); break;
            case "file and folder": release.Files.Add(Copy("data")); break;
            case "entry": release.Files.RemoveAt(0); break;
        }
        feed.Publish(release);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => TestFeed.Update(settings));
        Assert.Contains(message, error.Message);
        Assert.False(File.Exists(Path.Combine(settings.InstallDirectory, ".taiga", "active.json")));
    }

    [Fact]
    public async Task Launch_WritesTheClientConfigAndStartsTheGame()
    {
        using var feed = new TestFeed();
        var settings = await feed.Install();
        Launch(settings);
        string started = Path.Combine(TestFeed.ActiveFolder(settings.InstallDirectory), "stand-in-started.txt");
        for (int i = 0; i < 600 && !(File.Exists(started) && new FileInfo(started).Length > 0); i++) await Task.Delay(100);
        Assert.Equal("Taiga MMO stand-in: backend https://api.example.test, server game.example.test:7800, channel playtest", File.ReadAllText(started).Trim());
    }

    [Fact]
    public async Task Launch_RefusesAGameWhoseBytesChanged()
    {
        using var feed = new TestFeed();
        var settings = await feed.Install();
        File.AppendAllText(Path.Combine(TestFeed.ActiveFolder(settings.InstallDirectory), "Taiga MMO.exe"), "patched");
        var error = Assert.Throws<InvalidDataException>(() => Launch(settings));
        Assert.Contains("does not match its installed release", error.Message);
    }

    [Fact]
    public void Launch_NeedsAnInstalledVersion()
    {
        var error = Assert.Throws<InvalidOperationException>(() => Launch(new LauncherSettings { InstallDirectory = TestFeed.NewFolder() }));
        Assert.Equal("Install a verified version before launching.", error.Message);
    }

    [Fact]
    public async Task Launch_RefusesAnotherChannelsInstallInTheFriendBuild()
    {
        using var feed = new TestFeed();
        var settings = await feed.Install("1.0.0", "beta");
        settings.Channel = "playtest";
        var error = Assert.Throws<InvalidDataException>(() => Launch(settings));
        Assert.Equal("Installed game does not match this playtest.", error.Message);
    }

    private static void Launch(LauncherSettings settings)
    {
        using var updater = new LauncherUpdater(settings, (_, _) => { });
        updater.Launch();
    }
}

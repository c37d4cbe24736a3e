using System.Diagnostics;
using Xunit;

namespace TaigaLauncher.Tests;

public class HeadlessTests
{
    [Fact]
    public async Task PlayInstalled_FailsUntilTheFriendChannelHoldsARelease()
    {
        string home = TestFeed.NewFolder(), result = Path.Combine(home, "result.txt");
        Directory.CreateDirectory(home);
        Assert.Equal(1, PlayInstalled(home, result));
        Assert.Equal("Launcher failed: Install a verified version before launching.", File.ReadAllText(result));
        using var feed = new TestFeed();
        feed.Publish(feed.Release("1.0.0"));
        await TestFeed.Update(feed.Settings(Path.Combine(home, ".local", "share", "TaigaGame", "Playtest", "playtest")));
        Assert.Equal(0, PlayInstalled(home, result));
        Assert.Equal("Game launched.", File.ReadAllText(result));
    }

    /// <summary>Runs the built launcher as a user does, under Mono where the tests run on it.</summary>
    private static int PlayInstalled(string home, string result)
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "TaigaLauncher.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + $"--play-installed --result \"{result}\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        using var process = Process.Start(start);
        Assert.True(process.WaitForExit(120_000));
        return process.ExitCode;
    }
}

using Taiga.ReleaseManifest;
using Xunit;

namespace TaigaLauncher.Tests;

public class ReleaseSafetyTests
{
    [Theory]
    [InlineData("https://updates.example.com", true)]
    [InlineData("http://127.0.0.1:5080", true)]
    [InlineData("http://localhost:5080/", true)]
    [InlineData("http://updates.example.com", false)]
    [InlineData("ftp://updates.example.com", false)]
    [InlineData("https://user:secret@updates.example.com", false)]
    [InlineData("https://updates.example.com/?channel=x", false)]
    [InlineData("https://updates.example.com/#top", false)]
    [InlineData("updates.example.com", false)]
    public void Feed_AcceptsHttpsAndLoopbackHttpOnly(string url, bool accepted)
    {
        if (accepted) Assert.EndsWith("/", ReleaseSafety.Feed(url).AbsoluteUri);
        else Assert.Throws<InvalidDataException>(() => ReleaseSafety.Feed(url));
    }

    [Theory]
    [InlineData("releases/playtest/1.0.0/Taiga MMO.exe", true)]
    [InlineData("https://updates.example.com/base/releases/playtest/1.0.0/data/a.pak", true)]
    [InlineData("releases/beta/1.0.0/Taiga MMO.exe", false)]
    [InlineData("releases/playtest/../beta/x.pak", false)]
    [InlineData("/releases/playtest/x.pak", false)]
    [InlineData("https://other.example.com/base/releases/playtest/x.pak", false)]
    [InlineData("http://updates.example.com/base/releases/playtest/x.pak", false)]
    [InlineData("https://updates.example.com:8443/base/releases/playtest/x.pak", false)]
    [InlineData("releases/playtest/x.pak?token=1", false)]
    [InlineData("releases\\playtest\\x.pak", false)]
    [InlineData("", false)]
    public void Payload_StaysOnTheFeedOriginUnderTheChannel(string url, bool accepted)
    {
        var feed = ReleaseSafety.Feed("https://updates.example.com/base");
        if (accepted) Assert.StartsWith("https://updates.example.com/base/releases/playtest/", ReleaseSafety.Payload(feed, "playtest", url).AbsoluteUri);
        else Assert.Throws<InvalidDataException>(() => ReleaseSafety.Payload(feed, "playtest", url));
    }

    [Theory]
    [InlineData("Taiga MMO.exe")]
    [InlineData("data/maps/forest.pak")]
    [InlineData("data/.hidden/config.ini")]
    public void ValidateFile_AcceptsPlainRelativePaths(string path) => ReleaseSafety.ValidateFile(path);

    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("data//a.pak")]
    [InlineData("data/./a.pak")]
    [InlineData("data/../../a.pak")]
    [InlineData("data\\a.pak")]
    [InlineData("C:/a.pak")]
    [InlineData("data./a.pak")]
    [InlineData("data /a.pak")]
    [InlineData("CON")]
    [InlineData("data/nul.txt")]
    [InlineData(".TAIGA/active.json")]
    [InlineData("Taiga-Client.JSON")]
    public void ValidateFile_RejectsUnsafePaths(string path) =>
        Assert.Throws<InvalidDataException>(() => ReleaseSafety.ValidateFile(path));

    [Theory]
    [InlineData("1.0.0", true)]
    [InlineData("10.20.30.40", true)]
    [InlineData("1.0", false)]
    [InlineData("01.2.3", false)]
    [InlineData("1.02.3", false)]
    [InlineData("1.0.0-beta", false)]
    [InlineData("1.0.0.0.0", false)]
    [InlineData("", false)]
    public void ParseVersion_RequiresPlainNumbersWithoutLeadingZeros(string version, bool accepted)
    {
        if (accepted) Assert.Equal(version, ReleaseSafety.ParseVersion(version).ToString());
        else Assert.Throws<InvalidDataException>(() => ReleaseSafety.ParseVersion(version));
    }

    [Theory]
    [InlineData("playtest", true)]
    [InlineData("beta-2.1_x", true)]
    [InlineData("", false)]
    [InlineData(".hidden", false)]
    [InlineData("trailing.", false)]
    [InlineData("a/b", false)]
    [InlineData("CON", false)]
    [InlineData("com1.anything", false)]
    public void Token_AllowsOnlySafeNames(string value, bool accepted)
    {
        if (accepted) Assert.Equal(value, ReleaseSafety.Token(value));
        else Assert.Throws<InvalidDataException>(() => ReleaseSafety.Token(value));
    }

    [Fact]
    public void Channel_IsATokenOfAtMostFortyCharacters()
    {
        Assert.Equal(new string('c', 40), ReleaseSafety.Channel(new string('c', 40)));
        Assert.Throws<InvalidDataException>(() => ReleaseSafety.Channel(new string('c', 41)));
        Assert.Throws<InvalidDataException>(() => ReleaseSafety.Channel("../beta"));
    }

    [Fact]
    public void Child_KeepsPathsInsideTheirRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "taiga-child-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(Path.Combine(root, "data", "a.pak"), ReleaseSafety.Child(root, "data/a.pak"));
        Assert.Throws<InvalidDataException>(() => ReleaseSafety.Child(root, "../outside.txt"));
        Assert.Throws<InvalidDataException>(() => ReleaseSafety.Child(root, "../" + Path.GetFileName(root) + "2/x"));
        Assert.Throws<InvalidDataException>(() => ReleaseSafety.Child(root, "."));
    }
}

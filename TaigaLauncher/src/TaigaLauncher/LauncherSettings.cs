using System.Text.Json;
using Taiga.ReleaseManifest;

namespace TaigaLauncher;

internal sealed class LauncherSettings
{
#if FRIEND_BUILD
    public static bool IsFriendBuild => true;
#else
    public static bool IsFriendBuild => false;
#endif

    /// <summary>
    /// Every problem with the embedded configuration throws InvalidDataException rather than
    /// falling back to defaults.
    /// </summary>
    public static LauncherSettings LoadFriend()
    {
        using Stream stream = typeof(LauncherSettings).Assembly.GetManifestResourceStream("TaigaFriendConfig.json") ?? throw new InvalidDataException("Missing playtest configuration.");
        FriendSettings embedded = System.Text.Json.JsonSerializer.Deserialize<FriendSettings>(stream, ReleaseManifestJson.Options) ?? throw new InvalidDataException("Invalid playtest configuration.");
        string updateUrl = PinnedHttps(embedded.BaseUrl, true);
        string gameUrl = PinnedHttps(embedded.BackendUrl, false);
        string server = embedded.ServerAddress?.Trim() ?? "";
        if (Uri.CheckHostName(server) != UriHostNameType.Dns || !server.Contains('.') || server.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) || server.EndsWith('.')) throw new InvalidDataException("Playtest requires a fixed server domain.");
        if (embedded.ServerPort is < 1 or > 65535) throw new InvalidDataException("Invalid playtest server port.");
        string channel = ReleaseSafety.Channel(embedded.Channel ?? "");
        // Each channel installs into its own folder under LocalApplicationData\TaigaGame\Playtest.
        return new LauncherSettings { BaseUrl = updateUrl, BackendUrl = gameUrl, Channel = channel, ServerAddress = server, ServerPort = embedded.ServerPort, InstallDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaigaGame", "Playtest", channel) };
    }

    private static string PinnedHttps(string url, bool required)
    {
        // Only the optional URL may be blank; a blank required URL still goes through the checks
        // below.
        if (!required && string.IsNullOrWhiteSpace(url)) return "";
        Uri uri = ReleaseSafety.Feed(url ?? "");
        if (uri.Scheme != Uri.UriSchemeHttps || uri.IsLoopback || Uri.CheckHostName(uri.Host) != UriHostNameType.Dns || !uri.Host.Contains('.') || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Playtest requires a fixed HTTPS domain.");
        return uri.AbsoluteUri.TrimEnd('/');
    }

    private sealed record FriendSettings(string BaseUrl, string BackendUrl, string Channel, string ServerAddress, int ServerPort);
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaigaGame",
        "launcher-config.json");

    public string InstallDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaigaGame",
        "Client");
    public string BaseUrl { get; set; } = "http://127.0.0.1:5080";
    public string BackendUrl { get; set; } = "";
    public string Channel { get; set; } = "playtest";
    public string ServerAddress { get; set; } = "127.0.0.1";
    public int ServerPort { get; set; } = 7777;

    public static LauncherSettings Load()
    {
        try
        {
            string bundledDefaults = Path.Combine(AppContext.BaseDirectory, "launcher-defaults.json");
            // The per-user file wins; the bundled defaults are used only until the user has saved
            // once.
            string path = File.Exists(SettingsPath) ? SettingsPath : bundledDefaults;
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), ReleaseManifestJson.Options) ?? new LauncherSettings()
                : new LauncherSettings();
        }
        catch
        {
            // Any read or parse failure yields the built-in defaults so the launcher still opens.
            return new LauncherSettings();
        }
    }

    public void Save()
    {
        // The TaigaGame folder may not exist yet on the first save.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        LauncherUpdater.AtomicJson(SettingsPath, this);
    }
}

using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Taiga.ReleaseManifest;

namespace TaigaLauncher.Tests;

/// <summary>A release feed served on loopback by HttpListener, with the launcher's own settings and updater around it.</summary>
internal sealed class TestFeed : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly ConcurrentDictionary<string, byte[]> files = new();
    public string Url { get; }
    public static readonly byte[] Game = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Taiga MMO.exe"));

    public TestFeed()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            if (files.TryGetValue(Uri.UnescapeDataString(context.Request.Url.AbsolutePath), out var body)) { context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>Serves the files under releases/&lt;channel&gt;/&lt;version&gt;/ and returns their manifest, not yet published.</summary>
    public ReleaseManifestDocument Release(string version, string channel = "playtest")
    {
        var release = new ReleaseManifestDocument { AppId = "taiga-mmo", Channel = channel, Version = version, MinimumLauncherVersion = "1.0.0", EntryExecutable = "Taiga MMO.exe" };
        foreach (var (path, bytes) in new[] { ("Taiga MMO.exe", Game), ("data/release.txt", System.Text.Encoding.UTF8.GetBytes("release " + version)) })
        {
            string url = $"releases/{channel}/{version}/{path}";
            files["/" + url] = bytes;
            release.Files.Add(new ReleaseManifestFile { RelativePath = path, Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", ""), ByteSize = bytes.Length, DownloadUrl = url.Replace(" ", "%20") });
        }
        return release;
    }

    public void Publish(ReleaseManifestDocument release, string channel = "playtest") => files[$"/releases/{channel}/latest.json"] = JsonSerializer.SerializeToUtf8Bytes(release, ReleaseManifestJson.Options);

    public void Remove(string url) => files.TryRemove("/" + url, out _);

    public LauncherSettings Settings(string installDirectory, string channel = "playtest") => new() { BaseUrl = Url, BackendUrl = "https://api.example.test", InstallDirectory = installDirectory, Channel = channel, ServerAddress = "game.example.test", ServerPort = 7800 };

    /// <summary>Publishes a release and installs it into a new folder with the launcher's updater.</summary>
    public async Task<LauncherSettings> Install(string version = "1.0.0", string channel = "playtest")
    {
        var settings = Settings(NewFolder(), channel);
        Publish(Release(version, channel), channel);
        await Update(settings);
        return settings;
    }

    public static async Task<string> Update(LauncherSettings settings)
    {
        using var updater = new LauncherUpdater(settings, (_, _) => { });
        return (await updater.UpdateAsync()).Message;
    }

    /// <summary>The folder that .taiga/active.json names as the active version.</summary>
    public static string ActiveFolder(string installDirectory)
    {
        var active = JsonDocument.Parse(File.ReadAllText(Path.Combine(installDirectory, ".taiga", "active.json"))).RootElement;
        return Path.Combine(installDirectory, ".taiga", "versions", active.GetProperty("directory").GetString()!);
    }

    public static string NewFolder() => Path.Combine(TestProfile.Home, "install-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => listener.Close();
}

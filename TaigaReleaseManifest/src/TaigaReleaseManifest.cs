/*
 * Defines the JSON shapes of a release manifest and of the client runtime config, plus the checks
 * applied to names, versions, paths, hashes and URLs. Each check either throws
 * (InvalidDataException, or IOException for links) or returns the accepted value. Feed normalises
 * a base URL. Payload resolves a download location against that feed and confines it to the feed's
 * origin and its releases/<channel>/ folder. Child maps a relative path under a local root and
 * refuses linked folders anywhere on that path.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Taiga.ReleaseManifest;

/// <summary>Shared JSON serializer options for release manifests.</summary>
public static class ReleaseManifestJson
{
    /// <summary>
    /// Web defaults write camelCase names such as "appId" and read property names
    /// case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}

/// <summary>A release as published in releases/&lt;channel&gt;/latest.json.</summary>
public sealed class ReleaseManifestDocument
{
    public string AppId { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Version { get; set; } = "";
    public string MinimumLauncherVersion { get; set; } = "";
    public string EntryExecutable { get; set; } = "";
    public List<ReleaseManifestFile> Files { get; set; } = [];
}

/// <summary>One file of a release, relative to the install folder.</summary>
public sealed class ReleaseManifestFile
{
    public string RelativePath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long ByteSize { get; set; }
    public string DownloadUrl { get; set; } = "";
}

/// <summary>Written as taiga-client.json beside the game before it starts.</summary>
public sealed class TaigaClientRuntimeConfig
{
    public string BackendBaseUrl { get; set; } = "";
    public string ServerAddress { get; set; } = "";
    public int ServerPort { get; set; }
    public string ReleaseChannel { get; set; } = "";
}

/// <summary>Release naming and local containment constraints.</summary>
public static class ReleaseSafety
{
    /// <summary>
    /// The first character must be alphanumeric and the whole token at most 160 characters.
    /// NonBacktracking keeps matching time linear.
    /// </summary>
    private static readonly Regex Tokens = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,159}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex VersionParts = new("^[0-9]{1,8}(\\.[0-9]{1,8}){2,3}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Windows device names are matched case-insensitively against the text before the first dot,
    /// so "nul.txt" is rejected as well as "NUL".
    /// </summary>
    private static readonly Regex Reserved = new("^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking | RegexOptions.IgnoreCase);
    public static string Token(string value)
    {
        // A trailing dot is refused because Windows drops it, which would let two different names
        // reach the same file.
        if (string.IsNullOrEmpty(value) || !Tokens.IsMatch(value) || value.EndsWith('.') || Reserved.IsMatch(value.Split('.')[0]))
            throw new InvalidDataException("Invalid release name.");
        return value;
    }
    public static string Channel(string value)
    {
        string t = Token(value);
        // Channels reuse the token rules but are capped at 40 characters instead of 160.
        if (t.Length > 40) throw new InvalidDataException("Channel name is too long.");
        return t;
    }
    public static Version ParseVersion(string value)
    {
        // The round-trip comparison rejects leading zeros: "1.02.3" parses to 1.2.3, whose
        // ToString differs from the input. The regex allows three or four parts of up to 8 digits
        // each.
        if (string.IsNullOrEmpty(value) || !VersionParts.IsMatch(value) || !Version.TryParse(value, out var v) || v.ToString() != value)
            throw new InvalidDataException("Version must be numeric major.minor.patch (optional numeric revision).");
        return v;
    }
    public static void ValidateFile(string path)
    {
        // Paths are split on '/' only. Backslash is refused through the character set, and empty
        // segments catch leading, trailing or doubled slashes. A ".taiga" segment anywhere is
        // refused, as is a top-level "taiga-client.json".
        if (string.IsNullOrWhiteSpace(path) || path.Length > 500 || path.Split('/').Any(x => x.Length == 0 || x == "." || x == ".." || x.EndsWith(' ') || x.EndsWith('.') || x.Any(c => char.IsControl(c) || "<>:\"\\|?*".Contains(c)) || Reserved.IsMatch(x.Split('.')[0]) || x.Equals(".taiga", StringComparison.OrdinalIgnoreCase)) || path.Equals("taiga-client.json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsafe release file path: " + path);
    }
    public static void ValidateHash(string hash)
    {
        // Uri.IsHexDigit accepts both upper and lower case digits.
        if (string.IsNullOrEmpty(hash) || hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("Invalid SHA-256 release hash.");
    }
    public static void ValidateEntry(string name)
    {
        if (name != "Taiga MMO.exe")
            throw new InvalidDataException("The entry point must be Taiga MMO.exe.");
    }
    public static Uri Feed(string input)
    {
        if (!Uri.TryCreate(input?.TrimEnd('/') + "/", UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttps && (u.Scheme != Uri.UriSchemeHttp || !u.IsLoopback)) || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
            throw new InvalidDataException("Enter an HTTPS update URL (HTTP is only enabled for localhost testing).");
        return u;
    }
    public static Uri Payload(Uri feed, string channel, string url)
    {
        if (string.IsNullOrEmpty(url) || url.Contains('\\')) throw new InvalidDataException("Missing or unsafe release download location.");
        Uri payload = new(feed, url);
        // Scheme, host and port must all match the feed, so an absolute url pointing to another
        // server is rejected here.
        if (feed.Scheme != payload.Scheme || !string.Equals(feed.IdnHost, payload.IdnHost, StringComparison.OrdinalIgnoreCase) || feed.Port != payload.Port || payload.UserInfo.Length != 0 || payload.Query.Length != 0 || payload.Fragment.Length != 0)
            throw new InvalidDataException("Release files must be served by the same feed origin.");
        string prefix = new Uri(feed, "releases/" + Token(channel) + "/").AbsolutePath;
        if (!payload.AbsolutePath.StartsWith(prefix, StringComparison.Ordinal))
            throw new InvalidDataException("Release file is outside the selected channel.");
        return payload;
    }
    public static void RejectReparse(string path)
    {
        string full = Path.GetFullPath(path);
        // The walk goes from the path up through every ancestor to the root. Parts that do not
        // exist yet are skipped.
        for (string? cur = full; cur is not null; cur = Path.GetDirectoryName(cur))
        {
            if (!Directory.Exists(cur) && !File.Exists(cur))
                continue;
            FileAttributes attr = File.GetAttributes(cur);
            if ((attr & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A linked directory is not allowed here: " + cur);
        }
    }

    public static string Child(string directory, string path)
    {
        string root = Path.GetFullPath(directory);
        string full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        // Appending a separator keeps root C:\game from accepting C:\game2\x.
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A release path escapes its root.");
        RejectReparse(full);
        return full;
    }
}

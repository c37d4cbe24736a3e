/*
 * Fetches a release manifest from a feed, checks it, and installs the listed files into a new
 * version directory under the install root, then starts the installed game. UpdateAsync holds an
 * exclusive lock file under .taiga while it works. It stages each file, copying unchanged ones
 * from the active version and downloading the rest with size and SHA-256 checks, then moves the
 * stage into place and rewrites active.json to point at it. Launch reads active.json back,
 * re-hashes the entry executable, writes the client config beside it and starts the process, so it
 * fails until an update has succeeded once.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Taiga.ReleaseManifest;

namespace TaigaLauncher;

internal sealed class LauncherUpdater : IDisposable
{
	/// <summary>
	/// Compared against each manifest's MinimumLauncherVersion in Validate.
	/// </summary>
	internal const string Version = "1.1.0";
	private readonly LauncherSettings settings;
	private readonly System.Action<int, string> progress;
	/// <summary>
	/// With redirects off, a 3xx reply is not followed and EnsureSuccessStatusCode turns it into an
	/// exception.
	/// </summary>
	private readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = System.TimeSpan.FromMinutes(3) };
	public LauncherUpdater(LauncherSettings settings, System.Action<int, string> progress)
	{
		this.settings = settings;
		this.progress = progress;
	}
	public void Dispose() => client.Dispose();
	/// <summary>
	/// Re-resolved on every access: throws when no folder is set, otherwise returns the absolute
	/// path after creating it and passing it through RejectReparse.
	/// </summary>
	private string Root {
		get { if (string.IsNullOrWhiteSpace(settings.InstallDirectory)) throw new System.InvalidOperationException("Choose an install folder.");
			var root = System.IO.Path.GetFullPath(settings.InstallDirectory); System.IO.Directory.CreateDirectory(root); ReleaseSafety.RejectReparse(root); return root; }
	}
	public async System.Threading.Tasks.Task<UpdateResult> UpdateAsync()
	{
		// The .taiga folder holds the lock file, the versions folder and active.json.
		string root = Root; string admin = System.IO.Path.Combine(root, ".taiga"); System.IO.Directory.CreateDirectory(admin); ReleaseSafety.RejectReparse(admin);
		// FileShare.None makes a second concurrent update fail to open this file; the lock is held
		// until the method returns.
		using var updateLock = new System.IO.FileStream(ReleaseSafety.Child(admin, "update.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
		System.Uri feed = ReleaseSafety.Feed(settings.BaseUrl); string channel = ReleaseSafety.Channel(settings.Channel);
		using var response = await client.GetAsync(new System.Uri(feed, $"releases/{channel}/latest.json"), HttpCompletionOption.ResponseHeadersRead);
		// ContentLength is null when the header is absent, and that comparison is then false, so
		// CopyBounded below enforces the same 16 MiB limit.
		response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength > 16777216) throw new System.IO.InvalidDataException("Release manifest is too large.");
		using var manifestStream = await response.Content.ReadAsStreamAsync();
		using var buffer = new System.IO.MemoryStream(); using var manifestTimeout = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(30));
		// The manifest is buffered with no hash and a 30-second limit on reading the body before
		// it is deserialized.
		await CopyBounded(manifestStream, buffer, 16 * 1024 * 1024, null, manifestTimeout.Token); var release = JsonSerializer.Deserialize<ReleaseManifestDocument>(buffer.ToArray(), ReleaseManifestJson.Options) ?? throw new System.IO.InvalidDataException("Release manifest is missing.");
		Validate(release, channel);
		string versions = ReleaseSafety.Child(admin, "versions"); System.IO.Directory.CreateDirectory(versions);
		// Downgrades are refused only within the same channel (compared case-insensitively): an
		// install at 1.4.0 with a feed offering 1.3.9 throws, and the active version is left
		// untouched.
		var installed = ReadInstalled(root, false); if (installed != null && string.Equals(installed.Channel, channel, System.StringComparison.OrdinalIgnoreCase) && System.Version.Parse(release.Version) < System.Version.Parse(installed.Version)) throw new System.IO.InvalidDataException("The feed returned an older release; the installed version was kept.");
		// A fresh GUID in each name means a new install never writes into the active version's
		// directory, e.g. "playtest-1.2.0-" followed by 32 hex digits.
		string destinationName = $"{channel}-{release.Version}-{System.Guid.NewGuid():N}", stage = ReleaseSafety.Child(versions, $"stage-{System.Guid.NewGuid():N}"), final = ReleaseSafety.Child(versions, destinationName), pointer = ReleaseSafety.Child(admin, "active.json");
		var previousPath = installed == null ? null : ReleaseSafety.Child(versions, installed.Directory);
		// Skips all work only when version and channel match and every file re-hashes correctly;
		// otherwise it does a full install that reuses matching files. This returns before the
		// stage directory is created.
		if (installed != null && installed.Version == release.Version && installed.Channel == channel && VerifyInstalled(previousPath!, release)) { progress(100, $"Version {release.Version} is already installed."); return new UpdateResult($"Version {release.Version} is already installed."); }
		System.IO.Directory.CreateDirectory(stage);
		try {
			int count = 0;
			foreach (var file in release.Files) {
				var local = ReleaseSafety.Child(stage, file.RelativePath);
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(local)!);
				var previous = previousPath == null ? null : ReleaseSafety.Child(previousPath, file.RelativePath);
				// The copy is hashed again so that a file changed between the check and the copy
				// is not installed. File.Copy here does not overwrite, and Validate has already
				// rejected duplicate paths.
				if (previous != null && Matches(previous, file)) { System.IO.File.Copy(previous, local); if (!Matches(local, file)) throw new System.IO.InvalidDataException("Installed file changed during update: " + file.RelativePath); }
				else { progress(100 * count / release.Files.Count, "Downloading " + file.RelativePath + " ..."); await Download(feed, channel, local, file); }
				// The counter advances for reused and downloaded files alike, so the percentage
				// shown before a download is 100 * count / Files.Count; with 12 files and 3 done
				// it shows 25.
				count++;
			}
			// The stage becomes the version directory only after every file has been verified, and
			// active.json is switched only after that. The previous version's directory is left in
			// place.
			System.IO.Directory.Move(stage, final);
			// Validate guarantees exactly one file matches the entry path case-insensitively, so
			// Single cannot throw here.
			AtomicJson(pointer, new InstalledRelease { Channel = channel, Version = release.Version, Directory = destinationName, EntryExecutable = release.EntryExecutable, EntrySha256 = release.Files.Single(file => file.RelativePath.Equals(release.EntryExecutable, System.StringComparison.OrdinalIgnoreCase)).Sha256 });
			progress(100, $"Updated to {release.Version}."); return new UpdateResult($"Updated to {release.Version}.");
		}
		finally { if (System.IO.Directory.Exists(stage)) System.IO.Directory.Delete(stage, true); }
	}
	public void Launch()
	{
		// Friend builds also require the installed channel to equal the configured one exactly.
		string root = Root; var installed = ReadInstalled(root, true); if (LauncherSettings.IsFriendBuild && !string.Equals(installed!.Channel, settings.Channel, System.StringComparison.Ordinal)) throw new System.IO.InvalidDataException("Installed game does not match this playtest.");
		string gameDir = ReleaseSafety.Child(System.IO.Path.Combine(root, ".taiga", "versions"), installed!.Directory);
		string game = ReleaseSafety.Child(gameDir, installed.EntryExecutable);
		// Only the entry executable is re-hashed at launch; the other files are not checked again.
		if (!System.IO.File.Exists(game) || !string.Equals(Hash(game), installed.EntrySha256, System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("The game executable does not match its installed release. Run Update to repair it.");
		// Friend builds pass BackendUrl as is. Other builds use BackendUrl, falling back to
		// BaseUrl, normalized through Feed and with any trailing slash removed.
		var clientConfig = new TaigaClientRuntimeConfig { BackendBaseUrl = LauncherSettings.IsFriendBuild ? settings.BackendUrl : ReleaseSafety.Feed(string.IsNullOrWhiteSpace(settings.BackendUrl) ? settings.BaseUrl : settings.BackendUrl).AbsoluteUri.TrimEnd('/'), ServerAddress = settings.ServerAddress, ServerPort = settings.ServerPort, ReleaseChannel = installed.Channel };
		// Rewritten on every launch, inside the version directory, through the same
		// temp-file-and-rename path as active.json.
		AtomicJson(ReleaseSafety.Child(gameDir, "taiga-client.json"), clientConfig);
		// Starts the executable directly with the version directory as its working directory and
		// does not wait for it to exit.
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = game, WorkingDirectory = gameDir, UseShellExecute = false });
	}
	/// <summary>
	/// When active.json is absent it returns null, or throws if required is true.
	/// </summary>
	private static InstalledRelease? ReadInstalled(string root, bool required)
	{
		string pointer = ReleaseSafety.Child(root, ".taiga/active.json"); if (!System.IO.File.Exists(pointer)) { if (required) throw new System.InvalidOperationException("Install a verified version before launching."); return null; }
		var installed = JsonSerializer.Deserialize<InstalledRelease>(System.IO.File.ReadAllText(pointer), ReleaseManifestJson.Options) ?? throw new System.IO.InvalidDataException("Installed version metadata is invalid.");
		// Every field is checked again on each read because these values are later combined into
		// paths and compared with hashes.
		ReleaseSafety.Token(installed.Channel); ReleaseSafety.Token(installed.Directory); ReleaseSafety.ParseVersion(installed.Version); ReleaseSafety.ValidateEntry(installed.EntryExecutable); ReleaseSafety.ValidateHash(installed.EntrySha256); return installed;
	}
	private static void Validate(ReleaseManifestDocument release, string channel)
	{
		if (!string.Equals(release.AppId, "taiga-mmo", System.StringComparison.Ordinal) || !string.Equals(release.Channel, channel, System.StringComparison.Ordinal)) throw new System.IO.InvalidDataException("The feed returned a different app or channel.");
		// A release needing launcher 1.2.0 is refused by this 1.1.0 launcher.
		ReleaseSafety.ParseVersion(release.Version); if (ReleaseSafety.ParseVersion(release.MinimumLauncherVersion) > System.Version.Parse(Version)) throw new System.IO.InvalidDataException("This release requires launcher " + release.MinimumLauncherVersion + " or later.");
		ReleaseSafety.ValidateEntry(release.EntryExecutable); if (release.Files == null || release.Files.Count == 0 || release.Files.Count > 50000) throw new System.IO.InvalidDataException("Release file list is invalid.");
		var paths = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
		// Paths are unique case-insensitively, and each size must fall between 0 and 32 GiB.
		foreach (var file in release.Files) { if (file == null) throw new System.IO.InvalidDataException("Invalid release file."); ReleaseSafety.ValidateFile(file.RelativePath); ReleaseSafety.ValidateHash(file.Sha256); if (!paths.Add(file.RelativePath) || file.ByteSize < 0 || file.ByteSize > 32L * 1024 * 1024 * 1024) throw new System.IO.InvalidDataException("Duplicate or invalid release file."); }
		if (!paths.Contains(release.EntryExecutable)) throw new System.IO.InvalidDataException("Game executable is not in the release.");
		// For "data/a.pak" each parent prefix such as "data" is looked up; a listed file with that
		// name could not coexist on disk with a directory of the same name.
		foreach (var path in paths) { int slash = path.IndexOf('/'); while (slash >= 0) { if (paths.Contains(path[..slash])) throw new System.IO.InvalidDataException("A release path is both a file and a directory."); slash = path.IndexOf('/', slash + 1); } }
	}
	private async System.Threading.Tasks.Task Download(System.Uri feed, string channel, string target, ReleaseManifestFile file)
	{
		// The 20-minute token covers both the request and the body read for this one file.
		var uri = ReleaseSafety.Payload(feed, channel, file.DownloadUrl); using var timeout = new System.Threading.CancellationTokenSource(System.TimeSpan.FromMinutes(20));
		// A stated length that differs is rejected before any bytes are read; a missing header
		// passes, and CopyBounded enforces the size.
		using var res = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token); res.EnsureSuccessStatusCode(); if (res.Content.Headers.ContentLength is { } advertised && advertised != file.ByteSize) throw new System.IO.InvalidDataException("Size mismatch: " + file.RelativePath);
		// CreateNew fails if the target already exists, so a staged file is never overwritten.
		using var input = await res.Content.ReadAsStreamAsync(timeout.Token); using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); using var output = new System.IO.FileStream(target, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 128 * 1024, true);
		// Both must hold: a short body returns fewer bytes than ByteSize and fails, and an
		// oversized one throws inside CopyBounded.
		if (await CopyBounded(input, output, file.ByteSize, hasher, timeout.Token) != file.ByteSize || !System.Convert.ToHexString(hasher.GetHashAndReset()).Equals(file.Sha256, System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("The release file could not be verified: " + file.RelativePath);
	}
	/// <summary>
	/// Returns the total bytes read. It throws once the total passes the limit, before that chunk
	/// is hashed or written: with a limit of 100 and reads of 64 then 64, the second read brings
	/// the total to 128 and only 64 bytes reach the output.
	/// </summary>
	private static async System.Threading.Tasks.Task<long> CopyBounded(System.IO.Stream input, System.IO.Stream output, long limit, IncrementalHash? hash, System.Threading.CancellationToken ct)
	{
		var chunk = new byte[128 * 1024]; long total = 0; while (true) { int count = await input.ReadAsync(chunk.AsMemory(), ct); if (count == 0) return total; total += count; if (total > limit) throw new System.IO.InvalidDataException("Download exceeds the advertised size."); hash?.AppendData(chunk, 0, count); await output.WriteAsync(chunk.AsMemory(0, count), ct); }
	}
	/// <summary>
	/// Files is never empty after Validate, so this cannot succeed vacuously.
	/// </summary>
	private static bool VerifyInstalled(string directory, ReleaseManifestDocument release) => release.Files.All(file => Matches(ReleaseSafety.Child(directory, file.RelativePath), file));
	/// <summary>
	/// Existence and length are checked first, so the file is hashed only when both already match.
	/// </summary>
	private static bool Matches(string path, ReleaseManifestFile f) => System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length == f.ByteSize && Hash(path).Equals(f.Sha256, System.StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// ToHexString yields uppercase hex, so every comparison with manifest hashes ignores case.
	/// </summary>
	private static string Hash(string path) { using var stream = System.IO.File.OpenRead(path); return System.Convert.ToHexString(SHA256.HashData(stream)); }
	/// <summary>
	/// The JSON is written to a uniquely named temp file beside the target and flushed to disk,
	/// then renamed over the target, so the target is never left half-written. The finally block
	/// removes the temp file when the rename does not happen.
	/// </summary>
	internal static void AtomicJson<T>(string path, T value)
	{
		var tmp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
		try { using (var output = new System.IO.FileStream(tmp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) { JsonSerializer.Serialize(output, value, ReleaseManifestJson.Options); output.Flush(true); } System.IO.File.Move(tmp, path, true); }
		finally { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
	}
	/// <summary>
	/// Contents of active.json. Directory is only a folder name under .taiga/versions, not a full
	/// path.
	/// </summary>
	private sealed class InstalledRelease { public string Channel { get; set; } = ""; public string Version { get; set; } = ""; public string Directory { get; set; } = ""; public string EntryExecutable { get; set; } = ""; public string EntrySha256 { get; set; } = ""; }
}

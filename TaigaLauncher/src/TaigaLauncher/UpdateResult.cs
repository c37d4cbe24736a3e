using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Taiga.ReleaseManifest;

namespace TaigaLauncher;

/// <summary>
/// Holds the text shown in the status line when an update finishes.
/// </summary>
internal readonly record struct UpdateResult(string Message);

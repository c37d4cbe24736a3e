using System.Runtime.CompilerServices;

namespace TaigaLauncher.Tests;

/// <summary>
/// Points the per-user folders at a temp folder before any test runs, so no test writes into the
/// real user's profile.
/// </summary>
internal static class TestProfile
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "taiga-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
    }
}

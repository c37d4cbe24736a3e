using System.Text.RegularExpressions;

namespace Taiga.ReleaseManifest;

/// <summary>Members of newer .NET that this library uses and .NET Framework 4.8 lacks.</summary>
internal static class FrameworkCompat
{
    extension(RegexOptions)
    {
        /// <summary>.NET Framework has no non-backtracking engine; the anchored patterns here run on the default one.</summary>
        public static RegexOptions NonBacktracking => RegexOptions.None;
    }
}

namespace System.Windows.Forms
{
	/// <summary>.NET Framework sets DPI awareness in the app manifest; only the mode Program asks for is named.</summary>
	internal enum HighDpiMode { SystemAware }
}

/// <summary>
/// Windows Forms members of newer .NET that the launcher uses and .NET Framework 4.8 lacks.
/// </summary>
internal static class FrameworkCompat
{
	extension(System.Windows.Forms.Application)
	{
		/// <summary>.NET Framework takes the DPI mode from the app manifest, not at run time, so nothing is set.</summary>
		public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
	}
	extension(System.Windows.Forms.FolderBrowserDialog dialog)
	{
		/// <summary>The .NET Framework dialog always shows its Description inside the dialog and has no title to set.</summary>
		public bool UseDescriptionForTitle { get => false; set { } }
	}
}

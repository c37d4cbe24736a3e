/// <summary>
/// Applies process-wide Windows Forms visual style, text rendering and DPI defaults, which must run
/// before any form is created.
/// </summary>
internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		System.Windows.Forms.Application.EnableVisualStyles();
		System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
		System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
	}
}

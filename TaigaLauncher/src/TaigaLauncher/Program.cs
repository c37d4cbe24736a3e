/*
 * Runs headless when the first argument is --update-only or --play-installed, otherwise shows the
 * friend or full launcher window. Headless mode prints its result, can also write it to the file
 * named by --result, and returns exit code 0 or 1.
 */
namespace TaigaLauncher;

internal static class Program
{
	[System.STAThread]
	private static int Main(string[] args)
	{
		if (args.Length > 0 && (args[0] == "--update-only" || args[0] == "--play-installed")) {
			var resultPath = Argument(args, "--result");
			// Writes each message to the console and, when --result is given, also overwrites that
			// file with the same text.
			void Report(string message) { System.Console.WriteLine(message); if (resultPath != null) System.IO.File.WriteAllText(resultPath, message); }
			try {
				LauncherSettings settings;
				if (LauncherSettings.IsFriendBuild) settings = LauncherSettings.LoadFriend();
				else settings = new() { BaseUrl = Argument(args, "--feed") ?? throw new System.ArgumentException("--feed is required."), InstallDirectory = Argument(args, "--install") ?? throw new System.ArgumentException("--install is required."), Channel = Argument(args, "--channel") ?? "playtest", ServerAddress = Argument(args, "--server") ?? "127.0.0.1", ServerPort = System.UInt16.Parse(Argument(args, "--port") ?? "7777") };
				// Progress is ignored in headless mode.
				using var updater = new LauncherUpdater(settings, (_, _) => { });
				if (args[0] == "--play-installed") { updater.Launch(); Report("Game launched."); }
				else Report(updater.UpdateAsync().GetAwaiter().GetResult().Message);
				return 0;
			} catch (System.Exception exception) { Report("Launcher failed: " + exception.Message); return 1; }
		}
		ApplicationConfiguration.Initialize();
		System.Windows.Forms.Application.Run(LauncherSettings.IsFriendBuild ? new FriendLauncherForm() : new LauncherForm());
		return 0;
	}
	/// <summary>
	/// Returns the value after the first occurrence of the option, or null when the option is
	/// absent or is the last argument.
	/// </summary>
	private static string? Argument(string[] args, string option) { int i = System.Array.IndexOf(args, option); return i < 0 || i + 1 >= args.Length ? null : args[i + 1]; }
}

// Stand-in for explorer.exe, the Windows shell: "explorer <path>" opens the folder (or file) in the desktop's own opener,
// xdg-open. The path may come unquoted, so its words are joined again. Exit code: xdg-open's.
using System.Diagnostics;

namespace Explorer
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			using (Process opener = Process.Start(new ProcessStartInfo("xdg-open", "\"" + string.Join(" ", args) + "\"") { UseShellExecute = false }))
			{
				opener.WaitForExit();
				return opener.ExitCode;
			}
		}
	}
}

using RalsaVia.Abstraction;
using RalsaVia.WebUI.ApiControllers;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace RalsaVia.WebUI
{
	/// <summary>
	/// RalsaVia.WebUI.exe -port:N -pid:N [-wid:H]: serves the installer web UI on localhost:N until the parent process N ends
	/// or the window is told to close or restart the portal.
	/// </summary>
	public static class Program
	{
		private static IDisposable _webApp;

		[STAThread]
		public static int Main(string[] args)
		{
			var commandLineArgs = new WebUICommandLineArgs();
			int parentProcess = commandLineArgs.GetPID();

			RalsaViaHelper.RegisterDalsavelInstallerServices();
			DependencyInjector.RegisterService<IWin32Window, WebUIWindow>();
			DependencyInjector.GetService<IWin32Window>(); // the window belongs to this thread, which runs its message loop
			WorkerInstallationInstanceController.SetParentProcess(parentProcess);

			_webApp = InstallerWebApp.Start(commandLineArgs.GetPort());

			new Thread(() => WaitForParentExit(parentProcess)) { IsBackground = true }.Start();
			while (true)
			{
				// Under Mono, Application.ExitThread on a dialog's thread (the command handlers call it) ends this loop too:
				// the process ends only through Exit.
				Application.Run();
			}
		}

		/// <summary>
		/// Closes the web sockets and the web app, then ends the process.
		/// </summary>
		internal static void Exit(int exitCode)
		{
			// Mono's WinForms can hold the X display in a hung dialog thread, which keeps Environment.Exit waiting: end anyway.
			new Thread(() => { Thread.Sleep(5000); Process.GetCurrentProcess().Kill(); }) { IsBackground = true }.Start();
			try
			{
				InstallerWebApp.DisposeWebSocketConnection();
				_webApp?.Dispose();
			}
			finally
			{
				Environment.Exit(exitCode);
			}
		}

		private static void WaitForParentExit(int pid)
		{
			while (true)
			{
				try
				{
					using (var parent = Process.GetProcessById(pid))
					{
						if (parent.HasExited) break;
					}
				}
				catch (ArgumentException)
				{
					break; // no process with this id any more
				}
				Thread.Sleep(1000);
			}
			Exit(WebUIProcessExitCodes.Successful);
		}
	}
}

using RalsaVia.Abstraction;
using RalsaVia.WebUI.ApiControllers;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RalsaVia.WebUI
{
	/// <summary>
	/// RalsaVia.WebUI.exe -port:N -pid:N [-wid:H]: serves the installer web UI on localhost:N until the parent process N ends
	/// or the window is told to close or restart the portal.
	/// With -instance:GUID it is the worker of a master web UI (WorkerInstallationInstanceController): it runs that installation
	/// instance from the master's data file, serves it until the master deletes it, then ends.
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

			Guid? instance = commandLineArgs.GetInstance();
			if (instance.HasValue)
			{
				CreateInstance(instance.Value);
			}
			_webApp = InstallerWebApp.Start(commandLineArgs.GetPort());
			if (instance.HasValue)
			{
				new Thread(() => WaitForInstanceEnd(instance.Value)) { IsBackground = true }.Start();
			}

			new Thread(() => WaitForParentExit(parentProcess)) { IsBackground = true }.Start();
			while (true)
			{
				// Under Mono, Application.ExitThread on a dialog's thread (the command handlers call it) ends this loop too:
				// the process ends only through Exit.
				Application.Run();
			}
		}

		[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "_exit")]
		private static extern void ExitNow(int exitCode);

		/// <summary>
		/// Closes the web sockets and the web app, then ends the process.
		/// </summary>
		internal static void Exit(int exitCode)
		{
			// Mono's WinForms can hold the X display in a hung dialog thread, which keeps Environment.Exit waiting: end anyway, with the exit code.
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				new Thread(() => { Thread.Sleep(5000); ExitNow(exitCode); }) { IsBackground = true }.Start();
			}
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

		/// <summary>
		/// The worker's instance from the data file the master wrote (RalsaViaHelper.SerializeData).
		/// </summary>
		private static void CreateInstance(Guid id)
		{
			var logger = DependencyInjector.GetService<ILoggerService>();
			var dataFile = Path.Combine(PathConstants.TempFolder, string.Format(PathConstants.RalsaViaWebUIDataFile, id));
			string json = null;
			IDownloadAndInstallData data = null;
			try
			{
				json = File.ReadAllText(dataFile);
				File.Delete(dataFile);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Could not read " + dataFile + ": " + ex.Message);
				Exit(WebUIProcessExitCodes.ErrorReadingDataFile);
			}
			try
			{
				data = RalsaViaHelper.DeserializeData(json);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Could not deserialize " + dataFile + ": " + ex.Message);
				Exit(WebUIProcessExitCodes.ErrorDeserializingDataFile);
			}
			DependencyInjector.GetService<IDownloadAndInstallService>().CreateInstance(id, data.InstallationActions, data.Applications);
		}

		private static void WaitForInstanceEnd(Guid id)
		{
			var downloadAndInstallService = DependencyInjector.GetService<IDownloadAndInstallService>();
			// a complete instance is still served: the master proxies its routes until it deletes it
			while (downloadAndInstallService.GetInstance()?.Id == id)
			{
				Thread.Sleep(500);
			}
			Thread.Sleep(1000); // the reply to the master's delete
			Exit(WebUIProcessExitCodes.Successful);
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

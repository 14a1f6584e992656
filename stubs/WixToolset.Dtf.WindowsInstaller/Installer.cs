// Stand-in for WixToolset.Dtf.WindowsInstaller.Installer (MsiInstallProduct, MsiConfigureProduct, the internal/external UI
// and logging of msi.dll) over the product store of ProductInstallation.cs and the JSON packages of Database.cs.
// Installing writes the package's File rows under INSTALLDIR, publishes its features (Local when 0 < Level <= INSTALLLEVEL,
// default 1, else Absent) and registers the product with its properties (package, then command line NAME=value / NAME="v v");
// a related product (same UpgradeCode) of a lower version is removed, a higher one refuses; REINSTALL=... repairs an
// installed product. An installed product has its Uninstall\{ProductCode} entry (HKLM per machine, else HKCU), which
// removal takes away. The external UI handler gets ActionStart ("Action hh:mm:ss: Name. Description"), ActionData and the
// Progress messages "1: 0 2: <total ticks> 3: 0 4: 0" (reset), "1: 1 2: <ticks> 3: 1" (ticks per ActionData) and
// "1: 2 2: <ticks> 3: 0" (advance); its Cancel rolls back and throws InstallCanceledException (1602).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WixToolset.Dtf.WindowsInstaller
{
	[Flags]
	public enum InstallUIOptions
	{
		Silent = 2,
		UacOnly = 0x200
	}

	[Flags]
	public enum InstallLogModes
	{
		None = 0,
		ActionStart = 1,
		ActionData = 2,
		Progress = 4,
		Terminate = 8,
		Verbose = 16
	}

	public enum InstallMessage
	{
		ActionStart,
		ActionData,
		Progress
	}

	public enum MessageResult
	{
		None = 0,
		Cancel = 2
	}

	public enum MessageButtons
	{
		OK
	}

	public enum MessageIcon
	{
		None
	}

	public enum MessageDefaultButton
	{
		Button1
	}

	public delegate MessageResult ExternalUIHandler(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton);

	public class Record
	{
		private readonly string format;
		private readonly object[] fields;

		internal Record(string format, params object[] fields)
		{
			this.format = format;
			this.fields = fields;
		}

		public override string ToString()
		{
			return Regex.Replace(format, @"\[(\d+)\]", m =>
			{
				int i = int.Parse(m.Groups[1].Value);
				return i >= 1 && i <= fields.Length ? Convert.ToString(fields[i - 1]) : string.Empty;
			});
		}
	}

	public class InstallerException : Exception
	{
		private readonly Record errorRecord;

		internal InstallerException(int errorCode, Record errorRecord)
			: base(errorRecord.ToString())
		{
			ErrorCode = errorCode;
			this.errorRecord = errorRecord;
		}

		public int ErrorCode { get; }

		public Record GetErrorRecord()
		{
			return errorRecord;
		}
	}

	public class InstallCanceledException : InstallerException
	{
		internal InstallCanceledException()
			: base(1602, new Record("User cancelled installation."))
		{
		}
	}

	public static class Installer
	{
		private const long StepTicks = 100;

		private static InstallUIOptions internalUI;
		private static ExternalUIHandler externalUI;
		private static InstallLogModes externalUIModes;
		private static InstallLogModes logModes;
		private static string logFile;
		private static int running;

		/// <summary>
		/// The level is stored and returned, but nothing else in this stub reads it, so it does not
		/// change how an install runs, unlike msi.dll, where it sets the UI level for later
		/// installs.
		/// </summary>
		public static InstallUIOptions SetInternalUI(InstallUIOptions uiOptions)
		{
			InstallUIOptions previous = internalUI;
			internalUI = uiOptions;
			return previous;
		}

		public static ExternalUIHandler SetExternalUI(ExternalUIHandler uiHandler, InstallLogModes messageFilter)
		{
			ExternalUIHandler previous = externalUI;
			externalUI = uiHandler;
			externalUIModes = messageFilter;
			return previous;
		}

		public static void EnableLog(InstallLogModes logModes, string logFile)
		{
			Installer.logModes = logModes;
			Installer.logFile = logFile;
		}

		public static void InstallProduct(string packagePath, string commandLine)
		{
			JObject package = Database.Read(packagePath);
			Dictionary<string, string> properties = Table(package, "Property");
			Dictionary<string, string> arguments = ParseCommandLine(commandLine);
			if (!properties.TryGetValue("ProductCode", out string productCode) || !properties.ContainsKey("ProductVersion"))
			{
				throw new InstallerException(1620, new Record("This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package. [1]", packagePath));
			}

			List<ProductRecord> products = ProductStore.Load();
			ProductRecord installed = ProductStore.Find(products, productCode);
			bool repair = arguments.ContainsKey("REINSTALL");
			if (repair && installed == null)
			{
				throw new InstallerException(1605, new Record("This action is only valid for products that are currently installed."));
			}
			if (!repair && installed != null)
			{
				throw new InstallerException(1638, new Record("Another version of this product is already installed. Installation of this version cannot continue."));
			}
			foreach (var property in (installed?.Properties ?? new Dictionary<string, string>()).Concat(arguments).ToList())
			{
				properties[property.Key] = property.Value;
			}

			string Get(string name) => properties.TryGetValue(name, out string value) ? value : null;
			ProductRecord product = new ProductRecord
			{
				ProductCode = productCode,
				UpgradeCode = Get("UpgradeCode"),
				ProductName = Get("ProductName"),
				ProductVersion = Get("ProductVersion"),
				InstallLocation = Get("INSTALLDIR"),
				Context = Get("ALLUSERS") == "1" || Get("ALLUSERS") == "2" ? UserContexts.Machine : UserContexts.UserUnmanaged,
				Properties = properties
			};
			product.IsElevated = product.Context == UserContexts.Machine;
			List<ProductRecord> related = products.Where(p => p != installed && product.UpgradeCode != null && string.Equals(p.UpgradeCode, product.UpgradeCode, StringComparison.OrdinalIgnoreCase)).ToList();
			if (related.Any(p => new Version(p.ProductVersion) > new Version(product.ProductVersion)))
			{
				throw new InstallerException(1603, new Record("A newer version of [1] is already installed.", product.ProductName));
			}

			Dictionary<string, string> files = Table(package, "File");
			Dictionary<string, string> features = Table(package, "Feature");
			int installLevel = int.Parse(Get("INSTALLLEVEL") ?? "1");
			Run(repair ? "Reconfiguration" : "Installation", product, session =>
			{
				session.Reset(files.Values.Sum(content => (long)Math.Max(content.Length, 1)) + features.Count * StepTicks);
				session.ActionStart("InstallFiles", "Copying new files");
				foreach (var file in files)
				{
					if (string.IsNullOrEmpty(product.InstallLocation))
					{
						throw new InstallerException(1603, new Record("The installation folder is not set (property INSTALLDIR)."));
					}
					string path = Path.GetFullPath(Path.Combine(product.InstallLocation, file.Key));
					session.ActionData($"File: {Path.GetFileName(path)}, Directory: {Path.GetDirectoryName(path)}, Size: {file.Value.Length}");
					session.WriteFile(path, file.Value);
					product.Files.Add(path);
					session.Progress(Math.Max(file.Value.Length, 1));
				}

				session.ActionStart("PublishFeatures", "Publishing Product Features");
				session.ActionInfo(StepTicks);
				foreach (var feature in features)
				{
					int level = int.Parse(feature.Value);
					product.Features[feature.Key] = level > 0 && level <= installLevel ? InstallState.Local : InstallState.Absent;
					session.ActionData("Feature: " + feature.Key);
				}

				session.ActionStart("RemoveExistingProducts", "Removing applications");
				session.ActionStart("RegisterProduct", "Registering product");
				foreach (string path in related.SelectMany(p => p.Files).Concat(installed?.Files ?? new List<string>()).Except(product.Files))
				{
					DeleteFile(path);
				}
				products.RemoveAll(p => p == installed || related.Contains(p));
				products.Add(product);
				ProductStore.Save(products);
				related.ForEach(p => ProductStore.Publish(p, false));
				ProductStore.Publish(product, true);
			});
		}

		/// <summary>
		/// installLevel and commandLine are ignored in this stub, and Default sets every feature to
		/// Local, whereas MsiConfigureProductEx applies the command-line properties and chooses
		/// features by the install level.
		/// </summary>
		public static void ConfigureProduct(string productCode, int installLevel, InstallState installState, string commandLine)
		{
			List<ProductRecord> products = ProductStore.Load();
			ProductRecord product = ProductStore.Find(products, productCode)
				?? throw new InstallerException(1605, new Record("This action is only valid for products that are currently installed."));
			Run(installState == InstallState.Absent ? "Removal" : "Configuration", product, session =>
			{
				if (installState == InstallState.Absent)
				{
					session.Reset(product.Files.Count * StepTicks);
					session.ActionStart("RemoveFiles", "Removing files");
					session.ActionInfo(StepTicks);
					foreach (string path in product.Files)
					{
						session.ActionData($"File: {Path.GetFileName(path)}, Directory: {Path.GetDirectoryName(path)}");
						DeleteFile(path);
					}
					session.ActionStart("UnpublishProduct", "Unpublishing product information");
					products.Remove(product);
					ProductStore.Publish(product, false);
				}
				else
				{
					session.ActionStart("PublishFeatures", "Publishing Product Features");
					foreach (string feature in product.Features.Keys.ToList())
					{
						product.Features[feature] = installState == InstallState.Default ? InstallState.Local : installState;
						session.ActionData("Feature: " + feature);
					}
				}
				ProductStore.Save(products);
			});
		}

		internal static Dictionary<string, string> ParseCommandLine(string commandLine)
		{
			var result = new Dictionary<string, string>();
			foreach (Match m in Regex.Matches(commandLine ?? string.Empty, @"([A-Za-z_][\w.]*)=(?:""((?:[^""]|"""")*)""|(\S*))"))
			{
				result[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value.Replace("\"\"", "\"") : m.Groups[3].Value;
			}
			return result;
		}

		private static Dictionary<string, string> Table(JObject package, string name)
		{
			return (package[name] as JObject)?.Properties().ToDictionary(p => p.Name, p => p.Value.ToString()) ?? new Dictionary<string, string>();
		}

		private static void DeleteFile(string path)
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}

		private static void Run(string operation, ProductRecord product, Action<Session> work)
		{
			// The busy flag here covers only this process, while Windows Installer refuses a
			// second install with 1618 across the whole machine.
			if (Interlocked.Exchange(ref running, 1) == 1)
			{
				throw new InstallerException(1618, new Record("Another installation is already in progress. Complete that installation before proceeding with this install."));
			}
			Session session = null;
			try
			{
				session = new Session(product.Properties);
				work(session);
				session.End($"Product: {product.ProductName} -- {operation} completed successfully.", 0);
			}
			catch (Exception ex)
			{
				InstallerException error = ex as InstallerException ?? new InstallerException(1603, new Record("Fatal error during installation. [1]", ex.Message));
				session?.Rollback();
				session?.End($"Product: {product.ProductName} -- {error.Message}", error.ErrorCode);
				if (error == ex)
				{
					throw;
				}
				throw error;
			}
			finally
			{
				running = 0;
			}
		}

		private static InstallLogModes ModeOf(InstallMessage messageType)
		{
			return messageType == InstallMessage.ActionStart ? InstallLogModes.ActionStart
				: messageType == InstallMessage.ActionData ? InstallLogModes.ActionData : InstallLogModes.Progress;
		}

		// One install/removal: its messages go to the external UI handler and to the log file set by EnableLog.
		private sealed class Session
		{
			private readonly List<string> created = new List<string>();
			private readonly StreamWriter log;

			public Session(Dictionary<string, string> properties)
			{
				if (!string.IsNullOrEmpty(logFile) && logModes != InstallLogModes.None)
				{
					log = new StreamWriter(logFile, false);
					log.WriteLine($"=== Verbose logging started: {DateTime.Now} ===");
					if (logModes.HasFlag(InstallLogModes.Verbose))
					{
						foreach (var property in properties)
						{
							log.WriteLine($"Property(S): {property.Key} = {property.Value}");
						}
					}
				}
			}

			public void Reset(long totalTicks) => Send(InstallMessage.Progress, $"1: 0 2: {totalTicks} 3: 0 4: 0");

			public void ActionInfo(long ticksPerActionData) => Send(InstallMessage.Progress, $"1: 1 2: {ticksPerActionData} 3: 1");

			public void Progress(long ticks) => Send(InstallMessage.Progress, $"1: 2 2: {ticks} 3: 0");

			public void ActionStart(string action, string description) => Send(InstallMessage.ActionStart, $"Action {DateTime.Now:HH:mm:ss}: {action}. {description}");

			public void ActionData(string data) => Send(InstallMessage.ActionData, data);

			public void WriteFile(string path, string content)
			{
				if (!File.Exists(path))
				{
					created.Add(path);
				}
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, content);
			}

			/// <summary>
			/// Rollback in this stub only deletes files this session created, so files it overwrote
			/// keep their new content, whereas Windows Installer's rollback restores the files it
			/// replaced.
			/// </summary>
			public void Rollback()
			{
				created.ForEach(DeleteFile);
			}

			public void End(string result, int errorCode)
			{
				if (log != null)
				{
					log.WriteLine(result);
					log.WriteLine($"MainEngineThread is returning {errorCode}");
					log.WriteLine($"=== Verbose logging stopped: {DateTime.Now} ===");
					log.Dispose();
				}
			}

			private void Send(InstallMessage messageType, string message)
			{
				if (log != null && messageType != InstallMessage.Progress && (logModes & (InstallLogModes.Verbose | ModeOf(messageType))) != 0)
				{
					log.WriteLine($"MSI (s) ({DateTime.Now:HH:mm:ss}): {message}");
				}
				if (externalUI != null && (externalUIModes & ModeOf(messageType)) != 0
					&& externalUI(messageType, message, MessageButtons.OK, MessageIcon.None, MessageDefaultButton.Button1) == MessageResult.Cancel)
				{
					throw new InstallCanceledException();
				}
			}
		}
	}
}

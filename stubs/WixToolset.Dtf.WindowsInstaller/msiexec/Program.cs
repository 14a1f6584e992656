// Stand-in for msiexec.exe, Windows Installer's command line, over the WixToolset.Dtf.WindowsInstaller stand-in:
// /i <package> [NAME=value ...] installs, /x <ProductCode or package> removes, /l*v <file> logs; /q*, /passive and
// /norestart are accepted (the stand-in shows no UI). Exit code 0, else the Windows Installer error (1639: bad command line).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WixToolset.Dtf.WindowsInstaller
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			string install = null, remove = null;
			var properties = new List<string>();
			for (int i = 0; i < args.Length; i++)
			{
				string option = args[i].ToLowerInvariant();
				// The next argument is a value unless it is an option: a Linux path also starts with "/", but has more of them.
				bool hasValue = i + 1 < args.Length && !(args[i + 1].StartsWith("/") && args[i + 1].IndexOf('/', 1) < 0);
				if ((option == "/i" || option == "/package") && hasValue)
				{
					install = args[++i];
				}
				else if ((option == "/x" || option == "/uninstall") && hasValue)
				{
					remove = args[++i];
				}
				else if (option.StartsWith("/l") && hasValue)
				{
					Installer.EnableLog(InstallLogModes.Verbose, args[++i]);
				}
				else if (!option.StartsWith("/q") && option != "/passive" && option != "/norestart")
				{
					if (!args[i].Contains("="))
					{
						Console.Error.WriteLine("Invalid command line argument: " + args[i]);
						return 1639;
					}
					int eq = args[i].IndexOf('=');
					properties.Add(args[i].Substring(0, eq) + "=\"" + args[i].Substring(eq + 1).Replace("\"", "\"\"") + "\"");
				}
			}
			if ((install == null) == (remove == null))
			{
				Console.Error.WriteLine("Usage: msiexec /i <package> [NAME=value ...] | /x <ProductCode|package> [/qn] [/l*v <log>]");
				return 1639;
			}

			try
			{
				string commandLine = string.Join(" ", properties);
				if (install != null)
				{
					Installer.InstallProduct(install, commandLine);
				}
				else
				{
					string productCode = string.Equals(Path.GetExtension(remove), ".msi", StringComparison.OrdinalIgnoreCase)
						? (string)new Database(remove, DatabaseOpenMode.ReadOnly).ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = 'ProductCode'")
						: remove;
					Installer.ConfigureProduct(productCode, 0, InstallState.Absent, commandLine);
				}
				return 0;
			}
			catch (InstallerException ex)
			{
				Console.Error.WriteLine(ex.Message);
				return ex.ErrorCode;
			}
		}
	}
}

// Stand-in for System.Management.Automation.PowerShell (the PowerShell 5 runtime) running one command:
// Unblock-File -Path <file> removes the zone data that marks a file as downloaded; Linux keeps none, so it only checks that
// the file exists. Any other command fails as PowerShell does for a command it does not know.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace System.Management.Automation
{
	public sealed class PowerShell
	{
		private readonly List<string> commands = new List<string>();
		private readonly Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		private PowerShell()
		{
		}

		public static PowerShell Create()
		{
			return new PowerShell();
		}

		public PowerShell AddCommand(string cmdlet)
		{
			commands.Add(cmdlet);
			return this;
		}

		public PowerShell AddParameter(string parameterName, object value)
		{
			parameters[parameterName] = value;
			return this;
		}

		public Collection<object> Invoke()
		{
			foreach (string command in commands)
			{
				if (!string.Equals(command, "Unblock-File", StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException($"The term '{command}' is not recognized as the name of a cmdlet, function, script file, or operable program.");
				}
				string path = parameters.TryGetValue("Path", out object value) ? Convert.ToString(value) : null;
				if (string.IsNullOrEmpty(path) || !File.Exists(path))
				{
					throw new FileNotFoundException($"Cannot find path '{path}' because it does not exist.", path);
				}
			}
			return new Collection<object>();
		}
	}
}

// Stand-in for System.Management (WMI queries: ManagementObjectSearcher, ManagementObjectCollection, ManagementObject).
// WQL "SELECT * | Prop[, Prop] FROM Class [WHERE Prop = 'text' | number [AND ...]]" (text compared case-insensitively,
// \ escapes in text) over two classes:
// - Win32_OptionalFeature {Name, InstallState (uint: 1 enabled, 2 disabled, 3 absent)} from the feature store of
//   ../Microsoft.Dism/FeatureStore.cs ($WINDOWS_FEATURE_STORE, else <LocalApplicationData>/StandIns/windows-features.txt);
// - Win32_Process {Name, ProcessId, ParentProcessId (uint)} from /proc; Name is the program file's name, for a program that
//   Mono runs ("mono-sgen /path/Setup.exe ...") the assembly's file name.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Dism;

namespace System.Management
{
	public class ManagementObjectSearcher : IDisposable
	{
		private readonly string queryString;

		public ManagementObjectSearcher(string queryString)
		{
			this.queryString = queryString;
		}

		public ManagementObjectCollection Get()
		{
			Match query = Regex.Match(queryString, @"^\s*SELECT\s+(\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (!query.Success)
			{
				// A malformed query gives InvalidOperationException in this stub, whereas
				// System.Management reports an invalid query as a ManagementException.
				throw new InvalidOperationException("Invalid query: " + queryString);
			}
			Match where = Regex.Match(query.Groups[3].Value, @"^(?:\s*(\w+)\s*=\s*('(?:\\.|[^'\\])*'|\d+)\s*(?:AND\s+(?=\w)|$))*$", RegexOptions.IgnoreCase);
			if (!where.Success)
			{
				throw new InvalidOperationException("Invalid query: " + queryString);
			}
			var conditions = Enumerable.Range(0, where.Groups[1].Captures.Count)
				.Select(i => new KeyValuePair<string, string>(where.Groups[1].Captures[i].Value, where.Groups[2].Captures[i].Value)).ToList();

			string[] selected = query.Groups[1].Value == "*" ? null : query.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
			var objects = Instances(query.Groups[2].Value)
				.Where(properties => conditions.All(c => Matches(properties, c.Key, c.Value)))
				.Select(properties => new ManagementObject(selected == null ? properties : selected.ToDictionary(p => p, p => Value(properties, p), StringComparer.OrdinalIgnoreCase)));
			return new ManagementObjectCollection(objects.ToList());
		}

		public void Dispose()
		{
		}

		private static IEnumerable<Dictionary<string, object>> Instances(string className)
		{
			if (string.Equals(className, "Win32_OptionalFeature", StringComparison.OrdinalIgnoreCase))
			{
				return FeatureStore.Read().Select(f => Properties(
					"Name", f.Name,
					"InstallState", string.Equals(f.State, "Installed", StringComparison.OrdinalIgnoreCase) ? 1u
						: string.Equals(f.State, "NotPresent", StringComparison.OrdinalIgnoreCase) ? 3u : 2u));
			}
			if (string.Equals(className, "Win32_Process", StringComparison.OrdinalIgnoreCase))
			{
				return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)).Select(ReadProcess).Where(p => p != null);
			}
			// An unknown class also throws InvalidOperationException here, where System.Management
			// throws ManagementException.
			throw new InvalidOperationException("Invalid class: " + className);
		}

		private static Dictionary<string, object> ReadProcess(string pid)
		{
			try
			{
				string stat = File.ReadAllText($"/proc/{pid}/stat");
				string[] commandLine = File.ReadAllText($"/proc/{pid}/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
				int commEnd = stat.LastIndexOf(')');
				string name = stat.Substring(stat.IndexOf('(') + 1, commEnd - stat.IndexOf('(') - 1);
				if (commandLine.Length > 0)
				{
					name = Path.GetFileName(commandLine[0]);
					if (name.StartsWith("mono"))
					{
						name = Path.GetFileName(commandLine.Skip(1).FirstOrDefault(a => !a.StartsWith("-")) ?? name);
					}
				}
				uint parentProcessId = uint.Parse(stat.Substring(commEnd + 2).Split(' ')[1]);
				return Properties("Name", name, "ProcessId", uint.Parse(pid), "ParentProcessId", parentProcessId);
			}
			catch (IOException)
			{
				return null; // the process ended while being read
			}
		}

		private static Dictionary<string, object> Properties(params object[] namesAndValues)
		{
			var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				properties[(string)namesAndValues[i]] = namesAndValues[i + 1];
			}
			return properties;
		}

		private static object Value(Dictionary<string, object> properties, string name)
		{
			return properties.TryGetValue(name, out object value) ? value : throw new InvalidOperationException("Invalid query: no property " + name);
		}

		private static bool Matches(Dictionary<string, object> properties, string name, string literal)
		{
			object value = Value(properties, name);
			return literal.StartsWith("'")
				? string.Equals(Convert.ToString(value), Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1"), StringComparison.OrdinalIgnoreCase)
				: !(value is string) && Convert.ToDecimal(value) == decimal.Parse(literal);
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			this.objects = objects;
		}

		public int Count => objects.Count;

		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObject
	{
		private readonly Dictionary<string, object> properties;

		internal ManagementObject(Dictionary<string, object> properties)
		{
			this.properties = properties;
		}

		/// <summary>
		/// A property the object does not have raises ArgumentException in this stub, while
		/// System.Management raises ManagementException for a property that is not found.
		/// </summary>
		public object this[string propertyName] => properties.TryGetValue(propertyName, out object value) ? value : throw new ArgumentException("Not found", nameof(propertyName));
	}
}

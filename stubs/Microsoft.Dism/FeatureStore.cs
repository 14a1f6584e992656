// Stand-in for the Windows optional-feature store that DISM changes and WMI's Win32_OptionalFeature reads; compiled into
// both the Microsoft.Dism and the System.Management stand-ins. The store is a text file: $WINDOWS_FEATURE_STORE, else
// <LocalApplicationData>/StandIns/windows-features.txt (Mono on Linux: ~/.local/share/StandIns/windows-features.txt).
// One feature a line: "<Name> <State> [RestartRequired]", State a DismPackageFeatureState name (Installed, Staged = disabled,
// Removed = disabled without payload, NotPresent, InstallPending); '#' starts a comment line. A missing file holds no feature.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Dism
{
	internal sealed class StoredFeature
	{
		public string Name;
		public string State;
		public bool RestartRequired;
	}

	internal static class FeatureStore
	{
		private static string StorePath => Environment.GetEnvironmentVariable("WINDOWS_FEATURE_STORE")
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StandIns", "windows-features.txt");

		public static List<StoredFeature> Read()
		{
			return ReadLines().Select(Parse).Where(f => f != null).ToList();
		}

		// Sets the state of the named features, keeping every other line as it is.
		public static void SetStates(IDictionary<string, string> states)
		{
			string[] lines = ReadLines().Select(line =>
			{
				StoredFeature feature = Parse(line);
				return feature != null && states.TryGetValue(feature.Name, out string state)
					? feature.Name + " " + state + (feature.RestartRequired ? " RestartRequired" : string.Empty)
					: line;
			}).ToArray();
			File.WriteAllLines(StorePath, lines);
		}

		private static string[] ReadLines()
		{
			string path = StorePath;
			return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
		}

		private static StoredFeature Parse(string line)
		{
			string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length < 2 || parts[0].StartsWith("#"))
			{
				return null;
			}
			return new StoredFeature { Name = parts[0], State = parts[1], RestartRequired = parts.Skip(2).Contains("RestartRequired", StringComparer.OrdinalIgnoreCase) };
		}
	}
}

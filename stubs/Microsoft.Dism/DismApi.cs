// Stand-in for Microsoft.Dism (ManagedDism: DismApi over dismapi.dll) on the online image, with the features of
// FeatureStore.cs. Enabling sets a feature Installed, or InstallPending with DismRebootRequiredException when its line says
// RestartRequired; an unknown name fails with 0x800F080C, a feature without payload (Removed, NotPresent) with 0x800F081F
// (there is no Windows Update source here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Dism
{
	public enum DismLogLevel
	{
		LogErrorsWarningsInfo = 2
	}

	public enum DismPackageFeatureState
	{
		NotPresent,
		Staged,
		Removed,
		Installed,
		InstallPending
	}

	public sealed class DismSession : IDisposable
	{
		internal DismSession()
		{
		}

		public void Dispose()
		{
		}
	}

	public class DismFeatureInfo
	{
		internal DismFeatureInfo(DismPackageFeatureState featureState)
		{
			FeatureState = featureState;
		}

		public DismPackageFeatureState FeatureState { get; }
	}

	public class DismException : Exception
	{
		internal DismException(int errorCode, string message)
			: base($"0x{errorCode:X8}: {message}")
		{
			HResult = errorCode;
		}
	}

	public class DismRebootRequiredException : DismException
	{
		internal DismRebootRequiredException()
			: base(3010, "The requested operation is successful. Changes will not be effective until the system is rebooted.")
		{
		}
	}

	public static class DismApi
	{
		private static bool initialized;

		/// <summary>
		/// Only a flag is set here and the log level is ignored, while ManagedDism's Initialize
		/// passes that level to the DISM API.
		/// </summary>
		public static void Initialize(DismLogLevel logLevel)
		{
			initialized = true;
		}

		public static DismSession OpenOnlineSession()
		{
			if (!initialized)
			{
				throw new DismException(unchecked((int)0xC0040001), "DismApi is not initialized.");
			}
			return new DismSession();
		}

		public static DismFeatureInfo GetFeatureInfo(DismSession session, string featureName)
		{
			return new DismFeatureInfo(StateOf(Find(featureName)));
		}

		/// <summary>
		/// The session, limitAccess and enableAll are ignored here; ManagedDism passes them to
		/// DISM, where limitAccess keeps it off Windows Update and enableAll also enables parent
		/// features.
		/// </summary>
		public static void EnableFeature(DismSession session, string featureName, bool limitAccess, bool enableAll)
		{
			List<StoredFeature> features = featureName.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Find).ToList();
			StoredFeature withoutPayload = features.FirstOrDefault(f => StateOf(f) == DismPackageFeatureState.Removed || StateOf(f) == DismPackageFeatureState.NotPresent);
			if (withoutPayload != null)
			{
				throw new DismException(unchecked((int)0x800F081F), $"The source files could not be found for feature {withoutPayload.Name}.");
			}
			var states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (StoredFeature feature in features)
			{
				states[feature.Name] = (feature.RestartRequired ? DismPackageFeatureState.InstallPending : DismPackageFeatureState.Installed).ToString();
			}
			FeatureStore.SetStates(states);
			if (features.Any(f => f.RestartRequired))
			{
				throw new DismRebootRequiredException();
			}
		}

		public static void Shutdown()
		{
			initialized = false;
		}

		private static StoredFeature Find(string featureName)
		{
			return FeatureStore.Read().FirstOrDefault(f => string.Equals(f.Name, featureName, StringComparison.OrdinalIgnoreCase))
				?? throw new DismException(unchecked((int)0x800F080C), $"Feature name {featureName} is unknown.");
		}

		private static DismPackageFeatureState StateOf(StoredFeature feature)
		{
			return (DismPackageFeatureState)Enum.Parse(typeof(DismPackageFeatureState), feature.State, true);
		}
	}
}

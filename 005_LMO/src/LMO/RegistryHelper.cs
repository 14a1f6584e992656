using Microsoft.Win32;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Helper class for registry access
    /// </summary>
    public class RegistryHelper : IRegistryHelper
    {
        /// <summary>
        /// Get a setting from the registry under "LocalMachine"
        /// </summary>
        /// <param name="registryPath">The registry path to get from</param>
        /// <param name="valueName">THe name of the setting from the registry path</param>
        /// <returns>The setting value on success. null on failure</returns>
        public object GetHKLMRegistryValue(string registryPath, string valueName)
        {
            // Returns null when either the key or the value is missing. The ?. stops at a missing
            // key instead of throwing. Access errors still propagate.
            return Registry.LocalMachine.OpenSubKey(registryPath)?.GetValue(valueName);
        }
    }
}

using DistributionPortal.Models.DataModel;
using Microsoft.Win32;
using System;

namespace DistributionPortal.Services
{
    public class RegistryService : IRegistryService
    {
        private readonly ILoggerService _logger;

        public RegistryService(ILoggerService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Gets the value of the registry value in the local machine and falls back on the current user if the value does not exist in the local machine folder or is set to null
        /// </summary>
        /// <param name="key">The registry key to get</param>
        /// <param name="valueName">The value to get within the given key</param>
        /// <returns>The value within the requested key as a string, or null if the key or value are not found</returns>
        public string GetRegistryValue(string key, string valueName)
        {
            // The machine hive is read first; the current user hive is consulted only if the key
            // or value is missing there.
            GetRegistryValueResult result = GetRegistryValueInternal(RegistryHive.LocalMachine, RegistryView.Default, key, valueName);

            if (!result.DoesKeyExist || !result.HasValue)
            {
                // The current user result is returned as is, so a value missing in both hives
                // yields null.
                result = GetRegistryValueInternal(RegistryHive.CurrentUser, RegistryView.Default, key, valueName);
            }

            // Non-string values are converted with ToString, e.g. a DWORD of 5 becomes "5".
            return result.Value?.ToString();
        }

        /// <summary>
        /// Sets the value of the registry value to the current user
        /// </summary>
        /// <param name="key">The registry key to set the value of</param>
        /// <param name="valueName">The name of the value to set</param>
        /// <param name="value">The value to set</param>
        /// <returns>True, to indicate the operation completed successfully</returns>
        public bool SetRegistryValue(string key, string valueName, string value)
        {
            // Writes never touch HKLM, so a machine value still wins over this one on the next
            // read.
            return SetRegistryValueInternal(RegistryHive.CurrentUser, key, valueName, value);
        }

        /// <summary>
        /// Gets the value of the registry value
        /// </summary>
        /// <param name="hive">The local machine or current user</param>
        /// <param name="view">The register view</param>
        /// <param name="key">The registry key to get</param>
        /// <param name="valueName">The value to get within the given key</param>
        /// <returns>A result containing the value object, null or not, and other context, all as strings</returns>
        private GetRegistryValueResult GetRegistryValueInternal(RegistryHive hive, RegistryView view, string key, string valueName)
        {
            try
            {
                // RegistryView.Default follows the process bitness, so a 32-bit process on 64-bit
                // Windows sees the redirected view.
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    using (RegistryKey subKey = registryKey.OpenSubKey(key))
                    {
                        if (subKey != null)
                        {
                            // GetValue returns null for an absent value, which is reported as a
                            // key present without a value.
                            object value = subKey.GetValue(valueName);

                            if (value != null)
                            {
                                return new GetRegistryValueResult(true, true, value);
                            }
                            else
                            {
                                return new GetRegistryValueResult(true, false, null);
                            }
                        }
                        else
                        {
                            return new GetRegistryValueResult(false, false, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the hive and rethrown, so an HKLM failure does not
                // fall back to HKCU.
                string hiveAbbreviation = (hive == RegistryHive.LocalMachine) ? "HKLM" : "HKCU";
                _logger.LogError(ex, "Getting " + key + "\\" + valueName + " from " + hiveAbbreviation + " encountered an error: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Sets the value of the registry value
        /// </summary>
        /// <param name="hive">The local machine or current user</param>
        /// <param name="key">The registry key to get</param>
        /// <param name="valueName">The value to set within the given key</param>
        /// <param name="value">The value to set</param>
        /// <returns>True, to indicate the operation completed successfully</returns>
        private bool SetRegistryValueInternal(RegistryHive hive, string key, string valueName, string value)
        {
            try
            {
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                {
                    // Opened writable so SetValue can succeed on an existing key.
                    using (RegistryKey subKey = registryKey.OpenSubKey(key, true))
                    {
                        if (subKey == null)
                        {
                            // CreateSubKey also creates any missing parent keys in the path.
                            using (RegistryKey newKey = registryKey.CreateSubKey(key))
                            {
                                // Values are always stored as REG_SZ, whatever the text looks
                                // like.
                                newKey.SetValue(valueName, value, RegistryValueKind.String);
                                return true;
                            }
                        }

                        subKey.SetValue(valueName, value, RegistryValueKind.String);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, then rethrown, so callers see an exception and never a
                // false result.
                string hiveAbbreviation = (hive == RegistryHive.LocalMachine) ? "HKLM" : "HKCU";
                _logger.LogError(ex, "Setting " + key + "\\" + valueName + " to " + value + " in " + hiveAbbreviation + " encountered an error: " + ex.Message);
                throw ex;
            }
        }
    }
}

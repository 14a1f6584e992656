/*
 * Reads and writes string settings in the Windows registry. Reads check HKLM first and fall back
 * to HKCU, reporting which hive answered, while writes always go to HKCU as string values,
 * creating the key when needed. Overloads without a key use a fixed default subkey path. The
 * low-level read and write helpers log failures and rethrow them to the caller.
 */
using RalsaVia.Abstraction;
using Microsoft.Win32;
using System;

namespace RalsaVia
{
    public class RegistryService: IRegistryService
    {
        const string SupportSiteApiRegistryPath = @"Software\Obnevio\DistributionPortal";
        private bool hasElevatedPermissions;

        public RegistryService()
        {
            try
            {
                // Checks whether the current Windows identity is in the built-in Administrators
                // role; an error counts as not elevated.
                hasElevatedPermissions = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                DependencyInjector.GetService<ILoggerService>().LogError(ex, "Determining whether the application is running with elevated permissions failed because: " + ex.Message);
                this.hasElevatedPermissions = false;
            }
        }

        public RegistryHive? GetRegistryValueSource(string key, string valueName)
        {
            GetRegistryValueResult result = GetRegistryValueInternal(RegistryHive.LocalMachine, RegistryView.Default, key, valueName);
            // A key without this value counts the same as a missing key, so the lookup moves on to
            // HKCU.
            if (!result.DoesKeyExist || !result.HasValue)
            {
                result = GetRegistryValueInternal(RegistryHive.CurrentUser, RegistryView.Default, key, valueName);
                if (result.DoesKeyExist && result.HasValue)
                {
                    return RegistryHive.CurrentUser;
                }
                // Null means the value exists in neither hive.
                return null;
            }
            return RegistryHive.LocalMachine;
        }

        public RegistryHive? GetRegistryValueSource(string valueName)
        {
            return GetRegistryValueSource(SupportSiteApiRegistryPath, valueName);
        }

        public string GetRegistryValue(string key, string valueName, out RegistryHive hive)
        {
            // hive stays LocalMachine only when HKLM holds the value; otherwise it becomes
            // CurrentUser even if HKCU lacks it too, and the method then returns null.
            hive = RegistryHive.LocalMachine;
            GetRegistryValueResult result = GetRegistryValueInternal(RegistryHive.LocalMachine, RegistryView.Default, key, valueName);
            if (!result.DoesKeyExist || !result.HasValue)
            {
                result = GetRegistryValueInternal(RegistryHive.CurrentUser, RegistryView.Default, key, valueName);
                hive = RegistryHive.CurrentUser;
            }
            // Non-string values are turned into text, e.g. a DWORD 1 becomes "1".
            return result.Value?.ToString();
        }

        public string GetRegistryValue(string valueName, out RegistryHive hive)
        {
            return GetRegistryValue(SupportSiteApiRegistryPath, valueName, out hive);
        }

        public bool SetRegistryValue(string key, string valueName, string value)
        {
            // Always HKCU, so a value also present in HKLM keeps being read from HKLM.
            return SetRegistryValueInternal(RegistryHive.CurrentUser, key, valueName, value);
        }

        public bool SetRegistryValue(string valueName, string value)
        {
            return SetRegistryValue(SupportSiteApiRegistryPath, valueName, value);
        }

        /// <summary>
        /// Reads one exact hive and view, without the HKLM-then-HKCU fallback.
        /// </summary>
        public GetRegistryValueResult GetRegistryValue(RegistryHive hive, RegistryView view, string key, string valueName)
        {
            return GetRegistryValueInternal(hive, view, key, valueName);
        }

        private GetRegistryValueResult GetRegistryValueInternal(RegistryHive hive, RegistryView view, string key, string valueName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view)) // The view argument specifies which view of the registry should be examined (e.g., it could specify that the Wow6432Node key should be examined).
                {
                    // Opened read-only; a missing subkey gives null rather than an exception.
                    using (RegistryKey subKey = baseKey.OpenSubKey(key))
                    {
                        if (subKey != null)
                        {
                            object value = subKey.GetValue(valueName);
                            if (value != null) // Key exists and has value.
                            {
                                return new GetRegistryValueResult(true, true, value);
                            }
                            return new GetRegistryValueResult(true, false, null); // Key exists, but does not have value.
                        }
                        return new GetRegistryValueResult(false, false, null); // Key does not exist, and can't have value.
                    }
                }
            }
            catch (Exception ex)
            {
                var logger = DependencyInjector.GetService<ILoggerService>();
                // Any hive other than LocalMachine is labelled HKCU in the log.
                string hiveName = hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                logger.LogError(ex, $"Getting {key}\\{valueName} from {hiveName} encountered an error: {ex.Message}");

                // OpenBaseKey might throw a SecurityException.
                throw ex;
            }
        }

        private bool SetRegistryValueInternal(RegistryHive hive, string key, string valueName, string value)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                {
                    // Opened writable so SetValue is allowed; null when the key does not exist
                    // yet.
                    using (RegistryKey subKey = baseKey.OpenSubKey(key, true))
                    {
                        if (subKey == null)
                        {
                            // CreateSubKey builds any missing parts of the path and opens the key
                            // writable.
                            using (RegistryKey newSubKey = baseKey.CreateSubKey(key))
                            {
                                // Always stored as REG_SZ, so numbers are saved as text such as
                                // "1".
                                newSubKey.SetValue(valueName, value, RegistryValueKind.String);
                                return true;
                            }
                        }
                        else
                        {
                            subKey.SetValue(valueName, value, RegistryValueKind.String);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var logger = DependencyInjector.GetService<ILoggerService>();
                string hiveName = hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                logger.LogError(ex, $"Setting {key}\\{valueName} in {hiveName} encountered an error: {ex.Message}");

                // OpenBaseKey might throw a SecurityException.
                throw ex;
            }
        }
    }
}

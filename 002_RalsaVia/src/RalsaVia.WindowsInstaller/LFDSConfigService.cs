/*
 * Loads the licensing mode and LFDS connection settings (server, database, SSL flag) from the
 * registry, remembering which hive each came from, and writes changes back. Value names carry a
 * suffix chosen from the release feed execution context, so each environment keeps separate
 * settings. The constructor calls Reload, which rebuilds the names and rereads everything; getters
 * return the in-memory copies and setters update memory and optionally persist. Connection values
 * read from HKLM are reported as not settable and are not written back, since reads look in HKLM
 * first and would ignore an HKCU copy.
 */
using RalsaVia.Abstraction;
using Microsoft.Win32;
using System;

namespace RalsaVia
{
    public class LFDSConfigService : ILFDSConfigService
    {
        private const string RegistryKey_ServerKey = "LM_LicenseServer";
        private const string RegistryKey_DatabaseKey = "LM_LicenseDatabase";
        private const string RegistryKey_UseSSLKey = "LM_UseSsl";
        private const string RegistryKey_UseLFDSKey = "LM_UseLFDS";
        private String RegistryKey_Server = String.Empty;
        private String RegistryKey_Database = String.Empty;
        private String RegistryKey_UseSSL = String.Empty;
        private String RegistryKey_UseLFDS = String.Empty;

        private IRegistryService registryService;
        private ILoggerService logger;

        /// <summary>
        /// Where each value was found; GetRegistryValue also reports CurrentUser when the value
        /// exists in neither hive.
        /// </summary>
        private LicensingMode licensingMode;
        private LFDSConnectionInfo connectionInfo;
        private RegistryHive licensingModeRegistryHive;
        private RegistryHive lfdsServerRegistryHive;
        private RegistryHive lfdsDatabaseRegistryHive;
        private RegistryHive useSSLRegistryHive;

        /// <summary>
        /// Field initializers run before the constructor body, so Initialize can read the execution
        /// context during the first Reload.
        /// </summary>
        readonly ICommandLineOptions _options = DependencyInjector.GetService<ICommandLineOptions>();

        public LFDSConfigService()
        {
            registryService = DependencyInjector.GetService<IRegistryService>();
            logger = DependencyInjector.GetService<ILoggerService>();
            Reload();
        }

        private void Initialize()
        {
            string suffix = string.Empty;
            // For example Staging turns "LM_LicenseServer" into "LM_LicenseServer_Staging"; Prod
            // and any unlisted context fall to the default and use the bare names.
            switch (_options.ReleaseFeedExecutionContext)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.Test:
                    suffix = "_Dev";
                    break;
                case ExecutionContext.Staging:
                    suffix = "_Staging";
                    break;
                case ExecutionContext.OldProd:
                    suffix = "_OldProd";
                    break;
                default:
                    suffix = string.Empty;
                    break;
            };
            RegistryKey_Server = $"{RegistryKey_ServerKey}{suffix}";
            RegistryKey_Database = $"{RegistryKey_DatabaseKey}{suffix}";
            RegistryKey_UseSSL = $"{RegistryKey_UseSSLKey}{suffix}";
            RegistryKey_UseLFDS = $"{RegistryKey_UseLFDSKey}{suffix}";
        }

        public void Reload()
        {
            // Names are rebuilt first so a reload reads under the current context's suffix.
            Initialize();

            try
            {
                // A value missing from both hives gives UseLFDS by default with hive CurrentUser,
                // so the check below keeps it; any HKLM value that yields UseLFDS, even a
                // non-numeric one through that default, becomes NotSet.
                licensingMode = StringToEnum<LicensingMode>(registryService.GetRegistryValue(RegistryKey_UseLFDS, out licensingModeRegistryHive), LicensingMode.UseLFDS);
                if (licensingModeRegistryHive == RegistryHive.LocalMachine && licensingMode == LicensingMode.UseLFDS)
                {
                    // If UseLFDS = RemoteLicensing and is stored in HKLM, then pretend like UseLFDS = Invalid to avoid locking the user into Remote Licensing unnecessarily.
                    licensingMode = LicensingMode.NotSet;
                }
                string lfdsServer = registryService.GetRegistryValue(RegistryKey_Server, out lfdsServerRegistryHive);
                string lfdsDatabase = registryService.GetRegistryValue(RegistryKey_Database, out lfdsDatabaseRegistryHive);
                // SSL defaults to on when the value is missing or not an integer.
                bool useSSL = StringToBool(registryService.GetRegistryValue(RegistryKey_UseSSL, out useSSLRegistryHive), true);
                this.connectionInfo = new LFDSConnectionInfo(lfdsServer, lfdsDatabase, useSSL);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Retrieving licensing information (e.g., LFDS server/database) from the registry failed because: " + ex.Message);
                // Falls back to empty server and database with SSL on, and every hive becomes
                // CurrentUser so all settings count as editable.
                this.connectionInfo = new LFDSConnectionInfo(String.Empty, String.Empty, true);
                licensingModeRegistryHive = RegistryHive.CurrentUser;
                lfdsServerRegistryHive = RegistryHive.CurrentUser;
                lfdsDatabaseRegistryHive = RegistryHive.CurrentUser;
                useSSLRegistryHive = RegistryHive.CurrentUser;
            }
        }

        public LicensingMode GetLicensingMode()
        {
            return licensingMode;
        }

        public LicensingModeControl GetLicensingModeControl()
        {
            // Each flag is true only when its value came from HKCU or was found in neither hive.
            return new LicensingModeControl
            {
                CanSetLicensingMode = licensingModeRegistryHive == RegistryHive.CurrentUser,
                CanSetLFDSServer = lfdsServerRegistryHive == RegistryHive.CurrentUser,
                CanSetLFDSDatabase = lfdsDatabaseRegistryHive == RegistryHive.CurrentUser,
                CanSetUseSSL = useSSLRegistryHive == RegistryHive.CurrentUser
            };
        }

        public void SetLicensingMode(LicensingMode mode, bool saveToRegistry = true)
        {
            if (mode != this.licensingMode)
            {
                this.licensingMode = mode;
            }

            if (saveToRegistry)
            {
                try
                {
                    // Stored as the enum's integer text, e.g. "1", which StringToEnum parses back;
                    // the two-argument overload writes to HKCU under the registry service's
                    // default key path.
                    registryService.SetRegistryValue(RegistryKey_UseLFDS, ((int)mode).ToString());
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Saving the licensing mode ({mode:G}) to the registry failed because: {ex.Message}");
                }
            }
        }

        public LFDSConnectionInfo GetConnectionInfo()
        {
            return this.connectionInfo;
        }

        public void SetConnectionInfo(string server, string database, bool useSSL = true, bool saveToRegistry = true)
        {
            // Memory is updated even when saving is off or fails.
            this.connectionInfo = new LFDSConnectionInfo(server, database, useSSL);

            if (saveToRegistry)
            {
                try
                {
                    // HKLM-sourced values are skipped, as an HKCU copy would be shadowed on the
                    // next read.
                    if (lfdsServerRegistryHive == RegistryHive.CurrentUser)
                    {
                        registryService.SetRegistryValue(RegistryKey_Server, this.connectionInfo.Server);
                    }
                    if (lfdsDatabaseRegistryHive == RegistryHive.CurrentUser)
                    {
                        registryService.SetRegistryValue(RegistryKey_Database, this.connectionInfo.Database);
                    }
                    if (useSSLRegistryHive == RegistryHive.CurrentUser)
                    {
                        registryService.SetRegistryValue(RegistryKey_UseSSL, this.connectionInfo.UseSSL ? "1" : "0");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Saving the LFDS connection information (Server={server},Database={database},UseSSL={(useSSL ? "1" : "0")}) to the registry failed because: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Any nonzero integer is true, e.g. "2" gives true and "0" false; text such as "yes" gives
        /// the default.
        /// </summary>
        private bool StringToBool(string value, bool defaultValue)
        {
            int intValue;
            if (!string.IsNullOrWhiteSpace(value) && int.TryParse(value, out intValue))
            {
                return intValue != 0;
            }
            return defaultValue;
        }

        private T StringToEnum<T>(string value, T defaultValue) where T : struct // "struct" ensures that the type given to <T> must be a value type.
        {
            int intValue;
            if (!string.IsNullOrWhiteSpace(value) && int.TryParse(value, out intValue))
            {
                // Enum.ToObject does not check that the integer names a defined member, so an
                // unlisted number comes back as an unnamed value of T.
                return (T)Enum.ToObject(typeof(T), intValue); // Returns a T, corresponding to the given integer.
            }
            return defaultValue;
        }
    }
}

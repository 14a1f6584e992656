using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;

namespace RalsaVia
{
    /// <summary>
    /// Caches the API key, offline mode and local release feed read from the registry. Each value
    /// remembers the hive it came from, and it may be changed only when that hive is the current
    /// user hive.
    /// </summary>
    public class APIKeyService : IAPIKeyService
    {
        private readonly IRegistryService registryService;

        // A string that holds the stored API Key
        private string _storedApiKey = string.Empty;

        // A constant string that represents the default API Key
        // value name.  This variable is used for referencing the
        // default API Key registry value
        private const string apiKey = "userkey";

        // The name of the API Key registry value
        private string apiKeyValueName = string.Empty;

        // A hive where we got our API key from.
        private RegistryHive _apiKeyRegistryHive;

        // A constant string that represents the Offline mode value name. This variable is 
        // used for referencing the offline mode registry value
        private const string offlineModeKey = "offline";

        // A bool value that indicates whether the InstallerHub will operate in offline 
        // mode if null, this value is not set.  If true, the InstallerHub will operate 
        // without attempting to connect to the support site to download new releases, 
        // only using the files already present on the local hard drive. If false, the 
        // InstallerHub will attempt to connect to the support site to download new 
        // releases always
        private bool? _storedOfflineMode;

        // The name of the Offline Mode registry value
        private string offlineModeValueName = string.Empty;

        // A hive where we got our offline mode setting from.
        private RegistryHive _offlineModeRegistryHive;

        // A constant string that represents the local release feed value name. This variable
        // is used for referencing the local release feed registry value
        private const string localReleaseFeedKey = "localReleaseFeed";

        // A string that holds where the installer will look for applications, 
        // contingencies and release feed.
        private string _storedLocalReleaseFeed = string.Empty;

        // The name of the local release feed registry value
        private string localReleaseFeedValueName = string.Empty;

        // A hive where we got our local release feed from.
        private RegistryHive _localReleaseFeedRegistryHive;
        private readonly ICommandLineOptions _options;
        public event EventHandler APIKeyChanged;

        /// <summary>
        /// Constructor for the APIKeyService class.
        /// </summary>
        public APIKeyService()
        {
            _options = DependencyInjector.GetService<ICommandLineOptions>();
            registryService = DependencyInjector.GetService<IRegistryService>();
            // Both services must be resolved before Reload, because Reload reads the options and
            // the registry. No handler can be attached yet, so an APIKeyChanged raised here
            // reaches nobody.
            Reload();
        }

        private void Initialize()
        {
            string context = string.Empty;
            // With Staging the names become "userkey_Staging", "offline_Staging" and
            // "localReleaseFeed_Staging". Test and Dev share the "_Dev" suffix. Prod and any value
            // not listed use the bare names.
            switch (_options.ReleaseFeedExecutionContext)
            {
                case ExecutionContext.Test:
                case ExecutionContext.Dev:
                    context = "_Dev";
                    break;
                case ExecutionContext.Staging:
                    context = "_Staging";
                    break;
                case ExecutionContext.OldProd:
                    context = "_OldProd";
                    break;
                default:
                case ExecutionContext.Prod:
                    context = string.Empty;
                    break;
            }
            apiKeyValueName = apiKey + context;
            offlineModeValueName = offlineModeKey + context;
            localReleaseFeedValueName = localReleaseFeedKey + context;
        }

        /// <summary>
        /// This method reloads the settings from the registry.
        /// </summary>
        public void Reload()
        {
            // The names are rebuilt on every reload so that they follow the current execution
            // context before any registry read.
            Initialize();
            //API KEY
            var oldApiKey = registryService.GetRegistryValue(apiKeyValueName, out _apiKeyRegistryHive);
            // The cached key starts as an empty string, so the first non-empty key found counts as
            // a change.
            if (!string.Equals(_storedApiKey, oldApiKey))
            {
                // Cache the API key in memory
                _storedApiKey = oldApiKey;
                // Fire the APIKeyChanged event only when the API key read from the registry has changed
                APIKeyChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _storedApiKey = oldApiKey;
            }

            //OFFLINE MODE

            // Read the offline mode from the registry
            var oldOfflineMode = registryService.GetRegistryValue(offlineModeValueName, out _offlineModeRegistryHive);

            // A blank offline setting is not read as "0". It is derived from whether an API key
            // exists.
            if (string.IsNullOrEmpty(oldOfflineMode))
            {
                // If the registry entry is blank, set to false if api key exists
                if (!string.IsNullOrEmpty(_storedApiKey))
                {
                    _storedOfflineMode = false;
                    // Taking the key's hive makes CanSetOfflineMode follow where the key is stored
                    // when no offline value exists.
                    _offlineModeRegistryHive = _apiKeyRegistryHive;
                }
                else
                {
                    // Null means the setting is unknown. It stays null until SetAPIKey writes a
                    // value or a key appears on a later reload.
                    _storedOfflineMode = default(bool?);
                }
            }
            else
            {
                // Set the value of the bool value based on the string value
                _storedOfflineMode = (oldOfflineMode == "1") ? true : false;
            }

            //LOCAL RELEASE FEED
            _storedLocalReleaseFeed = registryService.GetRegistryValue(localReleaseFeedValueName, out _localReleaseFeedRegistryHive);
            // An empty feed falls back to the install media cache. The hive stays as reported by
            // the read, so CanSetLocalReleaseFeed is unaffected.
            if (string.IsNullOrEmpty(_storedLocalReleaseFeed))
            {
                _storedLocalReleaseFeed = PathConstants.InstallMediaCache;
            }
        }

        /// <summary>
        /// This method gets the stored value for the API Key stored.
        /// </summary>
        /// <returns></returns>
        public string GetAPIKey()
        {
            return _storedApiKey;
        }

        /// <summary>
        /// This method verifies the API Key provided before storing it as the new value.
        /// </summary>
        /// <param name="apiKey">The API Key the installer hub will test and store.</param>
        /// <param name="offlineMode">Whether the installer hub should work offline (true) or not (false).</param>
        /// <param name="localReleaseFeed">Repository folder for the installer.</param>
        public async Task SetAPIKey(bool offlineMode, string apiKey, string localReleaseFeed)
        {
            // Attempt to connect to the support site if the api key is different from the currently stored value
            // and if it is allowed to be modified.
            if (offlineMode != IsOfflineMode() && !CanSetOfflineMode())
            {
                // All three permission checks run before any write, so a rejected call leaves the
                // registry and the cache unchanged.
                throw new InstallerHubException(Errors.Offline_Mode_Readonly, 400, new Dictionary<string, object>());
            }

            if (localReleaseFeed != GetLocalReleaseFeed() && !CanSetLocalReleaseFeed())
            {
                throw new InstallerHubException(Errors.Local_Release_Feed_Readonly, 400, new Dictionary<string, object>());
            }

            if (GetAPIKey() != apiKey && !CanSetAPIKey())
            {
                throw new ApiKeyReadonlyException();
            }

            // While the stored mode is null, a bool never equals it, so the first call always
            // writes the offline value.
            if (offlineMode != IsOfflineMode())
            {
                registryService.SetRegistryValue(offlineModeValueName, offlineMode ? "1" : "0");
                _storedOfflineMode = offlineMode;
            }

            if (localReleaseFeed != GetLocalReleaseFeed())
            {
                registryService.SetRegistryValue(localReleaseFeedValueName, localReleaseFeed);
                _storedLocalReleaseFeed = localReleaseFeed;
            }

            // The new offline flag passed in decides whether the key is tested, not the previously
            // stored mode.
            if (apiKey != GetAPIKey())
            {
                if (offlineMode)
                {
                    // In offline mode the key is stored untested, and APIKeyChanged is not raised.
                    registryService.SetRegistryValue(apiKeyValueName, apiKey);
                    _storedApiKey = apiKey;
                }
                else
                {
                    // TestAPIKey never throws, so network errors also end in
                    // InvalidApiKeyException.
                    TestResult result = await TestAPIKey(apiKey);
                    if (result.Successful)
                    {
                        try
                        {
                            registryService.SetRegistryValue(apiKeyValueName, apiKey);
                            _storedApiKey = apiKey;
                            // The event fires only after the registry write and cache update
                            // succeed. An exception from a handler is also wrapped in
                            // ApiKeySetFailedException, although the key is already stored.
                            APIKeyChanged?.Invoke(this, EventArgs.Empty);
                        }
                        catch (Exception ex)
                        {
                            throw new ApiKeySetFailedException(ex.Message);
                        }
                    }
                    else
                    {
                        throw new InvalidApiKeyException(result.Message);
                    }
                }
            }
        }

        /// <summary>
        /// This method returns whether the API Key can be modified.
        /// </summary>
        /// <returns></returns>
        public bool CanSetAPIKey()
        {
            // If we don't have an API Key, or it is stored in the current user hive, it can be modified.
            return _apiKeyRegistryHive == RegistryHive.CurrentUser;
        }

        /// <summary>
        /// This method will test the API Key provided.
        /// </summary>
        /// <param name="apiKey">The API Key to test.</param>
        /// <returns>
        /// This method returns a test result indicating whether
        /// the test was successful.
        /// </returns>
        private async Task<TestResult> TestAPIKey(string apiKey)
        {
            // Resolved per call, so the HTTP service is only needed when a key is actually tested.
            ISupportSiteHttpService supportSiteHttpService = DependencyInjector.GetService<ISupportSiteHttpService>();
            try
            {
                TestResult result = await supportSiteHttpService.GetSessionKey(apiKey);
                if (result.Successful)
                {
                    return result;
                }
                else
                {
                    // The server's own failure result is replaced by the generic test-failed
                    // error, so callers always see the same message.
                    return new TestResult(false, Errors.InstallationCode_TestFailed);
                }
            }
            catch (Exception ex)
            {
                ILoggerService loggerService = DependencyInjector.GetService<ILoggerService>();
                // Only the exception path is logged. A plain rejection from the server returns
                // without logging.
                loggerService.LogError(ex, "Installation Code test failed");

                return new TestResult(false, Errors.InstallationCode_TestFailed);
            }
        }

        /// <summary>
        /// This method returns the offline mode state
        /// </summary>
        /// <returns></returns>
        public bool? IsOfflineMode()
        {
            return _storedOfflineMode;
        }

        /// <summary>
        /// This method returns the local release feed folder path
        /// </summary>
        /// <returns></returns>
        public string GetLocalReleaseFeed()
        {
            return _storedLocalReleaseFeed;
        }

        /// <summary>
        /// This method returns whether the offline mode could be modified by the user
        /// </summary>
        /// <returns></returns>
        public bool CanSetOfflineMode()
        {
            // If the offline mode setting is stored in the current user hive, it can be modified.
            return _offlineModeRegistryHive == RegistryHive.CurrentUser;
        }

        /// <summary>
        /// This method returns whether the local release feed could be modified by the user
        /// </summary>
        /// <returns></returns>
        public bool CanSetLocalReleaseFeed()
        {
            // If the local release feed is stored in the current user hive, it can be modified.
            return _localReleaseFeedRegistryHive == RegistryHive.CurrentUser;
        }
    }
}

/*
 * Serves the installer web UI's HTTP API for listing applications, reading and changing settings,
 * building per-product licensing configuration, registering LFDS application instances, probing
 * endpoints and switching culture. Each action resolves its work through services fetched in the
 * constructor, logs the outcome and turns any exception into a result through GetExceptionResult
 * from the base class. GetSettingsInternal is the one view of current settings; GetSettings and
 * UpdateSettings return it, and GetApplicationConfig reads the licensing mode and LFDS server from
 * it. GetApplicationConfig builds one entry per distinct product and, only in LFDS mode, fills
 * those entries from a short-lived LFDSService connection.
 */
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using RalsaVia.WebUI.Models;
using RalsaVia.WebUI.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using RalsaVia.WebUI.Interfaces;

namespace RalsaVia.WebUI.ApiControllers
{
    /// <summary>
    /// Controller whose actions all share one try/catch shape: log, do the work, return Ok, or log
    /// the error and map the exception to a response.
    /// </summary>
    public class ApplicationController : ApiControllerBase
    {
        /// <summary>
        /// Loads and returns the application list and per-product contingency data used by
        /// ListApplications and GetApplicationConfig.
        /// </summary>
        private readonly IApplicationsService _applicationService;
        /// <summary>
        /// Holds the stored licensing mode, what the user may change, and the LFDS server, database
        /// and SSL flag that several actions reuse.
        /// </summary>
        private readonly ILFDSConfigService _lfdsConfigService;
        /// <summary>
        /// Used only by TestLFDSConnection; the config and register actions open their own
        /// LFDSService instead.
        /// </summary>
        private readonly ILFDSService _lfdsService;
        private readonly IAPIKeyService _apiKeyService;
        /// <summary>
        /// Supplies the execution contexts that pick the release feed and support site URLs.
        /// </summary>
        private readonly ICommandLineOptions _options;
        private readonly ICustomReleaseFeedService _customReleaseFeedService;
        private readonly ILocalizationService _localizationService;
        private readonly IRegistryService _registryService;

        /// <summary>
        /// Dependencies come from a service locator rather than constructor parameters, so the
        /// class can be built with no arguments.
        /// </summary>
        public ApplicationController()
        {
            _applicationService = DependencyInjector.GetService<IApplicationsService>();
            _lfdsConfigService = DependencyInjector.GetService<ILFDSConfigService>();
            _lfdsService = DependencyInjector.GetService<ILFDSService>();
            _apiKeyService = DependencyInjector.GetService<IAPIKeyService>();
            _options = DependencyInjector.GetService<ICommandLineOptions>();
            _customReleaseFeedService = DependencyInjector.GetService<ICustomReleaseFeedService>();
            _localizationService = DependencyInjector.GetService<ILocalizationService>();
            _registryService = DependencyInjector.GetService<IRegistryService>();
        }

        [HttpGet]
        [Route("api/application")]
        public async Task<IHttpActionResult> ListApplications(int fallback = 0)
        {
            try
            {
                // These three reloads run before loading so the application list reflects the API
                // key, licensing and custom feed settings as they are now stored, not as they were
                // cached earlier.
                _apiKeyService.Reload();
                _lfdsConfigService.Reload();
                _customReleaseFeedService.Reload();

                // The integer query value is cast straight to FallbackLoadApplications, so the
                // default 0 maps to that enum's zero member and any other number passes through
                // unchecked.
                await _applicationService.LoadApplications((FallbackLoadApplications)fallback);
                // GetApplications is called after LoadApplications has finished, and each item is
                // projected into the view model the UI consumes.
                var applications = (await _applicationService.GetApplications()).Select(x => ApplicationViewModel.Create(x));

                _logger.LogMessage("Applications are retrieved.");
                return Ok(applications);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to retrieve application list: {ex.Message}");
                return GetExceptionResult(ex);
            }
        }

        [HttpGet]
        [Route("api/application/basicinfo")]
        public IHttpActionResult GetBasicInfo()
        {
            try
            {
                // Admin status, contingency data, both version strings and culture settings are
                // gathered into one anonymous object so the UI gets them in a single call.
                bool isAdmin = IsRunningAsAdministrators();
                var contingencyInfo = ApplicationsService.ContingencyGraph;
                var launcherOptions = new WebUICommandLineArgs();
                // The launcher's version is read from the file of the process whose id came from
                // the command line; if that process has exited or the id is unknown,
                // GetProcessById throws and the catch below answers with an error.
                var launcherProcess = Process.GetProcessById(launcherOptions.GetPID());
                var launcherFileName = launcherProcess.MainModule.FileName;
                var launcherVersion = FileVersionInfo.GetVersionInfo(launcherFileName).FileVersion;

                var assembly = Assembly.GetEntryAssembly();
                var attribute = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                // An entry assembly with no file version attribute yields an empty string instead
                // of null.
                var installerUIVersion = attribute?.Version ?? string.Empty;
                var cultureConfig = _localizationService.GetCultureConfig();
                var result = new
                {
                    isAdmin,
                    contingencyInfo,
                    installerUIVersion,
                    launcherVersion,
                    cultureConfig,
                };
                _logger.LogMessage("Application basic information is retrieved.");
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to retrieve application basic information: {ex.Message}");
                return GetExceptionResult(ex);
            }
        }

        [HttpGet]
        [Route("api/application/settings")]
        public IHttpActionResult GetSettings()
        {
            try
            {
                _logger.LogMessage("Retrieving settings.");
                // Reads live service state each time, so this reflects any change made by
                // UpdateSettings without a reload.
                var model = GetSettingsInternal();
                _logger.LogMessage("Settings are retrieved.");
                return Ok(model);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to get settings: {ex.Message}");
                return GetExceptionResult(ex);
            }
        }

        [HttpPut]
        [Route("api/application/settings")]
        public async Task<IHttpActionResult> UpdateSettings([FromBody] SettingsRequest request)
        {
            try
            {
                _logger.LogMessage("Updating settings.");
                // Validation runs before any service is touched; a rejected request throws into
                // the catch and nothing is saved.
                RequestValidator.Validate(request);

                // The API key, offline flag and local feed are saved before the licensing mode
                // check below, so a request that then fails that check still leaves these values
                // stored.
                await _apiKeyService.SetAPIKey(request.Offline, request.ApiKey, request.LocalReleaseFeed);

                var licensingMode = (LicensingMode)request.LicensingMode;
                var licensingModeControl = _lfdsConfigService.GetLicensingModeControl();
                // Sending the current mode unchanged is allowed even when the mode is locked; only
                // an attempt to switch it while CanSetLicensingMode is false is refused.
                if(!licensingModeControl.CanSetLicensingMode && licensingMode != _lfdsConfigService.GetLicensingMode())
                {
                    throw new LicensingModeReadonlyException();
                }

                _lfdsConfigService.SetLicensingMode(licensingMode, true);
                // The stored UseSSL value is passed back unchanged, as the request carries only
                // server and database.
                _lfdsConfigService.SetConnectionInfo(request.LFDSServer, request.LFDSDatabase, _lfdsConfigService.GetConnectionInfo().UseSSL, true);

                // The response is rebuilt from the services after saving, so the client sees what
                // was actually stored.
                var model = GetSettingsInternal();

                _logger.LogMessage("Settings are updated.");
                return Ok(model);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to update settings: {ex.Message}");
                return GetExceptionResult(ex);
            }
        }

        [HttpPost]
        [Route("api/application/config")]
        public async Task<IHttpActionResult> GetApplicationConfig([FromBody] ApplicationConfigRequest request)
        {
            try
            {
                _logger.LogMessage("Retrieve application configurations.");
                RequestValidator.Validate(request);

                // Keyed by ProductID so repeated products in the request collapse to one entry;
                // the first occurrence wins, so for A 1.0 then A 2.0 only A with version 1.0 is
                // kept.
                var configs = new Dictionary<string, ApplicationConfigItemViewModel>();
                var applications = await _applicationService.GetApplications();
                var settings = GetSettingsInternal();
                // The central config file counts only when the registry value is non-empty and the
                // file exists on disk; otherwise name and path are both null.
                var centralConfigFilePath = _registryService.GetRegistryValue("LastCentralConfigFile", out RegistryHive _);
                var result = new ApplicationConfigViewModel();
                result.HasCentralConfig = !string.IsNullOrEmpty(centralConfigFilePath) && File.Exists(centralConfigFilePath);
                result.CentralConfigFileName = result.HasCentralConfig ? Path.GetFileName(centralConfigFilePath) : null;
                result.CentralConfigFile = result.HasCentralConfig ? centralConfigFilePath : null;
                result.LicensingMode = settings.LicensingMode;
                // Null when the execution context matches no case in GetSupportSiteURL.
                result.SupportSiteURL = GetSupportSiteURL();

                foreach (var product in request.Products)
                {
                    if (!configs.TryGetValue(product.ProductID, out ApplicationConfigItemViewModel model))
                    {
                        model = new ApplicationConfigItemViewModel();
                        model.ProductID = product.ProductID;
                        model.Version = product.Version;

                        // A product with no contingency info gets manual mode plus a not-found
                        // message and skips the activation key lookup.
                        var contingencyInfo = _applicationService.GetContingencyInfo(product.ProductID);
                        if(contingencyInfo == null)
                        {
                            model.LicensingMode = (int)LicensingMode.UseManual;
                            model.ErrorMessage = Resources.Exception_Application_Not_Found;
                            configs.Add(product.ProductID, model);
                            continue;
                        }

                        // Manual is the default; the global licensing mode applies only to
                        // products whose contingency info lists at least one numeric product id. A
                        // null list makes the comparison false, so such products stay manual.
                        model.LicensingMode = (int)LicensingMode.UseManual;
                        if (contingencyInfo.NumericProductIds?.Count() > 0)
                        {
                            model.LicensingMode = settings.LicensingMode;
                        }

                        var application = applications.FirstOrDefault(x => x.ProductID == product.ProductID);
                        model.ActivationKeys = application?.ActivationKeys;
                        // An activation-mode product with null or empty keys still gets an entry,
                        // but with an error message the UI can show.
                        if(model.LicensingMode == (int)LicensingMode.UseActivation && (model.ActivationKeys?.Count() ?? 0) == 0)
                        {
                            model.ErrorMessage = Resources.Exception_Product_No_ActivationKeys;
                        }

                        configs.Add(product.ProductID, model);
                    }
                }

                // LFDS lookups happen only when the global setting is LFDS; per-product modes
                // decided above limit which entries are queried.
                if (settings.LicensingMode == (int)LicensingMode.UseLFDS)
                {
                    var lfdsModel = new LFDSConfigViewModel();
                    lfdsModel.LFDSServer = settings.LFDSServer;
                    lfdsModel.LFDSDatabase = settings.LFDSDatabase;

                    // The LFDS domain is the server name up to its first dot, or the whole name if
                    // it has none; for example server alpha.beta.local gives domain alpha, and for
                    // server alpha it stays alpha.
                    var idx = lfdsModel.LFDSServer.IndexOf(".");
                    string domain;
                    if (idx < 0)
                    {
                        domain = lfdsModel.LFDSServer;
                    }
                    else
                    {
                        domain = lfdsModel.LFDSServer.Substring(0, idx);
                    }
                    lfdsModel.LFDSServerURL = $@"https://{lfdsModel.LFDSServer}/LFDS/#!/{domain}/{lfdsModel.LFDSDatabase}";

                    // A fresh connection is opened with the stored settings and disposed when the
                    // block ends, so the injected LFDS service is not used here.
                    using (var service = new LFDSService(settings.LFDSServer, settings.LFDSDatabase, settings.UseSSL))
                    {
                        if (await service.IsConnected())
                        {
                            // Only entries that resolved to LFDS mode are queried; manual and
                            // activation products keep whatever was set above.
                            foreach (var config in configs.Values.Where(x => x.LicensingMode == (int)LicensingMode.UseLFDS))
                            {
                                // Errors are caught per product, so one failing product records
                                // its message and the loop moves on to the next.
                                try
                                {
                                    // new Version throws on a version string it cannot parse, and
                                    // that message ends up on this product's entry.
                                    var blocks = await service.GetLicenseTypes(config.ProductID, new Version(config.Version));
                                    config.AvailableApplications = blocks.Select(x => new LicensingApplication()
                                    {
                                        ApplicationName = x.ApplicationName,
                                        ApplicationLimitId = x.ApplicationLimitId,
                                        ApplicationInstances = new List<LicensingApplicationInstance>()
                                    }).ToList();

                                    // Each available application triggers its own awaited license
                                    // request in turn, so the total time grows with the number of
                                    // application limits.
                                    if (config.AvailableApplications.Count() > 0)
                                    {
                                        foreach (var app in config.AvailableApplications)
                                        {
                                            var licenses = await service.GetLicenses(app.ApplicationLimitId);
                                            app.ApplicationInstances = licenses.Select(x =>
                                            {
                                                var model = new LicensingApplicationInstance();
                                                model.ApplicationId = x.ApplicationId;
                                                model.HostName = x.HostName;
                                                // Each instance link adds the register path and
                                                // application id to the same server, domain and
                                                // database base used for the server URL above.
                                                model.ApplicationURL = $@"https://{lfdsModel.LFDSServer}/LFDS/#!/{domain}/{lfdsModel.LFDSDatabase}/register/application/{model.ApplicationId}";
                                                return model;
                                            }).ToList();
                                        }
                                    }
                                    else
                                    {
                                        // The service answered but offered no application types
                                        // for this product and version.
                                        config.ErrorMessage = Resources.Exception_LFDS_No_Available_Applications;
                                    }
                                    
                                }
                                catch (Exception ex)
                                {
                                    config.ErrorMessage = ex.Message;
                                }
                            }
                        }
                        else
                        {
                            // When the server cannot be reached, the LFDS block and every LFDS
                            // product carry the same connection error, and those products get an
                            // empty list instead of null.
                            lfdsModel.ErrorMessage = Resources.Exception_LFDS_Failed_To_Connect;

                            foreach (var config in configs.Values.Where(x => x.LicensingMode == (int)LicensingMode.UseLFDS))
                            {
                                config.AvailableApplications = new List<LicensingApplication>();
                                config.ErrorMessage = Resources.Exception_LFDS_Failed_To_Connect;
                            }
                        }
                    }

                    result.LFDSConfig = lfdsModel;
                }

                // Products come back in the dictionary's order, one per distinct ProductID.
                result.Products = configs.Values.ToList();                    

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to retrieve application configurations: {ex.Message}");
                return GetExceptionResult(ex);
            }
        }

        [HttpPost]
        [Route("api/application/lfds/register")]
        public async Task<IHttpActionResult> RegisterApplicationInstance([FromBody] ApplicationRegisterRequest registerRequest)
        {
            try
            {
                _logger.LogMessage("Register new application instance.");
                RequestValidator.Validate(registerRequest);

                var model = new LicensingApplicationInstance();

                // Server and database come from the request, while the SSL flag comes from stored
                // settings.
                using (var service = new LFDSService(registerRequest.LFDSServer, registerRequest.LFDSDatabase, _lfdsConfigService.GetConnectionInfo().UseSSL))
                {
                    if (await service.IsConnected())
                    {
                        // The new instance is only requested after IsConnected returns true.
                        var newInstance = await service.RegisterLicense(registerRequest.ApplicationLimitId);

                        var idx = registerRequest.LFDSServer.IndexOf(".");
                        // Same domain rule as in GetApplicationConfig: the text before the first
                        // dot, or the whole server name.
                        var domain = idx < 0 ? registerRequest.LFDSServer : registerRequest.LFDSServer.Substring(0, idx);

                        model.ApplicationId = newInstance.ApplicationId;
                        model.HostName = newInstance.HostName;
                        model.ApplicationURL = $@"https://{registerRequest.LFDSServer}/LFDS/#!/{domain}/{registerRequest.LFDSDatabase}/register/application/{model.ApplicationId}";
                    }
                    else
                    {
                        // A failed connection becomes a plain exception here, so
                        // GetExceptionResult treats it like any other error.
                        throw new Exception(Resources.Exception_LFDS_Failed_To_Connect);
                    }
                }

                return Ok(model);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to register new application instance: {ex.Message}");
                return GetExceptionResult(ex);
            }
        }

        [HttpPut]
        [Route("api/application/endpoint/test")]
        public async Task<IHttpActionResult> TestInstallerEndpointAsync(EndpointTestRequest request)
        {
            try
            {
                _logger.LogMessage("Test endpoints.");
                RequestValidator.Validate(request);

                // Starts as a failure with an empty message; each branch sets success only after
                // its request completes without throwing.
                var model = new EndpointTestResultViewModel { IsSuccessful = false, ErrorMessage = string.Empty };

                // A Type matching none of the three branches returns Ok with this default model
                // and no endpoint set.
                if (request.Type == EndpointType.ReleaseFeed)
                {
                    // The URL depends on the release feed execution context from the command line
                    // options.
                    model.Endpoint = EndpointUtil.GetReleaseFeedUrl(_options.ReleaseFeedExecutionContext);
                    try
                    {
                        using (var httpClient = new HttpClient())
                        {
                            var httpResponse = await httpClient.GetAsync(model.Endpoint);

                            //7/6/2020 Packages are hosted on CloudFront. CloudFront will redirect to S3.
                            //Valid S3 does not return files with head request.
                            if (httpResponse.Headers.TryGetValues("Server", out var serverNames) && serverNames.Contains("CloudFront"))
                            {
                                //Skip check if cloudfront responded successfully
                            }
                            else
                            {
                                // Without the server header match above, any non-success status
                                // throws and its message is stored as the error.
                                httpResponse.EnsureSuccessStatusCode();
                            }
                            
                            // Network errors and status failures are caught by the inner catch, so
                            // the action still answers Ok and carries the failure in the model.
                            model.IsSuccessful = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        model.ErrorMessage = ex.Message;
                    }

                }
                else if (request.Type == EndpointType.SuppportSiteApi)
                {
                    // The production context is always used here, unlike GetSettingsInternal,
                    // which uses the configured support site context.
                    model.Endpoint = EndpointUtil.GetSupportSiteApiUrl(ExecutionContext.Prod);
                    try
                    {
                        using (var httpClient = new HttpClient())
                        {
                            var httpResponse = await httpClient.GetAsync(model.Endpoint + "/");
                            //Invalid API does not return date
                            if (!httpResponse.Headers.Contains("Date"))
                            {
                                // When a Date header is present, any status code counts as
                                // success; the status is enforced only when it is absent.
                                httpResponse.EnsureSuccessStatusCode();
                            }

                            model.IsSuccessful = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        model.ErrorMessage = ex.Message;
                    }

                }
                else if (request.Type == EndpointType.SupportSiteCdn)
                {
                    // The CDN URL shares the support site execution context with the API URL.
                    model.Endpoint = EndpointUtil.GetSupportSiteCdnUrl(_options.SupportSiteApiExecutionContext);
                    try
                    {
                        using (var httpClient = new HttpClient())
                        {
                            var httpResponse = await httpClient.GetAsync(model.Endpoint);

                            if (httpResponse.Headers.TryGetValues("Server", out var serverNames) && serverNames.Contains("AmazonS3"))
                            {
                                //Skip check if s3 responded successfully
                            }
                            else
                            {
                                // When the Server header holds the storage value checked above,
                                // the status code is ignored and the test counts as a success.
                                httpResponse.EnsureSuccessStatusCode();
                            }
                            
                            model.IsSuccessful = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        model.ErrorMessage = ex.Message;
                    }
                }

                return Ok(model);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to test endpoints: {ex.Message}");
                return GetExceptionResult(ex);
            }
        }

        [HttpPut]
        [Route("api/application/lfds/test")]
        public async Task<IHttpActionResult> TestLFDSConnection(LFDSServerRequest request)
        {
            try
            {
                _logger.LogMessage("Test lfds server connection.");
                RequestValidator.Validate(request);

                var model = new LFDSTestResultViewModel();
                // The SSL flag is taken from stored settings, not from the request.
                var result = await _lfdsService.TestLocation(request.Server, request.Database, _lfdsConfigService.GetConnectionInfo().UseSSL);
                // The service's result is copied as it is, so a failed test still returns Ok with
                // the message inside.
                model.IsSuccessful = result.Successful;
                model.ErrorMessage = result.Message;

                return Ok(model);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to test lfds server connection: {ex.Message}");
                return GetExceptionResult(ex);
            }

        }

        [HttpPut]
        [Route("api/application/culture")]
        public IHttpActionResult UpdateCulture(CultureRequest request)
        {
            try
            {
                _logger.LogMessage("Update culture.");
                RequestValidator.Validate(request);

                _localizationService.UpdateCulture(request.Culture);

                // Returns Ok with no body; the new culture settings are read through GetBasicInfo.
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to update culture: {ex.Message}");
                return GetExceptionResult(ex);
            }

        }

        /// <summary>
        /// Builds the settings view from the current state of each service; GetSettings,
        /// UpdateSettings and GetApplicationConfig call it.
        /// </summary>
        private SettingsViewModel GetSettingsInternal()
        {
            var result = new SettingsViewModel
            {
                ApiKey = _apiKeyService.GetAPIKey(),
                LicensingMode = (int)_lfdsConfigService.GetLicensingMode()
            };

            var lfdsSettings = _lfdsConfigService.GetConnectionInfo();
            result.LFDSServer = lfdsSettings.Server;
            result.LFDSDatabase = lfdsSettings.Database;
            result.UseSSL = lfdsSettings.UseSSL;
            // The release feed and support site URLs come from the command line execution contexts
            // and do not change through UpdateSettings.
            result.ReleaseFeedUrl = EndpointUtil.GetReleaseFeedUrl(_options.ReleaseFeedExecutionContext);
            result.SupportSiteApiUrl = EndpointUtil.GetSupportSiteApiUrl(_options.SupportSiteApiExecutionContext);
            result.SupportSiteCdnUrl = EndpointUtil.GetSupportSiteCdnUrl(_options.SupportSiteApiExecutionContext);

            result.CanSetAPIKey = _apiKeyService.CanSetAPIKey();

            var licensingModeControl = _lfdsConfigService.GetLicensingModeControl();
            result.CanSetLicensingMode = licensingModeControl.CanSetLicensingMode;
            result.CanSetLFDSServer = licensingModeControl.CanSetLFDSServer;
            result.CanSetLFDSDatabase = licensingModeControl.CanSetLFDSDatabase;

            // IsOfflineMode returns a nullable value; null means offline mode has never been
            // chosen, which marks first use, and IsOffline then stays null too.
            result.FirstUse = _apiKeyService.IsOfflineMode() == null;
            result.IsOffline = _apiKeyService.IsOfflineMode();

            result.LocalReleaseFeed = _apiKeyService.GetLocalReleaseFeed();

            // These flags come from the API key service, separately from the licensing mode
            // control flags read above.
            result.CanSetOffline = _apiKeyService.CanSetOfflineMode();
            result.CanSetLocalReleaseFeed = _apiKeyService.CanSetLocalReleaseFeed();

            return result;
        }

        /// <summary>
        /// Maps the support site execution context to the activation keys page the UI links to.
        /// </summary>
        private string GetSupportSiteURL()
        {
            switch (_options.SupportSiteApiExecutionContext)
            {
                // Dev and Test share one URL, as do Prod and OldProd.
                case ExecutionContext.Dev:
                case ExecutionContext.Test:
                    return @"https://preview.support.example/activationkeys/";
                case ExecutionContext.Staging:
                    return @"https://staging.support.example/activationkeys/";
                case ExecutionContext.Prod:
                case ExecutionContext.OldProd:
                    return @"https://support.example/activationkeys/";
                // Any other context gives null, so the result's SupportSiteURL is left empty.
                default:
                    return null;
            }
        }
    }
}

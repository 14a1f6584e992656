/*
 * Keeps an in-memory list of central configuration entries, each pointing at a JSON file path, and
 * serves HTTP endpoints to list, fetch, add, remove and edit them. The list is static, so every
 * controller instance and request shares it for the life of the process. The first construction
 * also seeds it from the "-file" argument of the process whose id comes from WebUICommandLineArgs.
 * Reads call Refresh on entries before returning them. An update reads the entry's file, merges
 * the incoming product configurations into it, checks custom install locations for products that
 * resource strings mark as supporting them, then writes sorted JSON back and refreshes the entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using RalsaVia.WebUI.Models;
using Microsoft.Owin;
using Newtonsoft.Json;
using System.Linq;
using System.Security.AccessControl;
using System.Resources;
using RalsaVia.WebUI.Properties;
using System.Diagnostics;
using WixToolset.Dtf.WindowsInstaller;
using System.Web.Http;
using System.Threading.Tasks;

namespace RalsaVia.WebUI.ApiControllers
{
    /// <summary>
    /// Api for central configurations
    /// </summary>
    public class CentralConfigurationController : ApiControllerBase
    {
        /// <summary>
        /// Entries live only in memory; removing one from this list leaves its file on disk
        /// untouched.
        /// </summary>
        static List<CentralConfigurationViewModel> _centralConfigurations
            = new List<CentralConfigurationViewModel>();
        static bool _parentCommandLineRead;

        /// <summary>
        /// Initialize a CentralController
        /// </summary>
        public CentralConfigurationController()
        {
            // Web API creates a controller per request: take the parent's -file once, not once per request.
            if (_parentCommandLineRead) return;
            // The flag is set before the command line is read, so if any step below throws, later
            // constructions still skip the read.
            _parentCommandLineRead = true;
            var commandLineArgs = new WebUICommandLineArgs();
            int pid = commandLineArgs.GetPID();

            // Process.GetProcessById throws ArgumentException when no process has that id, which
            // stops construction before the command line is read.
            Process.GetProcessById(pid);

            var commands = ProcessCommandLine.GetCommandLines(pid).ToList();

            // For example, with ["app.exe", "-file", "c:\cfg.json"] there are three tokens,
            // IndexOf gives 1, 1 is within 0 < i < 2, and index 2 becomes the path. The flag at
            // index 0, or as the last token, is ignored.
            if (commands.Count > 2)
            {
                int i = commands.IndexOf("-file");
                if (i > 0 && i < commands.Count - 1)
                {
                    var central = commands[i + 1];
                    // Refresh is not called here; the list and get endpoints refresh entries
                    // before returning them.
                    _centralConfigurations.Add(new CentralConfigurationViewModel
                    {
                        Id = Guid.NewGuid(),
                        Path = central,
                        OpenFromExternal = true
                    });
                }
            }
        }


        /// <summary>
        /// Query the central config metadata
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/centralconfiguration")]
        public Task<IHttpActionResult> ListCentralConfigurations()
        {
            try
            {
                // Each list call refreshes every entry, and one failing Refresh sends the whole
                // request to the catch.
                _centralConfigurations.ForEach(x => x.Refresh());

                return Task.FromResult<IHttpActionResult>(Ok(_centralConfigurations));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get central configurations.");

                return Task.FromResult(GetExceptionResult(ex));
            }
        }

        /// <summary>
        /// Get a specific central config
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/centralconfiguration/{id}")]
        public Task<IHttpActionResult> GetCentralConfigurationAsync(Guid id)
        {
            try
            {
                // Ids are unique because every entry gets a new Guid, so the first match is the
                // only match.
                var central = _centralConfigurations.FirstOrDefault(x => x.Id == id);
                if (central == null)
                {
                    return Task.FromResult<IHttpActionResult>(NotFound());
                }

                central.Refresh();

                return Task.FromResult<IHttpActionResult>(Ok(central));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to get central configuration: {id}");

                return Task.FromResult(GetExceptionResult(ex));
            }
        }

        /// <summary>
        /// Create a new central configutation
        /// </summary>
        /// <param name="newCentralConfiguration"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/centralconfiguration")]
        public Task<IHttpActionResult> CreateCentralConfigurationAsync(
            [FromBody] CreateCentralConfigurationViewModel newCentralConfiguration)
        {
            try
            {
                // The path is taken as given. Refresh runs before Add, so an entry whose Refresh
                // throws is never stored.
                var central = new CentralConfigurationViewModel
                {
                    Id = Guid.NewGuid(),
                    Path = newCentralConfiguration.Path
                };

                central.Refresh();

                _centralConfigurations.Add(central);

                return Task.FromResult<IHttpActionResult>(Ok(central));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create central configuration");
                return Task.FromResult(GetExceptionResult(ex));
            }
        }

        /// <summary>
        /// Update an existing central config
        /// </summary>
        /// <param name="id"></param>
        /// <param name="updatedCentralConfig"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("api/centralconfiguration/{id}")]
        public Task<IHttpActionResult> UpdateCentralConfigurationAsync(
            Guid id, UpdateCentralConfigurationViewModel updatedCentralConfig)
        {
            try
            {
                var central = _centralConfigurations.FirstOrDefault(x => x.Id == id);
                if (central == null)
                {
                    return Task.FromResult<IHttpActionResult>(NotFound());
                }

                // A missing file is treated as an empty array, so the first update creates the
                // file.
                var content = File.Exists(central.Path) ? File.ReadAllText(central.Path) : "[]";

                var configList = JsonConvert.DeserializeObject<List<ApplicationCentralConfigurationViewModel>>(content);
                foreach(var newConfig in updatedCentralConfig.Configurations)
                {
                    // Validation applies only when a suite title resource exists for the product
                    // and no NotSupported resource does. A failure is rethrown carrying the
                    // product name. Because this happens before File.WriteAllText, the file stays
                    // unchanged even if earlier products were already merged in memory.
                    if(DoesProductSupportCustomInstallation(newConfig.Id, out string productName))
                    {
                        try
                        {
                            // Only the exception matters here; an invalid location throws and is
                            // converted below.
                            InstallLocationUtil.ValidateAndNormalize(newConfig.CustomInstallLocation);
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidCustomInstallLocationException(productName, ex.Message);
                        }
                    }

                    // A product not yet in the file is appended whole, with no merging.
                    var product = configList.FirstOrDefault(x => x.Id == newConfig.Id);
                    if(product == null)
                    {
                        configList.Add(newConfig);
                        continue;
                    }

                    // Services are matched by Name. A match gets only its Account overwritten, a
                    // new name is added, and services missing from the request stay in the file.
                    if (newConfig.Services != null)
                    {
                        foreach (var service in newConfig.Services)
                        {
                            var old = product.Services.FirstOrDefault(x => x.Name == service.Name);
                            if (old == null)
                            {
                                product.Services.Add(service);
                            }
                            else
                            {
                                old.Account = service.Account;
                            }
                        }
                    }

                    // When a location already exists, both directories are overwritten. A null
                    // incoming location therefore sets both INSTALLDIR and INSTALLDIR32 to null
                    // instead of keeping the old values.
                    if (product.CustomInstallLocation == null)
                    {
                        product.CustomInstallLocation = newConfig.CustomInstallLocation;
                    }
                    else
                    {
                        product.CustomInstallLocation.INSTALLDIR = newConfig.CustomInstallLocation?.INSTALLDIR;
                        product.CustomInstallLocation.INSTALLDIR32 = newConfig.CustomInstallLocation?.INSTALLDIR32;
                    }
                }

                // sort all products for consistent output
                configList = configList.OrderBy(x => x.Id).ToList();

                // The whole file is replaced with the merged list as indented JSON.
                var updatedContent = JsonConvert.SerializeObject(configList, Formatting.Indented);
                File.WriteAllText(central.Path, updatedContent);

                // The entry is refreshed after the write so the response reflects the new file
                // content.
                central.Refresh();

                return Task.FromResult<IHttpActionResult>(Ok(central));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to update central config: {id}");
                return GetExceptionResultAsync(ex);
            }
        }

        /// <summary>
        /// Delete an existing central configuration
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete]
        [Route("api/centralconfiguration/{id}")]
        public Task<IHttpActionResult> DeleteCentralConfigurationAsync(Guid id)
        {
            try
            {
                // Returns Ok even when no entry matches the id, and never touches the file.
                _centralConfigurations.RemoveAll(x => x.Id == id);

                return Task.FromResult<IHttpActionResult>(Ok());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to delete central config: {id}");
                return GetExceptionResultAsync(ex);
            }
        }

        /// <summary>
        /// Check wether the product supports custom installation
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="productName"></param>
        /// <returns></returns>
        private bool DoesProductSupportCustomInstallation(string productId, out string productName)
        {
            ResourceManager resourceMan = NoTranslation.ResourceManager;
            // The title key uses the mapped id, while the NotSupported key below uses the raw id.
            // For example, "FormsSetup" looks up "Suite_Title_Forms" and
            // "Custom_Install_Location_FormsSetup_NotSupported".
            productName = resourceMan.GetString("Suite_Title_" + MapProductId(productId));

            // A missing or empty title means the product is treated as not supporting custom
            // installation.
            return !string.IsNullOrEmpty(productName) && string.IsNullOrEmpty(resourceMan
                .GetString("Custom_Install_Location_" + productId + "_NotSupported"));
        }

        // This is only an individual fix for Admin Hub, needs to map to other productIDs that are different from 
        // service IDs until a more general new API that is not based on service is established.
        // So far, we know:
        // "AdminHubAgentSetup" => "AdminHubAgent"
        // "AdminHubSetup" => "AdminHub"
        // "DirectoryServiceSetup" => "DirectoryService"
        // "FormsSetup" => "Forms"
        // "RepositoryWebClientSetup" => "RepositoryWebClient"
        string MapProductId(string productId)
        {
            switch (productId)
            {
                case "AdminHubAgentSetup": return "AdminHubAgent";
                case "AdminHubSetup": return "AdminHub";
                case "DirectoryServiceSetup": return "DirectoryService";
                case "FormsSetup": return "Forms";
                case "RepositoryWebClientSetup": return "RepositoryWebClient";
                // Any id not listed above is returned unchanged, so for most products the service
                // id and the resource id are the same.
                default: return productId;
            }
        }
    }
}

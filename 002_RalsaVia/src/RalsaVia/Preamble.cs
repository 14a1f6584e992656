/*
 * Runs one pre-install step, chosen by PreambleType, and returns a PreambleResult that usually
 * carries Windows Installer parameters. GetLicense puts a license file named lf.licx in the
 * package folder. It gets the file by copying a given path, by querying an LFDS server, or with an
 * activation key, and it may append an entry to a JSON license-references file. GetCentralConfig
 * writes the configured text to config.json in the package folder. During LFDS licensing, user
 * choices come back through callbacks on PreambleInfo, and OperationCanceledException from those
 * steps passes out of DoWork uncaught.
 */
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using RalsaVia.Properties;
using WixToolset.Dtf.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalsaVia
{
    partial class Preamble : IPreamble
    {
        public string PreambleType { get; set; }

        public string Data { get; set; }

        public uint Scope { get; set; }

        public async Task<PreambleResult> DoWork(PreambleInfo info)
        {
            switch (PreambleType)
            {
                case PreambleTypes.CopyFile:
                    {
                        break;
                    }

                case PreambleTypes.UninstallPackage:
                    {
                        break;
                    }

                case PreambleTypes.GetLicense:
                    {
                        // A failed license yields a result with only LicenseError set, so no
                        // license path reaches the installer parameters.
                        LicenseResult licenseResult = await GetLicenseAndReturnPath(info, Services.Logger);
                        if (!licenseResult.Successful)
                        {
                            return new PreambleResult(PreambleType) { LicenseError = licenseResult.LicenseError };
                        }

                        // An entry is added only when LFDS supplied a product id and the installed
                        // application's feature list contains the License Manager name. The "==
                        // true" comparison treats a null application or null feature list as
                        // false.
                        if (licenseResult.LFDSProductId != null && info.InstalledApplication?.Features?.Contains(Properties.Resources.LicenseManager_Name) == true)
                        {
                            var licenseManager = DependencyInjector.GetService<ILicenseManager>();
                            var referencesPath = licenseManager.GetLicenseManagerReferencesFilePath();
                            // When the references file is absent, nothing is written and no file
                            // is created.
                            if (File.Exists(referencesPath))
                            {
                                Services.Logger.LogMessage($"Adding license block with product ID {licenseResult.LFDSProductId} to License Manager references.");

                                string referencedLicenses = File.ReadAllText(referencesPath);
                                string serial = null;
                                if (licenseResult.LicenseError == null)
                                {
                                    serial = licenseResult.Serial;
                                }

                                // SSL in the configuration selects https on port 443; otherwise
                                // http on port 80 is used.
                                LicenseReference licenseReference = new LicenseReference
                                {
                                    ProductId = licenseResult.LFDSProductId.ToString(),
                                    Connection = new ConnectionInfo
                                    {
                                        Server = info.Config.LicenseServer,
                                        Database = info.Config.LicenseDatabase,
                                        Protocol = info.Config.UseSSL ? "https" : "http",
                                        Port = info.Config.UseSSL ? 443 : 80,
                                    },
                                    Serial = serial,
                                };

                                // The whole file is read, deserialized, extended with one entry
                                // and written back indented. Earlier entries are kept, and no
                                // existing entry with the same ProductId is looked for, so each
                                // run appends another.
                                LicenseReferences references = Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseReferences>(referencedLicenses);

                                references.LicenseReferenceList.Add(licenseReference);
                                string updated = Newtonsoft.Json.JsonConvert.SerializeObject(references, Newtonsoft.Json.Formatting.Indented);
                                File.WriteAllText(referencesPath, updated);
                            }
                        }

                        // On this path LicensePath is lf.licx in the package folder; it is passed
                        // under the License Manager file-path key.
                        MsiParameters msiParams = new MsiParameters();
                        msiParams.Add(Resources.LicenseManager_LicenseFilePathPackageKey, licenseResult.LicensePath);

                        // LFDSProductId and Serial are filled only by the LFDS path; for file and
                        // activation-key licensing they are null.
                        return new PreambleResult(msiParams) { PreambleType = PreambleType, LFDSProductId = licenseResult.LFDSProductId, Serial = licenseResult.Serial };
                    }

                case PreambleTypes.GetCentralConfig:
                    {
                        string configPath = await GetCentralConfigAndReturnPath(info, Services.Logger);
                        // A null or empty path means no central configuration was given, so an
                        // empty result with no parameters is returned.
                        if (string.IsNullOrEmpty(configPath))
                        {
                            return new PreambleResult();
                        }

                        MsiParameters msiParams = new MsiParameters();
                        msiParams.Add(Resources.CentralConfig_PackageKey, configPath);
                        return new PreambleResult(msiParams);
                    }
            }

            return new PreambleResult(PreambleErrors.UnknownPreambleType);
        }

        /// <summary>
        /// Does its work synchronously and wraps the path in Task.FromResult. Any existing
        /// config.json in the package folder is overwritten.
        /// </summary>
        private Task<string> GetCentralConfigAndReturnPath(PreambleInfo info, ILoggerService logger)
        {
            if (info.Config?.CentralConfig == null)
            {
                logger.LogMessage("There is no central configuration specified.");
                return Task.FromResult(default(string));
            }

            var newConfigPath = Path.Combine(info.PackageFolderPath, "config.json");
            File.WriteAllText(newConfigPath, info.Config.CentralConfig);

            return Task.FromResult(newConfigPath);
        }

        /// <summary>
        /// Checks in this order: no configuration, File mode, LFDS mode, Key mode. Any other mode
        /// logs a skip and returns the unlicensed result. Every successful branch produces lf.licx
        /// in the package folder; File mode copies with overwrite enabled.
        /// </summary>
        private async Task<LicenseResult> GetLicenseAndReturnPath(PreambleInfo info, ILoggerService logger)
        {
            var newLicensePath = Path.Combine(info.PackageFolderPath, "lf.licx");

            // If no configuration is provided, install unlicensed
            if (info.Config == null)
            {
                logger.LogMessage($"Failed to acquire license for {info.PackageInfo.ProductName} using an activation key. Installing unlicensed.");
                return new LicenseResult(false, null, Resources.LicensingNeeded);
            }

            if (info.Config.LicensingMode == ConfigLicensingMode.File)
            {
                logger.LogMessage($"A license for ${info.PackageInfo.ProductName} was provided by a command line parameter.");
                File.Copy(info.Config.LicensePath, newLicensePath, true);
                return new LicenseResult(newLicensePath);
            }

            if (info.Config.LicensingMode == ConfigLicensingMode.LFDS)
            {
                return await LicenseWithLFDS(info.Config, info, newLicensePath, logger);
            }

            if (info.Config.LicensingMode == ConfigLicensingMode.Key)
            {
                // Key mode needs a non-empty configured key that also appears as a Key in
                // info.ActivationKeys; otherwise a specific error result is returned before any
                // activation request is made.
                if (string.IsNullOrEmpty(info.Config.ActivationKey))
                {
                    return new LicenseResult(false, null, Errors.License_NoActivationKey);
                }

                var activationKey = info.ActivationKeys.FirstOrDefault(x => x.Key == info.Config.ActivationKey);
                if (activationKey == null)
                {
                    return new LicenseResult(false, null, Resources.License_LicenseIsBlank);
                }

                return await LicenseWithActivation(info.PackageInfo.ProductName, newLicensePath, info.Config.ActivationKey, logger);
            }

            logger.LogMessage($"Skipping licensing for {info.PackageInfo.ProductName} because user has chosen to license after installing.");
            return new LicenseResult(false, null, Resources.LicensingNeeded);
        }

        /// <summary>
        /// After a connection check, each attempt asks for the license types of the product and
        /// version, then picks one type, then the licenses of that type, then one license, and
        /// finally fetches its bytes. A selection that returns null ends with an unlicensed result
        /// and no retry. When no bytes arrive, the failure callback decides: retry, stop
        /// unlicensed, or cancel. The LFDS service is disposed by the using block on every exit.
        /// </summary>
        private async Task<LicenseResult> LicenseWithLFDS(ApplicationConfig config, PreambleInfo info, string licensePath, ILoggerService logger)
        {
            IApplicationLicenseService licenseService = DependencyInjector.GetService<IApplicationLicenseService>();

            using (ILFDSService lfdsService = new LFDSService(config.LicenseServer, config.LicenseDatabase, config.UseSSL))
            {
                bool isConnectedToLfds = await lfdsService.IsConnected();
                if (!isConnectedToLfds)
                {
                    logger.LogMessage("Failed to connect to Obnevio Directory Server to retrieve a license for " + info.PackageInfo.ProductName + ". Installing unlicensed.");
                    // Unlike the later failure paths, this failure keeps licensePath in the
                    // result. The message names the server and the realm that could not be opened.
                    return new LicenseResult(false, licensePath, string.Format(Errors.License_FailedToConnectToLFDS, config.LicenseServer, $"the realm '{config.LicenseDatabase}' could not be opened"));
                }

                int maxRetries = 5;
                int retryCount = 0;

                while (retryCount < maxRetries)
                {
                    LicenseBlock selectedLicenseBlock = null;
                    byte[] licenseContents = null;

                    List<LicenseBlock> licenseTypes = await lfdsService.GetLicenseTypes(info.PackageInfo.ProductId, info.PackageInfo.Version);
                    // When no license types come back, licenseContents stays null, so the pass
                    // counts as a failed attempt and goes to the user prompt.
                    if (licenseTypes != null && licenseTypes.Count > 0)
                    {
                        try
                        {
                            Guid? selectedLicenseType = GetApplicationLimitId(info, licenseTypes, logger);
                            if (selectedLicenseType == null)
                            {
                                return new LicenseResult(false, null, Resources.LicensingNeeded);
                            }

                            List<LicenseBlock> licenses = await lfdsService.GetLicenses(selectedLicenseType.Value);
                            if (licenses == null || licenses.Count == 0)
                            {
                                return new LicenseResult(false, null, Resources.LicensingNeeded);
                            }

                            Guid? selectedApplicationId = GetApplicationId(info, licenses, logger, out selectedLicenseBlock);
                            if (selectedApplicationId == null)
                            {
                                return new LicenseResult(false, null, Resources.LicensingNeeded);
                            }

                            licenseContents = await lfdsService.GetLicense(info.PackageInfo.ProductId, selectedApplicationId.Value, info.PackageInfo.Version);
                        }
                        catch (LFDSSelectedApplicationNotFoundException)
                        {
                            return new LicenseResult(false, null, Errors.License_LFDS_SelectedApplication_NotFound);
                        }
                    }

                    // Every pass counts toward the limit, whatever the server returned. For
                    // example, five Retry choices in a row end the loop and lead to
                    // OperationCanceledException.
                    retryCount++;
                    if (licenseContents != null)
                    {
                        // A failed save returns an error result at once; it is not retried.
                        if (await licenseService.SaveLicenseToFile(licenseContents, licensePath))
                        {
                            logger.LogMessage($"Retrieved license from LFDS for {info.PackageInfo.ProductName}.");
                            return new LicenseResult(licensePath, selectedLicenseBlock?.ProductId, selectedLicenseBlock?.Serial);
                        }
                        else
                        {
                            logger.LogError($"Retrieved license from Obnevio Directory Server for {info.PackageInfo.ProductName} but encountered an error when saving it to the file ${licensePath}.");
                            return new LicenseResult(false, licensePath, Errors.License_SavingFailed);
                        }
                    }
                    else
                    {
                        logger.LogMessage("Retrieving a license from LFDS failed. Prompting user to decide what to do (retry, renew primary license, continue unlicensed, or cancel installation).");
                        LicensingFailureReaction reaction = info.HandleLFDSLicenseFailure(info.PackageInfo);
                        // A null result comes from Retry or an unrecognized reaction, and either
                        // one sends the loop round again.
                        LicenseResult result = HandleLicensingFailureReason(reaction, info.PackageInfo.ProductName, logger);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                    selectedLicenseBlock = null;
                    licenseContents = null;
                }

                logger.LogMessage($"Failed to acquire license from Obnevio Directory Server for {info.PackageInfo.ProductName}. Canceling installation.");
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Exactly one license goes to the review callback: Continue returns its ApplicationId,
        /// while ContinueWithoutLicensing or an unknown reaction returns null, which the caller
        /// treats as unlicensed, and Cancel throws. With more licenses, the user picks one. The out
        /// block is then the first license whose ApplicationId equals the returned id, or null when
        /// none matches, which leaves ProductId and Serial null in the final result.
        /// </summary>
        private Guid? GetApplicationId(PreambleInfo info, List<LicenseBlock> licenses, ILoggerService logger, out LicenseBlock selectedLicenseBlock)
        {
            if (licenses.Count == 1)
            {
                selectedLicenseBlock = licenses.First();
                // A single null entry in the list leaves the out block null and returns null, with
                // no prompt.
                if (selectedLicenseBlock == null)
                {
                    return null;
                }
                var reaction = info.HandleLFDSLicenseReview(info.PackageInfo, selectedLicenseBlock);

                switch (reaction)
                {
                    case LicenseReviewReaction.Continue:
                        return selectedLicenseBlock.ApplicationId;
                    case LicenseReviewReaction.ContinueWithoutLicensing:
                        return null;
                    case LicenseReviewReaction.Cancel:
                        logger.LogMessage($"User canceled during reviewing license block {selectedLicenseBlock.ApplicationId}. Canceling installation.");
                        throw new OperationCanceledException();
                    default:
                        logger.LogError($"Unrecognized reaction {reaction} to review a LFDS license.");
                        return null;
                }
            }
            logger.LogMessage($"Multiple licenses detected for {info.PackageInfo.ProductName}. Prompting user to select a license.");
            try
            {
                Guid? appId = info.ResolveLicenseAmbiguity(info.PackageInfo, licenses);
                selectedLicenseBlock = licenses.FirstOrDefault(x => x.ApplicationId == appId);
                return appId;
            }
            catch (OperationCanceledException)
            {
                logger.LogMessage($"User canceled instead of selecting a license for {info.PackageInfo.ProductName}. Canceling installation.");
                throw;
            }
            // We do not want to prompt the user again: SelectedInstance is not found.
            catch (SelectedLicenseNotFoundException)
            {
                logger.LogMessage($"The application license instance user selected for {info.PackageInfo.ProductName} is not found.");
                throw;
            }
        }

        /// <summary>
        /// A single license type is used without asking; with several, the user chooses. A null
        /// choice makes the caller return the unlicensed result.
        /// </summary>
        private Guid? GetApplicationLimitId(PreambleInfo info, List<LicenseBlock> licenseTypes, ILoggerService logger)
        {
            if (licenseTypes.Count == 1)
            {
                return licenseTypes.First().ApplicationLimitId;
            }

            logger.LogMessage($"Multiple license blocks detected for {info.PackageInfo.ProductName}. Prompting user to select a license block.");
            try
            {
                Guid? appId = info.ResolveLicenseTypeAmbiguity(info.PackageInfo, licenseTypes);
                return appId;
            }
            catch (OperationCanceledException)
            {
                logger.LogMessage($"User canceled instead of selecting a license block for {info.PackageInfo.ProductName}. Canceling installation.");
                throw;
            }
            // We do not want to prompt the user again: SelectedInstance is not found.
            catch (LFDSSelectedApplicationNotFoundException)
            {
                logger.LogMessage($"The application license user selected for {info.PackageInfo.ProductName} is not found.");
                throw;
            }
        }

        /// <summary>
        /// Retry and unrecognized reactions return null, so the LFDS loop continues. CancelInstall
        /// throws OperationCanceledException, and ContinueUnlicensed returns the unlicensed result.
        /// </summary>
        private LicenseResult HandleLicensingFailureReason(LicensingFailureReaction reaction, string applicationName, ILoggerService logger)
        {
            if (reaction == LicensingFailureReaction.Retry)
            {
                logger.LogMessage($"Failed to acquire license from Obnevio Directory Server for {applicationName}. User has chosen to retry.");
            }
            else if (reaction == LicensingFailureReaction.CancelInstall)
            {
                logger.LogMessage($"Failed to acquire license from Obnevio Directory Server for {applicationName}. User has chosen to abort the install.");
                // canceled - abort install wherever user is in the wizard
                throw new OperationCanceledException();
            }
            else if (reaction == LicensingFailureReaction.ContinueUnlicensed)
            {
                logger.LogMessage($"Failed to acquire license from Obnevio Directory Server for {applicationName}. User has chosen to install unlicensed.");
                return new LicenseResult(false, null, Resources.LicensingNeeded);
            }
            else
            {
                logger.LogError($"Unrecognized reaction { reaction.ToString() } to failing to acquire a license from Obnevio Directory Server.");
                return null;
            }

            return null;
        }

        /// <summary>
        /// Gets license text for the activation key and saves it to licensePath. An empty reply or
        /// a failed save returns an unsuccessful result that still carries the path.
        /// </summary>
        private async Task<LicenseResult> LicenseWithActivation(string applicationName, string licensePath, string activationKey, ILoggerService logger)
        {
            IApplicationLicenseService licenseService = DependencyInjector.GetService<IApplicationLicenseService>();
            string license = await licenseService.GetLicenseUsingActivationKey(activationKey);
            if (!string.IsNullOrEmpty(license))
            {
                if (await licenseService.SaveLicenseToFile(license, licensePath))
                {
                    logger.LogMessage($"Activated a license for {applicationName} via activation.obnevio.com.");
                    return new LicenseResult(licensePath);
                }
                else
                {
                    logger.LogError($"Attempted to activate a license for { applicationName } via activation.obnevio.com, but encountered an error when saving it to the file ${licensePath}.");
                    return new LicenseResult(false, licensePath, Errors.License_SavingFailed);
                }
            }
            else
            {
                logger.LogError($"Attempted to activate a license for {applicationName} via activation.obnevio.com, but the license file provided by activation.obnevio.com was empty.");
                return new LicenseResult(false, licensePath, Errors.License_LicenseIsBlank);
            }
        }

        /// <summary>
        /// Source may contain the ?INSTALLDIR? token, which ProcessPath replaces before CopyFile
        /// checks that the file exists.
        /// </summary>
        private class CopyFilesPreambleData
        {
            public string Source { get; set; }
            public string DestProperty { get; set; }
        }

        /// <summary>
        /// Immutable outcome of one licensing attempt. The path-only constructors mark success with
        /// a null error, and the three-argument one with false is used for failures.
        /// </summary>
        private class LicenseResult
        {
            public LicenseResult(string licensePath) : this(true, licensePath, default(int?), null, null)
            {
            }

            public LicenseResult(string licensePath, int? lfdsProductId, string serial) : this(true, licensePath, lfdsProductId, serial, null)
            {
            }

            public LicenseResult(bool successful, string licensePath, string licenseError) : this(successful, licensePath, default(int?), null, licenseError)
            {
            }

            public LicenseResult(bool successful, string licensePath, int? lfdsProductId, string serial, string licenseError)
            {
                Successful = successful;
                LicensePath = licensePath;
                LFDSProductId = lfdsProductId;
                Serial = serial;
                LicenseError = licenseError;
            }

            public bool Successful { get; private set; }

            public string LicensePath { get; private set; }

            public int? LFDSProductId { get; private set; }

            public string Serial { get; private set; }

            public string LicenseError { get; private set; }
        }

        /// <summary>
        /// Copies to a new GUID-named file in the package folder, so repeated copies never collide.
        /// Returns that path, or null when the resolved source does not exist.
        /// </summary>
        private string CopyFile(CopyFilesPreambleData preambleData, IInstalledApplication installedApplication, string packageFolderPath, ILoggerService logger)
        {
            // find file to copy
            string sourcePath = ProcessPath(preambleData.Source, installedApplication);

            // make sure we found it
            if (File.Exists(sourcePath))
            {
                string destinationPath = Path.Combine(packageFolderPath, Guid.NewGuid().ToString());
                logger.LogMessage($"Copying file '{sourcePath}' to '{destinationPath}'.");
                File.Copy(sourcePath, destinationPath);
                return destinationPath;
            }
            else
            {
                logger.LogMessage($"'{sourcePath} not existed.");
                return null;
            }
        }

        /// <summary>
        /// A path without the token is returned unchanged. Otherwise the first product related to
        /// MSIUpgradeCode is tried, then the single installation with ProductCode. If neither is
        /// found, the token stays in the path. For example, "?INSTALLDIR?a.dll" with install
        /// location "C:\App\" becomes "C:\App\a.dll".
        /// </summary>
        private string ProcessPath(string path, IInstalledApplication context)
        {
            if (!path.Contains("?INSTALLDIR?"))
            {
                return path;
            }

            ProductInstallation product;
            if (!string.IsNullOrEmpty(context.MSIUpgradeCode))
            {
                product = ProductInstallation.GetRelatedProducts(context.MSIUpgradeCode).FirstOrDefault();
                if (product != null)
                {
                    return path.Replace("?INSTALLDIR?", product.InstallLocation);
                }
            }

            product = GetProduct(context.ProductCode);
            if (product == null)
            {
                return path;
            }
            return path.Replace("?INSTALLDIR?", product.InstallLocation);
        }

        private ProductInstallation GetProduct(string productCode)
        {
            // UserContexts.All searches both per-user and per-machine installations. Zero matches,
            // or more than one, give null.
            IEnumerable<ProductInstallation> installedApps = ProductInstallation.GetProducts(productCode, null, UserContexts.All);
            if (installedApps == null || installedApps.Count() != 1)
            {
                return null;
            }

            return installedApps.First();
        }

        /// <summary>
        /// DoWork compares PreambleType with the first four constants by exact, case-sensitive
        /// equality. A value such as "getlicense" therefore matches none of them and yields
        /// UnknownPreambleType.
        /// </summary>
        public static class PreambleTypes
        {
            public const string CopyFile = "CopyFile";
            public const string UninstallPackage = "UninstallPackage";
            public const string GetLicense = "GetLicense";
            public const string GetCentralConfig = "GetCentralConfig";
            public const string INSTALLDIR = "INSTALLDIR";
            public const string INSTALLDIR32 = "INSTALLDIR32";
        }
    }
}

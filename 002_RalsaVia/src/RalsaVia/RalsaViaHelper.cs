/*
 * Static helpers pick loopback TCP ports, convert download-and-install state to and from JSON, and
 * register the installer's services with DependencyInjector. SerializeData casts each interface
 * sequence to its concrete class, so the JSON carries the concrete types that DeserializeData
 * reads back as DownloadAndInstallData.
 */
using RalsaVia.Abstraction;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace RalsaVia
{
    public static class RalsaViaHelper
    {
        public static int GetRandomAvailablePort()
        {
            // Binding to port 0 makes the operating system pick an unused port, which is read back
            // from the bound endpoint before the listener stops.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Once the listener stops, the returned port is no longer held by this process.
            listener.Stop();

            return port;
        }

        /// <summary>
        /// Only the loopback address is tried, and any SocketException, not just an address-in-use
        /// error, is reported as in use; a successful start is stopped at once so the check leaves
        /// the port unbound.
        /// </summary>
        public static bool IsPortInUse(int port)
        {
            try
            {
                TcpListener socket = new TcpListener(IPAddress.Loopback, port);
                socket.Start();
                socket.Stop();

                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        public static IDownloadAndInstallData DeserializeData(string json)
        {
            // Produces the concrete DownloadAndInstallData behind the interface, and its property
            // types decide how the nested items are read.
            return JsonConvert.DeserializeObject<DownloadAndInstallData>(json);
        }

        public static string SerializeData(
            IEnumerable<IApplicationItem> applications,
            IEnumerable<ISupportSiteApplicationPackageInfo> installedPackages,
            IEnumerable<IInstalledApplication> installedApplications,
            IEnumerable<ISupportSiteApplicationPackageInfo> availablePackages,
            IEnumerable<InstallationAction> installationActions,
            bool? offlineMode = null,
            string localReleaseFeed = null,
            string apiKey = null)
        {
            // Cast throws InvalidCastException if any element is not the concrete class, ToArray
            // enumerates each sequence once here, and a null sequence throws before anything is
            // serialized.
            ApplicationItem[] app = applications.Cast<ApplicationItem>().ToArray();
            SupportSiteApplicationPackageInfo[] instPkg = installedPackages.Cast<SupportSiteApplicationPackageInfo>().ToArray();
            InstalledApplication[] installedApp = installedApplications.Cast<InstalledApplication>().ToArray();
            SupportSiteApplicationPackageInfo[] availPkg = availablePackages.Cast<SupportSiteApplicationPackageInfo>().ToArray();
            InstallationAction[] instAct = installationActions.Cast<InstallationAction>().ToArray();

            // The three optional settings default to null and are then written as null JSON values
            // under the default serializer settings.
            return JsonConvert.SerializeObject(new DownloadAndInstallData()
            {
                Applications = app,
                InstalledPackages = instPkg,
                InstalledApplications = installedApp,
                AvailablePackages = availPkg,
                InstallationActions = instAct,
                IsOfflineMode = offlineMode,
                LocalReleaseFeed = localReleaseFeed,
                APIKey = apiKey
            });
        }

        /// <summary>
        /// Loads all the services used in the application.
        /// </summary>
        public static void RegisterDalsavelInstallerServices()
        {
            DependencyInjector.RegisterService<ILicenseAgreementService, LicenseAgreementService>();
            DependencyInjector.RegisterService<ILoggerService, LoggerService>();
            // The APIKeyService constructor resolves ICommandLineOptions and IRegistryService and
            // reads the registry through them, so both of those registrations must be in place
            // before it is first resolved.
            DependencyInjector.RegisterService<IAPIKeyService, APIKeyService>();
            DependencyInjector.RegisterService<IInstallerService, InstallerService>();
            DependencyInjector.RegisterService<IDownloadService, DownloadService>();
            DependencyInjector.RegisterService<ILFDSConfigService, LFDSConfigService>();
            DependencyInjector.RegisterService<ILFDSService, LFDSService>();
            DependencyInjector.RegisterService<ISupportSiteHttpService, SupportSiteHttpService>();
            DependencyInjector.RegisterService<IRegistryService, RegistryService>();
            DependencyInjector.RegisterService<IApplicationPackageService, ApplicationPackageService>();
            DependencyInjector.RegisterService<IDownloadAndInstallService, DownloadAndInstallService>();
            DependencyInjector.RegisterService<IApplicationLicenseService, ApplicationLicenseService>();
            DependencyInjector.RegisterService<IHelpService, HelpService>();
            DependencyInjector.RegisterService<IApplicationsService, ApplicationsService>();
            DependencyInjector.RegisterService<ICommandLineOptions, CommandLineOptions>();
            DependencyInjector.RegisterService<ICustomReleaseFeedService, CustomReleaseFeedService>();
            DependencyInjector.RegisterService<ILicenseManager, LicenseManager>();
        }
    }
}

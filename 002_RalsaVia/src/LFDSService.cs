/*
 * Wraps a connection to an LFDS server and database for license work. A constructor reads or takes
 * the server name, database name and SSL flag, then starts a background task. That task connects,
 * logs in with the current Windows identity and stores the Server and Database, or raises an
 * application error event if it fails. IsConnected, RenewPrimaryLicense and GetLicense await that
 * task, then run the blocking library calls on the thread pool. License lookups map a product id
 * string to numeric product ids and filter the master license's application limits by them and by
 * version. Registration finds or creates this machine's Host record from its DNS name.
 */
using Obnevio.LicenseManager.LMO;
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Security.Principal;
using System.Threading.Tasks;

namespace RalsaVia
{
    /// <summary>
    /// The server and database fields are written only by the initialization task and only together
    /// on success, so after that task completes they are either both set or both null.
    /// </summary>
    public class LFDSService : ILFDSService, IDisposable
    {
        ILoggerService logger;
        Server server;
        Database database;
        /// <summary>
        /// Stays null when the server or database name is empty; in that case no connection is
        /// attempted and IsConnected returns false.
        /// </summary>
        Task initalizationTask;

        public LFDSService()
        {
            // The logger is resolved before InitializeConnection because the background connection
            // task logs its failures through this field.
            logger = DependencyInjector.GetService<ILoggerService>();

            // Settings come from the registered ILFDSConfigService; an empty server or database
            // name leaves the service unconnected and reports nothing.
            var connectionInfo = DependencyInjector.GetService<ILFDSConfigService>().GetConnectionInfo();

            InitializeConnection(connectionInfo.Server, connectionInfo.Database, connectionInfo.UseSSL);
        }

        /// <summary>
        /// Uses explicit settings instead of the configured ones; the connection still starts in
        /// the background, so the constructor returns before it finishes.
        /// </summary>
        public LFDSService(string server, string database, bool useSSL = true)
        {
            logger = DependencyInjector.GetService<ILoggerService>();

            InitializeConnection(server, database, useSSL);
        }

        public async Task<bool> IsConnected()
        {
            // Awaiting the stored task makes the answer reflect the finished attempt rather than
            // one still in progress; a failed attempt leaves both fields null, so this returns
            // false.
            if (initalizationTask != null)
            {
                await initalizationTask;
            }

            return server != null && database != null;
        }

        public async Task<bool> RenewPrimaryLicense()
        {
            if (initalizationTask != null)
            {
                await initalizationTask;
            }

            return await Task.Run(() =>
            {
                try
                {
                    // Success means Reactivate returned zero; any other value or any exception
                    // gives false, so callers get no error detail from this method.
                    return database.Reactivate() == 0;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Runs a full connection attempt against the given location; only its success flag and
        /// error text are passed on, and this instance's stored server and database are left
        /// unchanged.
        /// </summary>
        public async Task<TestResult> TestLocation(string server, string database, bool useSSL = true)
        {
            var connectionInfo = new LFDSConnectionInfo(server, database, useSSL);
            var result = await Task.Run(() => TryToConnectToLFDSDatabase(connectionInfo));

            return new TestResult(result.Successful, result.Error);
        }

        public async Task<byte[]> GetLicense(string productId, Guid appId, Version version)
        {
            if (initalizationTask != null)
            {
                await initalizationTask;
            }

            return await Task.Run(() =>
            {
                try
                {
                    // Looks up the application already registered under appId; productId is used
                    // only in the error messages.
                    var application = database.GetRegisteredApplication(appId);

                    if (application == null)
                    {
                        throw new Exception($"No application matching ID {productId} was found in Obnevio Directory Server");
                    }

                    var patchlessVersion = new Version(version.Major, version.Minor);

                    // A registered application at an older version, for example 10.1 when 11.0 is
                    // requested, is raised to the requested version and saved before the license
                    // request; a null or newer version is left as it is.
                    if (application.Version != null && (application.Version < patchlessVersion))
                    {
                        application.Version = patchlessVersion;
                        application.Update();
                    }

                    // Asks for a maintenance-type license for the patchless version; the returned
                    // bytes go back to the caller unchanged.
                    var response = application.GetLicense(patchlessVersion, LicenseType.LT_MAINTENANCE);

                    if (response == null)
                    {
                        throw new Exception($"Could not get a license for version {version} of product {productId} from Obnevio Directory Server");
                    }

                    return response;
                }
                catch (Exception ex)
                {
                    // Every failure, including the two exceptions thrown above, is logged and
                    // turned into a null result, so callers must treat null as failure.
                    var logger = DependencyInjector.GetService<ILoggerService>();
                    logger.LogError(ex, $"Failed to retrieve license from Obnevio Directory Server '{server}'.");
                    return null;
                }
            });
        }

        private void InitializeConnection(string server, string database, bool useSSL = true)
        {
            var connectionInfo = new LFDSConnectionInfo(server, database, useSSL);

            // Both names must be non-empty; otherwise no task is started and initalizationTask
            // stays null, which the public methods treat as nothing to wait for.
            if (!string.IsNullOrEmpty(connectionInfo.Server) && !string.IsNullOrEmpty(connectionInfo.Database))
            {
                // Connecting on the thread pool keeps the constructor from blocking; the task is
                // stored so later calls can await it.
                initalizationTask = Task.Run(() =>
                {
                    var result = TryToConnectToLFDSDatabase(connectionInfo);

                    if (result.Successful)
                    {
                        // Fields are set only on success, so a failed attempt leaves both null
                        // together.
                        this.server = result.Server;
                        this.database = result.Database;
                    }
                    else
                    {
                        // Call OnErrorOccurred without checking for null because our caller should have subscribed.
                        var errorEventArgs = new ApplicationErrorEventArgs(typeof(ILFDSService), result.Error, null);
                        ApplicationErrorService.OnErrorOccurred(errorEventArgs);
                    }
                });
            }
        }

        /// <summary>
        /// Connects in three stages, each in its own try block so the message names the stage that
        /// failed: server connection, lookup of the database by realm name, then Windows login.
        /// Each failure is logged and returned as an unsuccessful result instead of thrown.
        /// </summary>
        private ConnectionResult TryToConnectToLFDSDatabase(LFDSConnectionInfo connectionInfo)
        {
            // The LMO engine is initialized before any library call on every attempt, including
            // those made from TestLocation; Dispose shuts it down.
            LMOEngine.Init();

            Server server;
            try
            {
                server = Server.Connect(connectionInfo.Server, connectionInfo.UseSSL);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to connect to Obnevio Directory Server '{connectionInfo.Server}'");
                var errorMessage = LFDSException.CreateLFDSErrorMessage(ex, false);
                // The formatted message gets the server name, the exception's HResult and the
                // library error text from CreateLFDSErrorMessage.
                return new ConnectionResult(null, null, false, string.Format(Errors.LFDS_ServerConnectionFailed, connectionInfo.Server, ex.HResult, errorMessage));
            }

            Database database;
            try
            {
                database = server.GetDatabaseByRealmName(connectionInfo.Database);
            }
            catch (Exception ex)
            {
                // The server connection opened in the previous stage is disposed before returning,
                // since a failed result carries no reference to it.
                server.Dispose();
                logger.LogError(ex, $"Failed to find Obnevio Directory Server database '{connectionInfo.Database}' on server '{connectionInfo.Server}'");
                var errorMessage = LFDSException.CreateLFDSErrorMessage(ex, false);
                // This message also includes the current Windows domain and user name along with
                // the HResult and error text.
                return new ConnectionResult(null, null, false, string.Format(Errors.LFDS_DatabaseNotFound, connectionInfo.Server, Environment.UserDomainName, Environment.UserName, ex.HResult, errorMessage));
            }

            try
            {
                // Logs into the database as the current Windows user; no credentials are passed.
                database.LoginWindows();
            }
            catch (Exception ex)
            {
                server.Dispose();
                logger.LogError(ex, $"Failed to log into Obnevio Directory Server database '{connectionInfo.Database}' on server '{connectionInfo.Server}'.");
                var errorMessage = LFDSException.CreateLFDSErrorMessage(ex, false);
                return new ConnectionResult(null, null, false, string.Format(Errors.LFDS_LoginFailed, ex.HResult, errorMessage));
            }

            // On success the caller receives the open server connection together with the
            // database.
            return new ConnectionResult(server, database, true, string.Empty);
        }

        /// <summary>
        /// Returns one LicenseBlock per master-license application limit that matches the product
        /// and can license the major.minor version; version 11.0.5 is checked as 11.0.
        /// </summary>
        public async Task<List<LicenseBlock>> GetLicenseTypes(string productId, Version version)
        {
            return await Task.Run((Func<List<LicenseBlock>>)(() =>
            {
                try
                {
                    var productVersion = new Version(version.Major, version.Minor);
                    var licenses = GetCompatibleLimits(productId, productVersion);
                    return licenses.Select(l => new LicenseBlock(l.ProductID, l.Name, l.Uuid)).ToList();
                }
                catch (InstallerHubException)
                {
                    // InstallerHubException instances are rethrown as they are, so only other
                    // exceptions reach the conversion below.
                    throw;
                }
                catch (Exception ex)
                {
                    throw LFDSException.Convert(ex, true);
                }
            }));
        }

        /// <summary>
        /// Lists registrations of the given limit on this machine: each registered application, on
        /// each host matching this machine, whose license block is that limit yields one
        /// LicenseBlock with the host name and application id. An unknown limit gives an empty
        /// list.
        /// </summary>
        public async Task<List<LicenseBlock>> GetLicenses(Guid appLimitId)
        {
            return await Task.Run(() =>
            {
                try
                {
                    List<LicenseBlock> licenseBlocks = new List<LicenseBlock>();
                    ApplicationLimit selectedApp = database.GetApplicationLimitByUuid(appLimitId);

                    // The && means GetHostByFqdn, which can register a new host, runs only when
                    // the limit exists.
                    if (selectedApp != null && GetHostByFqdn(out List<Host> hosts))
                    {
                        foreach (var host in hosts)
                        {
                            var registeredApps = database.GetRegisteredApplicationsByHost(host);
                            foreach (var app in registeredApps)
                            {
                                if (app.LicenseBlockUuid == selectedApp.Uuid)
                                {
                                    licenseBlocks.Add(new LicenseBlock(selectedApp.ProductID, host.Name, selectedApp.Name, selectedApp.Uuid, app.ApplicationUuid, selectedApp.Serial));
                                }
                            }
                        }
                    }

                    return licenseBlocks;
                }
                catch (Exception ex)
                {
                    throw LFDSException.Convert(ex, true);
                }
            });
        }

        /// <summary>
        /// Registers a new application for this machine under the given limit and returns its
        /// LicenseBlock. The limit lookup and the registration are wrapped separately so each
        /// failure is logged with its own message; a missing limit throws
        /// LFDSSelectedApplicationNotFoundException.
        /// </summary>
        public async Task<LicenseBlock> RegisterLicense(Guid appLimitId)
        {
            return await Task.Run<LicenseBlock>(() =>
            {
                ApplicationLimit selectedApp = null;
                try
                {
                    selectedApp = database.GetApplicationLimitByUuid(appLimitId);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Failed to get application for ApplicationLimitId: {appLimitId}");
                    throw LFDSException.Convert(ex, true);
                }

                if (selectedApp == null)
                {
                    throw new LFDSSelectedApplicationNotFoundException(appLimitId);
                }

                try
                {
                    if (GetHostByFqdn(out List<Host> hosts))
                    {
                        // When several hosts match, the first is used; hosts matched by the full
                        // DNS name are listed before those matched by the short name.
                        var selectedHost = hosts.FirstOrDefault();
                        if (selectedHost != null)
                        {
                            // The application is created from the limit, bound to the chosen host
                            // by ID and then registered; its ApplicationUuid is read after
                            // Register.
                            var app = Obnevio.LicenseManager.LMO.Application.Create(database, selectedApp);
                            app.HostID = selectedHost.ID;
                            app.Register();
                            return new LicenseBlock(selectedApp.ProductID, selectedHost.Name, selectedApp.Name, selectedApp.Uuid, app.ApplicationUuid, selectedApp.Serial);
                        }
                        else
                        {
                            throw new LFDSFailedGetHostException();
                        }
                    }
                    else
                    {
                        throw new LFDSFailedGetHostException();
                    }
                }
                catch (InstallerHubException)
                {
                    // InstallerHubException instances pass through unwrapped; other exceptions are
                    // logged with the application name and converted.
                    throw;
                }
                catch (Exception ex)
                {
                    // selectedApp is non-null here because the null case threw before this try
                    // block.
                    logger.LogError(ex, $"Failed to register license for ApplicationLimitId: {appLimitId}, Application: {selectedApp.Name}");
                    throw LFDSException.Convert(ex, true);
                }
            });
        }

        /// <summary>
        /// Send a request to the LFDS generating dashboard to track product information
        /// </summary>
        /// <param name="application"></param>
        /// <param name="productId"></param>
        /// <param name="serial"></param>
        public void TrackInstalledProductData(IApplicationItem application, int? productId, string serial)
        {
            // Get <host name>/LFDS/lflicmgr/datacollection/metricsproxy uri
            UriBuilder uriBuilder = this.database.GetUriBuilder("/lflicmgr/datacollection/metricsproxy", null, true);

            // Create a POST request to metricsproxy with given uri
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            // The request is synchronous: GetRequestStream and GetResponse below block the calling
            // thread, and a network failure or an error HTTP status throws to the caller.
            request.Method = "POST";
            request.Headers.Add("api-version", "2.0");
            request.ContentType = "application/json";

            // Set session token property
            request.CookieContainer = new CookieContainer();
            // The session token is read from the query string on the URI that GetUriBuilder built
            // and is sent again as a sesstoken cookie; without a token no cookie is added.
            NameValueCollection queryString = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);
            if (queryString["sessiontoken"] != null)
            {
                request.CookieContainer.Add(uriBuilder.Uri, new Cookie("sesstoken", queryString["sessiontoken"]));
            }

            // Populate body
            string installerNo = $"{serial};{GetCurrentUserSid()}";
            string installer = "1";
            // A null productId, and a missing available or installed version below, each become an
            // empty string, so every body field is a string.
            string currentlyInstalledProductId = $"{productId?.ToString() ?? ""}";
            string currentlyInstalledProductName = application.ApplicationName;
            string currentlyInstalledProductVersion = application.AvailableVersion?.ToString() ?? "";
            string replacedProductVersion = application.InstalledVersion?.ToString() ?? "";
            // Property names of the anonymous object become the JSON keys; InstallerNo holds the
            // serial and the current user's SID joined by a semicolon, such as
            // "ABC123;S-1-5-21-1-2-3-1001".
            string jsonBody = JsonConvert.SerializeObject(new
            {
                InstallerNo = installerNo,
                InstallerNumber = installer,
                CurrentlyInstalledProductId = currentlyInstalledProductId,
                CurrentlyInstalledProductName = currentlyInstalledProductName,
                CurrentlyInstalledProductVersion = currentlyInstalledProductVersion,
                ReplacedProductVersion = replacedProductVersion,
            });
            byte[] contentBytes = Encoding.UTF8.GetBytes(jsonBody);
            // ContentLength is the UTF-8 byte count rather than the string length, so non-ASCII
            // names are counted correctly.
            request.ContentLength = contentBytes.Length;

            // Send POST request with body
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(contentBytes, 0, contentBytes.Length);
            }

            // Response not actually used for anything, just here to get a response from the server
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            { }
        }

        // Mono has no SIDs (WindowsIdentity.User throws NotImplementedException): the user's name stands in there.
        private static string GetCurrentUserSid()
        {
            try
            {
                // User.Value is the SID in string form, such as S-1-5-21-1-2-3-1001.
                return WindowsIdentity.GetCurrent().User.Value;
            }
            catch (NotImplementedException)
            {
                return WindowsIdentity.GetCurrent().Name;
            }
        }

        /// <summary>
        /// Keeps each application limit in the master license whose ProductID is among the
        /// candidates for productId and whose CanLicenseVersion accepts the version. An unknown
        /// productId maps to {0}, so only limits with ProductID 0 can match it.
        /// </summary>
        private List<ApplicationLimit> GetCompatibleLimits(string productId, Version version)
        {
            try
            {
                var compatibleLimits = new List<ApplicationLimit>();
                var possibleProductIds = GetNumericProductIds(productId);

                foreach (var limit in database.GetMasterLicense().ApplicationLimits.Values)
                {
                    if (possibleProductIds.Contains(limit.ProductID) && limit.CanLicenseVersion(version))
                    {
                        compatibleLimits.Add(limit);
                    }
                }

                return compatibleLimits;
            }
            catch (Exception ex)
            {
                throw LFDSException.Convert(ex, true);
            }
        }

        /// <summary>
        /// Maps an application item id to the ProductID values its limits may carry in LFDS;
        /// several item ids share one list, and any id not listed, like several listed ones, maps
        /// to {0}.
        /// </summary>
        private IEnumerable<int> GetNumericProductIds(string productId)
        {
            // Only certain product ids exist in LFDS
            switch (productId)
            {
                case ApplicationItemIds.RepositoryServer:
                    return new List<int> { 74, 73, 72, 71 };
                case ApplicationItemIds.RepositoryAdmin:
                    return new List<int> { 0 };
                case ApplicationItemIds.FullTextSearch:
                    return new List<int> { 0 };
                case ApplicationItemIds.AdminHub:
                case ApplicationItemIds.AdminHubSetup:
                    return new List<int> { 0 };// Not a real product code
                case ApplicationItemIds.AdminHubAgent:
                case ApplicationItemIds.AdminHubAgentSetup:
                case ApplicationItemIds.AdminHubRemoteService:
                    return new List<int> { 0 };// Not a real product code
                case ApplicationItemIds.WorkflowDesigner:
                case ApplicationItemIds.WorkflowServer:
                    return new List<int> { 70 };
                case ApplicationItemIds.RepositoryWebClient:
                case ApplicationItemIds.RepositoryWebClientSetup:
                    return new List<int> { 30 };
                case ApplicationItemIds.DirectoryService:
                case ApplicationItemIds.DirectoryServiceSetup:
                    return new List<int> { 0 };// Not a real product code
                case ApplicationItemIds.WebSts:
                    return new List<int> { 0 };
                case ApplicationItemIds.FormsWebFiles:
                case ApplicationItemIds.FormsRoutingService:
                case ApplicationItemIds.FormsNotificationService:
                case ApplicationItemIds.FormsSetup:
                    return new List<int> { 56, 58 };
                case ApplicationItemIds.Weblink:
                    return new List<int> { 18, 19, 20 };
                case ApplicationItemIds.QuickFields:
                    return new List<int> { 26 };
                case ApplicationItemIds.ScanConnect:
                    return new List<int> { 100, 126, 163 };
                case ApplicationItemIds.ImportAgent:
                    return new List<int> { 25 };
                case ApplicationItemIds.DCC:
                    return new List<int> { 62 };
                case ApplicationItemIds.LFConnector:
                    return new List<int> { 75 };
                default:
                    return new List<int> { 0 };// Default case is to return 0
            }
        }

        /// <summary>
        /// Finds the LFDS host records for this machine, registering a new one when none exist, and
        /// returns true whenever it does not throw. Names match case-insensitively, first on the
        /// full DNS name, then on its first label.
        /// </summary>
        private bool GetHostByFqdn(out List<Host> outHost)
        {
            outHost = new List<Host>();
            // Try and get fqdn first
            string fqdn = Dns.GetHostEntry("").HostName;
            // For "pc01.corp.local" the short name is "pc01"; with no dot it equals the full name,
            // and the Contains check below keeps that host from being added twice.
            string shortName = fqdn.Split(new char[] { '.' })[0];

            // Get all hosts
            List<Host> allHosts = database.GetAllHosts();

            // Establish which (if any) host is linked to this machine
            // Use the host with the fqdn as the name first
            foreach (Host host in allHosts)
            {
                if (String.Equals(host.Name, fqdn, StringComparison.OrdinalIgnoreCase))
                {
                    outHost.Add(host);
                }
            }

            // If no host using fqdn found search host using old short name
            foreach (Host host in allHosts)
            {
                if (!outHost.Contains(host) && String.Equals(host.Name, shortName, StringComparison.OrdinalIgnoreCase))
                {
                    outHost.Add(host);
                }
            }

            // Found an existing host so simply return.
            if (outHost.Count > 0)
            {
                return true;
            }

            //
            // Create new host
            //
            var fingerprint1 = HardwareFingerprint.GetFingerprint(1);
            var fingerprint2 = HardwareFingerprint.GetFingerprint(2);
            var newHost = Host.Create(database);

            // Set host properties before registration.
            newHost.ContainerID = 1; // Hosts container
            newHost.Fingerprint1 = fingerprint1.HexData;
            newHost.Fingerprint2 = fingerprint2.HexData;
            newHost.MACAddress = fingerprint2.HostID;
            newHost.Name = fqdn;
            newHost.Register();

            outHost.Add(newHost);

            return true;
        }

        public void Dispose()
        {
            // Shuts down the LMO engine that each connection attempt initializes, so no further
            // library calls are expected after Dispose.
            LMOEngine.ShutDown();
        }

        /// <summary>
        /// Immutable result of one connection attempt: on failure Server and Database are null and
        /// Error holds the formatted message; on success Error is empty.
        /// </summary>
        private class ConnectionResult
        {
            public ConnectionResult(Server server, Database database, bool successful, string error)
            {
                Server = server;
                Database = database;
                Successful = successful;
                Error = error;
            }

            public Server Server { get; private set; }
            public Database Database { get; private set; }
            public bool Successful { get; private set; }
            public string Error { get; private set; }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Web;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// A server-side (server talking to other servers) server-like thing-a-ma-bob
    /// for license manager connections and queries.
    /// </summary>
    public class Server : IDisposable
    {
        private string m_FQDN;
        private bool m_bUseSsl;
        /// <summary>
        /// Gets the FQDN of the license manager server.
        /// </summary>
        public string FQDN
        {
            get
            {
                return m_FQDN;
            }
        }


        /// <summary>
        /// Gets whether or not SSL is being used to service requests.
        /// </summary>
        public bool UseSsl
        {
            get
            {
                return m_bUseSsl;
            }
        }

        /// <summary>
        /// Gets the FQDN of the authentication service this object uses to
        /// validate authentication requests.
        /// </summary>
        [Obsolete]
        public string AuthAPIFQDN
        {
            // Set only by the obsolete constructor. It is null when the object was built with
            // (fqdn, useSsl).
            get;
        }


        /// <summary>
        /// Gets whether or not SSL is being used to service auth requests.
        /// </summary>
        [Obsolete]
        public bool AuthAPIUseSsl
        {
            get;
        }

        /// <summary>
        /// Construction performs a network request, so an unreachable host fails here, immediately.
        /// The exception is not passed through Utils.ConvertLMException, and a false result from
        /// TestConnection is discarded.
        /// </summary>
        internal Server(string fqdn, bool useSsl)
        {
            m_FQDN = fqdn;
            m_bUseSsl = useSsl;
            this.TestConnection();
        }

        /// <summary>
        /// Create an instance of Server class.
        /// </summary>
        /// <param name="fqdn">FQDN of lms</param>
        /// <param name="useSsl">Whether the underlying channel uses ssl.</param>
        /// <param name="authAPIFqdn">FQDN of the auth api service.</param>
        /// <param name="authAPIUseSsl">Whether the underlying channel uses ssl.</param>
        [Obsolete("Auth API service is not supported. Use ctor(string, bool).")]
        internal Server(string fqdn, bool useSsl, string authAPIFqdn, bool authAPIUseSsl)
        {
            m_FQDN = fqdn;
            m_bUseSsl = useSsl;
            AuthAPIFQDN = authAPIFqdn;
            AuthAPIUseSsl = authAPIUseSsl;
            this.TestConnection();
        }

        /// <summary>
        /// Releases all resources used by this TC.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Releases all resources used by this TC.
        /// </summary>
        /// <param name="disposing">
        /// True if explicit disposing; false if disposing due to garbage
        /// collection.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Test the connection of this license manager.  If something went wrong with the url or the port, this request
        /// will fail, instantly telling the developer that something is wrong.
        /// </summary>
        private bool TestConnection()
        {
            var uriBuilder = WebUtils.GetUriBuilder(this);
            // Assigning Path replaces whatever path the builder held.
            uriBuilder.Path = "/lflicmgr/licensemanager/testConnection";
            using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, null))
            {
                return WebUtils.DeserializeFromStream<bool>(response.GetResponseStream());
            }
        }

        /// <summary>
        /// Connects to a license manager server at the given FQDN.
        /// </summary>
        /// <param name="fqdn">FQDN to use.</param>
        /// <param name="bUseSsl">Indicate whether or not Ssl is to be used.</param>
        public static Server Connect(string fqdn, bool bUseSsl)
        {
            return new Server(fqdn, bUseSsl);
        }

        /// <summary>
        /// Connects to a license manager server. The alternate bindings option is ignored.
        /// </summary>
        /// <param name="fqdn">FQDN to use for licensing requests.</param>
        /// <param name="bUseSsl">Whether or not Ssl is to be used.</param>
        /// <param name="bUseAltBindings">Ignored.</param>
        [Obsolete("Alt Service is not used anymore. Use Connect(fqdn, bool)")]
        public static Server Connect(string fqdn, bool bUseSsl, bool bUseAltBindings)
        {
            // bUseAltBindings is dropped. This routes to the obsolete overload with no auth API
            // host and SSL off for it.
            return Connect(fqdn, bUseSsl, null, false, false);
        }

        /// <summary>
        /// Connects to a license manager server.
        /// </summary>
        /// <param name="fqdn">FQDN for the license manager service.</param>
        /// <param name="bUseSsl">Options to use ssl for the license manager service connection.</param>
        /// <param name="authAPIFqdn">FQDN for the auth service.</param>
        /// <param name="authAPIUseSsl">Options to use ssl for the auth service connection.</param>
        /// <param name="bUseAltBindings">Ignored.</param>
        [Obsolete("Auth API service is not supported. Use Connect(fqdn, bool)")]
        public static Server Connect(string fqdn, bool bUseSsl, string authAPIFqdn, bool authAPIUseSsl, bool bUseAltBindings = false)
        {
            return new Server(fqdn, bUseSsl, authAPIFqdn, authAPIUseSsl);
        }

        /// <summary>
        /// Connects to a license manager server at the given host.
        /// </summary>
        /// <param name="lfdsHost">The host to use. SSL is used when the scheme is https.</param>
        public static Server Connect(Uri lfdsHost)
        {
            return Connect(lfdsHost.Authority, lfdsHost.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Gets the license information database for the server's default database.
        /// </summary>
        public Database GetDefaultDatabase()
        {
            try
            {
                var uriBuilder = WebUtils.GetUriBuilder(this);
                uriBuilder.Path = "/lflicmgr/licdb/lookupDefault";

                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, null))
                {
                    var database = WebUtils.DeserializeFromStream<LicenseDatabase>(response.GetResponseStream());
                    // Each returned Database carries this Server as its Server, which ties later
                    // requests made through it to this connection's host.
                    var ret = new Database()
                    {
                        Server = this,
                        LicenseDatabase = database
                    };
                    return ret;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets the license information database for the target realm name.
        /// </summary>
        public Database GetDatabaseByRealmName(string realmName)
        {
            try
            {
                var uriBuilder = WebUtils.GetUriBuilder(this);
                uriBuilder.Path = "/lflicmgr/licdb/lookupByRealmName";
                // Parsing the existing query keeps any parameters already present. ToString
                // URL-encodes the values, so realm names containing spaces or '&' survive.
                var nvc = HttpUtility.ParseQueryString(uriBuilder.Query);
                // This endpoint takes the realm under "licensedatabase", while lookupconfiguration
                // and lookupscimserviceconfiguration take "realmname"; keep each key as it is.
                nvc["licensedatabase"] = realmName;
                uriBuilder.Query = nvc.ToString();
                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, null))
                {
                    var database = WebUtils.DeserializeFromStream<LicenseDatabase>(response.GetResponseStream());
                    var ret = new Database()
                    {
                        Server = this,
                        LicenseDatabase = database
                    };
                    return ret;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets all the license databases.
        /// </summary>
        public List<Database> GetAllDatabases()
        {
            try
            {
                var uriBuilder = WebUtils.GetUriBuilder(this);
                uriBuilder.Path = "/lflicmgr/licdb/listall";

                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, null))
                {
                    var licenseDbs = WebUtils.DeserializeFromStream<List<LicenseDatabase>>(response.GetResponseStream());
                    // Every server-side entry becomes a Database bound to this Server. An empty
                    // server list yields an empty result.
                    var ret = new List<Database>();
                    foreach (var licenseDb in licenseDbs)
                    {
                        var licenseDatabase = new Database()
                        {
                            Server = this,
                            LicenseDatabase = licenseDb
                        };
                        ret.Add(licenseDatabase);
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets the license database with the given realm name.
        /// </summary>
        /// <param name="realmName">The realm name for the license database.</param>
        public Database GetDatabaseConfiguration(string realmName)
        {
            try
            {
                var uriBuilder = WebUtils.GetUriBuilder(this);
                uriBuilder.Path = "/lflicmgr/licdb/lookupconfiguration";
                var nvc = HttpUtility.ParseQueryString(uriBuilder.Query);
                nvc["realmname"] = realmName;
                uriBuilder.Query = nvc.ToString();
                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, null))
                {
                    var database = WebUtils.DeserializeFromStream<LicenseDatabase>(response.GetResponseStream());
                    var ret = new Database()
                    {
                        LicenseDatabase = database,
                        Server = this
                    };
                    return ret;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets the SCIM service configuration associated with the given realm name.
        /// </summary>
        /// <param name="realmName">The realm name for the license database.</param>
        public ScimServiceConfig GetScimServiceConfiguration(string realmName)
        {
            try
            {
                var uriBuilder = WebUtils.GetUriBuilder(this);
                uriBuilder.Path = "/lflicmgr/licdb/lookupscimserviceconfiguration";
                var nvc = HttpUtility.ParseQueryString(uriBuilder.Query);
                nvc["realmname"] = realmName;
                uriBuilder.Query = nvc.ToString();
                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, null))
                {
                    // Returned as deserialized, with no Server link or other wrapping.
                    var scimInfo = WebUtils.DeserializeFromStream<ScimServiceConfig>(response.GetResponseStream());
                    return scimInfo;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        public void RefreshServiceConfiguration()
        {
            try
            {
                var uriBuilder = WebUtils.GetUriBuilder(this);
                uriBuilder.Path = "/lflicmgr/licdb/refreshserviceconfiguration";
                // The response body is ignored. Success means only that no exception was raised.
                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, null)) { }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        public List<string> GetFeatureEnabled()
        {
            try
            {
                var uriBuilder = WebUtils.GetUriBuilder(this);
                uriBuilder.Path = "/lflicmgr/licensemanager/getfeatureenabled";
                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, null))
                {
                    // Returns the server's list as deserialized, with no filtering.
                    return WebUtils.DeserializeFromStream<List<string>>(response.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }
    }
}

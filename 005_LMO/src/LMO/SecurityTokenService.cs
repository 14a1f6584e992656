using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a security token service.
    /// </summary>
    public class SecurityTokenService
    {
        private Database m_Database;

        /// <summary>
        /// Used by Create. ID stays 0 until Register assigns the server's value.
        /// </summary>
        internal SecurityTokenService(Database database)
        {
            this.m_Database = database;
        }

        internal SecurityTokenService(Database databse, LicenseManagerService.STSSettings s)
        {
            m_Database = databse;
            ID = s.ID;
            DisplayName = s.DisplayName;
            SamlEndpoint = s.SamlEndpoint;
            SamlIdpDiscoveryEndpoint = s.SamlIdpDiscoveryEndpoint;
            SamlSingleLogoutEndpoint = s.SamlSingleLogoutEndpoint;
            // A null alias list stays null. Otherwise it is copied into a new List, so later edits
            // do not touch the settings object.
            if (s.HostAliases != null)
            {
                this.HostAliases = s.HostAliases.ToList();
            }
        }

        /// <summary>
        /// Builds the request payload from the current property values. HostAliases is copied to a
        /// fresh array and left unset when null.
        /// </summary>
        private LicenseManagerService.STSSettings CreateNewSTSSettings()
        {
            var result = new LicenseManagerService.STSSettings()
            {
                DisplayName = this.DisplayName,
                ID = this.ID,
                SamlEndpoint = this.SamlEndpoint,
                SamlIdpDiscoveryEndpoint = this.SamlIdpDiscoveryEndpoint,
                SamlSingleLogoutEndpoint = this.SamlSingleLogoutEndpoint
            };
            if (this.HostAliases != null)
            {
                result.HostAliases = this.HostAliases.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Create a security token service for the given license database.
        /// </summary>
        /// <param name="database">The license database.</param>
        /// <returns>The new instance of the sts.</returns>
        public static SecurityTokenService Create(Database database)
        {
            return new SecurityTokenService(database);
        }
        /// <summary>
        /// Registers a security token service with the license manager.
        /// </summary>
        public int Register()
        {
            try
            {
                var sts = CreateNewSTSSettings();

                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/sts/register", null, true);
                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, sts))
                {
                    // ID is set only here; the setter is private. On success this returns 0, and
                    // failures arrive as exceptions.
                    this.ID = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    return 0;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Unregisters a security token service from the license manager.
        /// </summary>
        public int Unregister()
        {
            try
            {
                var nvc = new System.Collections.Specialized.NameValueCollection();
                // The service is addressed by ID, so an object that was never registered sends
                // id=0.
                nvc["id"] = this.ID.ToString();
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/sts/unregister", nvc, true);
                using (var response = WebUtils.SendRequest("DELETE", uriBuilder.Uri, null))
                {
                    // Returns 0 for a success status and -1 for any other status code that reaches
                    // this point without an exception.
                    return WebUtils.IsSuccessStatusCode(response.StatusCode) ? 0 : -1;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Updates all fields of a registered security token service.
        /// </summary>
        public int Update()
        {
            try
            {
                // Update sends the full settings, not only changed fields, so unset properties go
                // out as null. The server's integer result is returned unchanged.
                var sts = CreateNewSTSSettings();

                var nvc = new System.Collections.Specialized.NameValueCollection();
                nvc["id"] = this.ID.ToString();
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/sts/update", nvc, true);
                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, sts))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets the ID of the security token service.
        /// </summary>
        public int ID { get; private set; }

        /// <summary>
        /// Gets or sets the name of the STS server.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the URL of the SAML 2.0 single sign-on endpoint.
        /// </summary>
        public string SamlEndpoint { get; set; }


        /// <summary>
        /// Gets or sets URL of the SAML Identity Provider Discovery endpoint.
        /// </summary>
        public string SamlIdpDiscoveryEndpoint { get; set; }

        /// <summary>
        /// Gets or sets URL of the SAML Single Logout endpoint.
        /// </summary>
        public string SamlSingleLogoutEndpoint { get; set; }

        /// <summary>
        /// Gets or sets additional host names that this STS object will respond to when using WS-FED protocol.
        /// </summary>
        public List<string> HostAliases { get; set; }

        /// <summary>
        /// Underlying database.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Database Database
        {
            get
            {
                return m_Database;
            }
        }
    }
}

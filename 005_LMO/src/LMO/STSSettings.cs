using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// This class contains information on a Security Token Service, or STS.
    /// Authenticating a user via SAML SSO entails the use of an STS.
    /// </summary>
    public class STSSettings
    {
        // The database where this object was created
        protected Database m_Database;

        // The WSDL object for STS Settings
        protected LicenseManagerService.STSSettings m_STSSettings;
  
        /// <summary>
        /// The <see cref="Database"/> object where this object was created.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Database Database
        {
            // Excluded from JSON so serializing the settings does not pull in the owning database
            // object.
            get { return m_Database; }
        }

        /// <summary>
        /// Primary key; unique ID of the STS.
        /// </summary>
        public int ID
        {
            // Every property reads and writes the wrapped WSDL object directly, so changes made
            // here are seen by anything else holding that same object.
            get { return m_STSSettings.ID; }
            set { m_STSSettings.ID = value; }
        }

        /// <summary>
        /// Display name of the STS.
        /// </summary>
        public string DisplayName
        {
            get { return m_STSSettings.DisplayName; }
            set { m_STSSettings.DisplayName = value; }
        }

        /// <summary>
        /// Service endpoint of the the STS; this is used to authenticate via SAML SSO.
        /// </summary>
        public string SamlEndpoint
        {
            get { return m_STSSettings.SamlEndpoint; }
            set { m_STSSettings.SamlEndpoint = value; }
        }

        /// <summary>
        /// Service identity provider (IdP) discovery endpoint of the the STS.
        /// </summary>
        public string SamlIdpDiscoveryEndpoint
        {
            get { return m_STSSettings.SamlIdpDiscoveryEndpoint; }
            set { m_STSSettings.SamlIdpDiscoveryEndpoint = value; }
        }

        /// <summary>
        /// Service single log-out endpoint of the the STS.
        /// </summary>
        public string SamlSingleLogoutEndpoint
        {
            get { return m_STSSettings.SamlSingleLogoutEndpoint; }
            set { m_STSSettings.SamlSingleLogoutEndpoint = value; }
        }

        /// <summary>
        /// Aliases for <see cref="SamlEndpoint"/> and <see cref="SamlIdpDiscoveryEndpoint"/>.
        /// </summary>
        /// <remarks>
        /// Sometimes, tenant admins prefer user-friendlier URLs instead of the actual STS src connect endpoint URLs
        /// provided by the IdPs. Since the URL from IdPs are not modifiable, Repository Server admins can
        /// configure aliases to better reflect a Repository Server's actual address.
        /// </remarks>
        public string[] HostAliases
        {
            // The array is handed out and stored by reference, not copied, so editing its elements
            // changes the wrapped settings.
            get { return m_STSSettings.HostAliases; }
            set { m_STSSettings.HostAliases = value; }
        }

        #region Implementation
        /// <summary>
        /// Neither argument is checked; a null settings object makes every property except Database
        /// throw NullReferenceException on first use.
        /// </summary>
        internal STSSettings(Database database, LicenseManagerService.STSSettings settings)
        {
            this.m_Database = database;
            this.m_STSSettings = settings;
        }
        #endregion
    }
}

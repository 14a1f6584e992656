using Obnevio.LicenseManager.LMO.LicenseManagerService;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// A class that represents an Identity Provider configured on the License Server.
    /// </summary>
    public class IdentityProvider
    {
        /// <summary>
        /// Flags for keeping track of changes made to an IdentityProvider object.
        /// </summary>
        private enum ChangeFlags : int
        {
            /// <summary>
            /// Each flag must stay a distinct power of two so several can be OR'd into m_Dirty and
            /// tested independently in Update.
            /// </summary>
            Name = 1,
            Configurations = 2,
            Host = 4,
            AuthEnabled = 8,
        }

        /// <summary>
        /// The Database object used to retrieve this IdentityProvider object.
        /// </summary>
        [JsonIgnore]
        public Database Database
        {
            get { return m_Database; }
        }

        /// <summary>
        /// The ID of this IdentityProvider.
        /// </summary>
        public int ID
        {
            // Register assigns this value. The IdentityProviderType setter treats any value above
            // zero as registered.
            get { return m_IdentityProvider.ID; }
        }

        /// <summary>
        /// The name of this IdentityProvider.
        /// </summary>
        public string Name
        {
            get { return m_IdentityProvider.Name; }
            set
            {
                m_IdentityProvider.Name = value;
                // Marks Name for Update, even when the new value equals the old one.
                m_Dirty |= ChangeFlags.Name;
            }
        }

        /// <summary>
        /// The relaying party host for this IdentityProvider.
        /// </summary>
        public string Host
        {
            get { return m_IdentityProvider.Host; }
            set
            {
                m_IdentityProvider.Host = value;
                // Marks Host so Update sends it.
                m_Dirty |= ChangeFlags.Host;
            }
        }

        /// <summary>
        /// True if user authentication has been enabled on the IdentityProvider.
        /// </summary>
        public bool AuthenticationEnabled
        {
            get { return m_IdentityProvider.AuthenticationEnabled; }
            set
            {
                m_IdentityProvider.AuthenticationEnabled = value;
                // Marks the flag so Update sends it even when the value is false.
                m_Dirty |= ChangeFlags.AuthEnabled;
            }
        }

        /// <summary>
        /// The type of this IdentityProvider.
        /// </summary>
        public IdentityProviderType IdentityProviderType
        {
            get
            {
                // Cast straight from the stored int with no range check. A number the public enum
                // does not define comes through as an undefined enum value.
                return ((IdentityProviderType)m_IdentityProvider.IdentityProviderType);
            }
            set
            {
                // actual change only allowed before Register
                if (m_IdentityProvider.ID > 0)
                {
                    // Once the server has assigned an ID, the type is fixed. Update carries no
                    // type field, so a change here would never reach the server anyway.
                    throw new InvalidOperationException();
                }

                m_IdentityProvider.IdentityProviderType = (int)value;
            }
        }

        /// <summary>
        /// The configurations for preconfigured IdentityProviders.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Configurations
        {
            // Only SetConfiguration records keys for Update, so values changed any other way are
            // not sent.
            get { return m_IdentityProvider.Configurations; }
        }

        /// <summary>
        /// The token signing certificates for this IdentityProvider. This can be null.
        /// </summary>
        public IEnumerable<TokenSigningCertificate> Certificates
        {
            get { return m_Certificates; }
        }

        // private members
        protected Database m_Database;
        protected LicenseManagerService.IdentityProvider m_IdentityProvider;
        protected HashSet<string> m_DirtyKeys;
        /// <summary>
        /// Zero means nothing is pending for Update.
        /// </summary>
        private ChangeFlags m_Dirty;
        /// <summary>
        /// Assigned only in the constructors, so the sequence reference never changes after
        /// construction.
        /// </summary>
        private readonly IEnumerable<TokenSigningCertificate> m_Certificates;

        #region Constructors/Factory

        /// <summary>
        /// A default constructor for an IdentityProvider.
        /// </summary>
        /// <param name="database">The database object used to create the IdentityProvider.</param>
        internal IdentityProvider(Database database)
        {
            m_Database = database;
            // A new provider gets an empty Configurations dictionary so SetConfiguration can index
            // it without a null check.
            m_IdentityProvider = new LicenseManagerService.IdentityProvider()
            {
                Configurations = new Dictionary<string, string>(),
                AuthenticationEnabled = true // AuthenticationEnabled is enabled by default.
            };
            m_DirtyKeys = new HashSet<string>();
            // A new, unregistered provider exposes an empty certificate sequence.
            m_Certificates = new List<TokenSigningCertificate>();
        }

        /// <summary>
        /// The constructor to be used when you want to create an IdentityProvider from an already existing IdentityProvider in the License Server.
        /// </summary>
        /// <param name="database">The database object used to retrieve the IdentityProvider object.</param>
        /// <param name="provider">An IdentityProvider object from the License Server to retrieve data from.</param>
        internal IdentityProvider(Database database, LicenseManagerService.IdentityProvider provider)
        {
            m_Database = database;
            // The server object is kept, not copied, so setters write into it and Update reads
            // from it.
            m_IdentityProvider = provider;
            m_DirtyKeys = new HashSet<string>();
            m_Certificates = new List<TokenSigningCertificate>();
            // A null or empty certificate array leaves the empty list from the line above.
            if (((provider.Certificates != null)) && (provider.Certificates.Length > 0))
            {
                // Select is deferred, so every enumeration of Certificates builds new
                // TokenSigningCertificate objects from the provider's array. Two passes over the
                // property never return the same instances.
                m_Certificates = provider.Certificates.Select(lmsTsc =>
                    new TokenSigningCertificate(database, lmsTsc));
            }
        }

        /// <summary>
        /// A factory method to create an IdentityProvider.
        /// </summary>
        /// <param name="database">The database object used to create the IdentityProvider.</param>
        /// <returns>The newly created IdentityProvider object.</returns>
        public static IdentityProvider Create(Database database)
        {
            // The returned object exists only locally until Register is called.
            return new IdentityProvider(database);
        }

        #endregion
        #region Methods

        /// <summary>
        /// Creates this IdentityProvider on the License Server.
        /// </summary>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int Register()
        {
            try
            {
                // build register url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/register");

                // The whole underlying object is posted, including its configurations and the
                // authentication default.
                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, m_IdentityProvider))
                {
                    // The server's reply is the new ID. Storing it makes every later ID-keyed call
                    // target this provider and locks IdentityProviderType.
                    m_IdentityProvider.ID = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    // The whole object was sent, so pending change flags are dropped.
                    // Configuration keys collected by SetConfiguration stay in m_DirtyKeys.
                    m_Dirty = 0;
                    // Success always returns 0 here; every failure leaves through the catch as a
                    // converted exception instead of a return code.
                    return 0;
                }
            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Deletes this IdentityProvider on the License Server.
        /// </summary>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int Unregister()
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                // Sent as a query value. An unregistered object sends whatever ID it currently
                // holds.
                qs["id"] = m_IdentityProvider.ID.ToString();

                // build unregister url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/unregister", qs);

                // Unlike the other calls, a response with a non-success status yields -1 rather
                // than an exception.
                using (var response = WebUtils.SendRequest("DELETE", uriBuilder.Uri))
                {
                    // response MUST be success status code if there's no exception.
                    return (WebUtils.IsSuccessStatusCode(response.StatusCode) ? 0 : -1);
                }
            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Deletes this IdentityProvider on the License Server.
        /// </summary>
        /// <param name="flags">Flags sent to the License Server with the request.</param>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int UnregisterEx(int flags)
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                qs["id"] = m_IdentityProvider.ID.ToString();

                // build unregister url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/unregisterex", qs);

                // The flags travel as the body of the DELETE request, not in the query string.
                using (var response = WebUtils.SendRequest("DELETE", uriBuilder.Uri, flags))
                {
                    // response MUST be success status code if there's no exception.
                    return (WebUtils.IsSuccessStatusCode(response.StatusCode) ? 0 : -1);
                }
            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Updates the IdentityProvider on the License Server with changed values.
        /// </summary>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int Update()
        {
            try
            {
                // The ID always goes into the helper; every other field stays null unless its flag
                // is set.
                var updateHelper = new IdentityProviderUpdateHelper
                {
                    ID = m_IdentityProvider.ID
                };

                // Non-null fields that are passed into the endpoint are the fields that will be updated.
                if ((m_Dirty & ChangeFlags.Configurations) != 0)
                {
                    // Fill the configurations dictionary only with dirty values.
                    updateHelper.Configurations = new Dictionary<string, string>();
                    // m_DirtyKeys only holds keys passed to SetConfiguration since the last Update
                    // or construction, and each was written to the dictionary then. Each value is
                    // read at send time, so the last value set for a key wins.
                    foreach (string key in m_DirtyKeys)
                    {
                        updateHelper.Configurations[key] = m_IdentityProvider.Configurations[key];
                    }
                }

                if ((m_Dirty & ChangeFlags.Name) != 0)
                {
                    updateHelper.Name = m_IdentityProvider.Name;
                }

                if ((m_Dirty & ChangeFlags.Host) != 0)
                {
                    updateHelper.Host = m_IdentityProvider.Host;
                }

                if ((m_Dirty & ChangeFlags.AuthEnabled) != 0)
                {
                    updateHelper.AuthenticationEnabled = m_IdentityProvider.AuthenticationEnabled;
                }

                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                // Taken from the helper, which copied it from m_IdentityProvider, so both agree.
                qs["id"] = updateHelper.ID.ToString();

                // build update url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/update", qs);

                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, updateHelper))
                {
                    // The server's code is returned as is, so a non-zero value can come back
                    // without an exception.
                    int code = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());

                    // reset dirty flags
                    m_Dirty = 0;
                    // The dirty flags and keys are cleared only after a response arrives and its
                    // code has been read. If the request or the deserialization throws, they stay
                    // set, so calling Update again resends the same fields.
                    m_DirtyKeys.Clear();

                    return code;
                }
            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Retrieves the access controls for this IdentityProvider.
        /// </summary>
        /// <returns>A list of AccessControlEntries for this IdentityProvider.</returns>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection()
                {
                    ["id"] = m_IdentityProvider.ID.ToString()
                };

                // build LookupACEs url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/lookupaces", qs);

                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri))
                {
                    // Entries are converted in the order the server returned them.
                    var lmsAces = WebUtils.DeserializeFromStream<List<LicenseManagerService.AccessControlEntry>>(response.GetResponseStream());
                    var aces = new List<AccessControlEntry>();
                    foreach (var lmsAce in lmsAces)
                    {
                        // convert lmsAce to AccessControlEntry object
                        aces.Add(new AccessControlEntry(lmsAce));
                    }
                    return aces;
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Sets the access controls for this IdentityProvider.
        /// </summary>
        /// <param name="aces">A list of AccessControlEntries for this IdentityProvider.</param>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int SetACEs(List<AccessControlEntry> aces)
        {
            try
            {
                // convert list of AccessControlEntry to array
                LicenseManagerService.AccessControlEntry[] lmsAces = new LicenseManagerService.AccessControlEntry[aces.Count];
                // The array keeps the list's order and holds the underlying ACE objects. An empty
                // list sends an empty array, and a null list throws inside the try and comes out
                // converted.
                for (int i = 0; i < aces.Count; i++) lmsAces[i] = aces[i].ACE;

                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                qs["id"] = m_IdentityProvider.ID.ToString();

                // build setACE url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/setaces", qs);

                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, lmsAces))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Retrieves ADGS rules that use this IdentityProvider as a target.
        /// </summary>
        /// <returns>A list of ADGSRules targeting this IdentityProvider.</returns>
        public List<ADGSRule> GetSynchronizationRules()
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection()
                {
                    ["providerid"] = m_IdentityProvider.ID.ToString()
                };

                // build the url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/adgs/listrulesbyidentityprovider", qs);

                // The query key here is "providerid", not "id" as in GetACEs, and the endpoint
                // lives under the adgs path.
                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri))
                {
                    var lmsRules = WebUtils.DeserializeFromStream<List<LicenseManagerService.ADGSRule>>(response.GetResponseStream());
                    var rules = new List<ADGSRule>();
                    // Each rule receives this provider's Database, not the one from the response.
                    foreach (var lmsRule in lmsRules)
                    {
                        // convert lmsRule to ADGSRule object
                        rules.Add(new ADGSRule(m_Database, lmsRule));
                    }
                    return rules;
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Sets specific values in the Configurations dictionary.
        /// </summary>
        /// <param name="key">The key to set in the existing Dictionary.</param>
        /// <param name="value">The value to associate with the key.</param>
        public void SetConfiguration(string key, int value)
        {
            // The int is formatted with the current culture before it is stored as a string.
            SetConfiguration(key, value.ToString());
        }

        /// <summary>
        /// Sets specific values in the Configurations dictionary.
        /// </summary>
        /// <param name="key">The key to set in the existing Dictionary.</param>
        /// <param name="value">The value to associate with the key.</param>
        public void SetConfiguration(string key, string value)
        {
            // The indexer adds or overwrites. A null key makes Dictionary throw
            // ArgumentNullException before any tracking happens.
            m_IdentityProvider.Configurations[key] = value;
            m_Dirty |= ChangeFlags.Configurations;
            // The HashSet keeps one entry per key, so setting the same key twice sends it once
            // with its latest value.
            m_DirtyKeys.Add(key);
        }

        /// <summary>
        /// Retrieves the configured saml settings for this identity provider.
        /// </summary>
        /// <returns>The saml settings for this identity provider.</returns>
        public SamlSettings GetSamlSettings()
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection()
                {
                    ["id"] = m_IdentityProvider.ID.ToString()
                };

                // build lookup saml settings url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/lookupsamlsettings", qs);

                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri))
                {
                    var lmsSettings = WebUtils.DeserializeFromStream<LicenseManagerService.SamlSettings>(response.GetResponseStream());
                    return new SamlSettings(lmsSettings);
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Sets the saml settings of the identity provider.
        /// </summary>
        /// <param name="settings">The desired saml settings.</param>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int SetSamlSettings(SamlSettings settings)
        {
            // This guard sits outside the try, so a mismatched ProviderID raises a plain
            // InvalidOperationException that is not passed through ConvertLMException.
            if (settings.ProviderID != m_IdentityProvider.ID)
            {
                // you can only set the data of this IdentityProvider object.
                throw new InvalidOperationException();
            }

            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                qs["id"] = m_IdentityProvider.ID.ToString();

                // build set saml settings url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/setsamlsettings", qs);
                
                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, settings))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Sets the claim maps of the identity provider.
        /// </summary>
        /// <param name="claimMappings">The desired claim maps.</param>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int SetClaimMappings(List<ClaimMapping> claimMappings)
        {
            try
            {
                // convert to array of claimMappings for updating on the LS
                var mappingArray= claimMappings.Select(cm => cm.Mapping).ToArray();

                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                qs["providerid"] = m_IdentityProvider.ID.ToString();

                // build set claim mappings url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/setclaimmappings", qs);

                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, mappingArray))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Sets the collection of proxied providers on the License Server.
        /// </summary>
        /// <param name="proxiedProviders">The new collection of proxied providers.</param>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int SetProxiedProviders(List<ProxyFederatedProvider> proxiedProviders)
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                // This endpoint reads the ID from "samlproviderid". Other endpoints use "id" or
                // "providerid", so the key must match the endpoint.
                qs["samlproviderid"] = m_IdentityProvider.ID.ToString();

                // build set proxied providers url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/setproxiedproviders", qs);

                // The public wrapper list is sent as is, whereas SetClaimMappings and
                // SetSamlContacts unwrap to the service objects first.
                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, proxiedProviders))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Sets contacts of an identity provider.
        /// </summary>
        /// <param name="samlContacts">The contacts to be set.</param>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int SetSamlContacts(List<SamlContact> samlContacts)
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                qs["providerid"] = m_IdentityProvider.ID.ToString();

                // build set saml contacts url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/setsamlcontacts", qs);

                // The projection is deferred until ToArray on the next line materializes it for
                // the request body.
                var contactArray = samlContacts.Select(sc => sc.Contact);
                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, contactArray.ToArray()))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Sets the user name and password used for SCIM synchronizations on an identity provider.
        /// </summary>
        /// <param name="username">The username used to authenticate to the SCIM service.</param>
        /// <param name="password">The password used to authenticate to the SCIM service.</param>
        /// <returns>An LMReturnCode that indicates success or failure.</returns>
        public int SetScimCredentials(string username, string password)
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                qs["providerid"] = m_IdentityProvider.ID.ToString();

                // build set scim credentials url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/setscimcredentials", qs);

                // The username and password travel in the request body, not in the query string.
                var credentials = new BasicAuthCredentials(username, password);
                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, credentials))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Sets the SCIM service provider settings of an identity provider.
        /// </summary>
        /// <param name="settings">The SCIM service provider settings to set.</param>
        /// <returns>An LMReturnCode indicating success or failure.</returns>
        public int SetScimSettings(ScimSettings settings)
        {
            // make sure service providers ID is the same as the identity providers ID
            if (settings.ProviderID != m_IdentityProvider.ID)
            {
                // Checked before the try, so the InvalidOperationException reaches the caller
                // unconverted. An unregistered provider only passes if the settings carry the same
                // unregistered ID.
                throw new InvalidOperationException();
            }

            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection();
                qs["providerid"] = m_IdentityProvider.ID.ToString();

                // build set scim settings url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/setscimsettings", qs);

                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, settings))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Gets the SCIM service provider settings of an identity provider.
        /// </summary>
        /// <returns>An object of type SCIM settings.</returns>
        public ScimSettings GetScimSettings()
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection
                {
                    ["providerid"] = m_IdentityProvider.ID.ToString()
                };

                // build lookup scim settings url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/lookupscimsettings", qs);

                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri))
                {
                    // Deserialized straight into the public ScimSettings type, whereas the SAML
                    // getters build a wrapper from a service object.
                    var lmsScimSettings = WebUtils.DeserializeFromStream<ScimSettings>(response.GetResponseStream());
                    return lmsScimSettings;
                }

            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// No ID is sent, so parsing does not depend on this provider and can run before Register.
        /// The metadata string is the POST body.
        /// </summary>
        public SamlMetadata ParseSamlIdPMetadata(string metadata)
        {
            try
            {
                // build parse metadata url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/parsesamlmetadata");

                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, metadata))
                {
                    var lmsMetadata = WebUtils.DeserializeFromStream<LicenseManagerService.SamlMetadata>(response.GetResponseStream());
                    return new SamlMetadata(lmsMetadata);
                }
            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Generates saml service provider metadata.
        /// </summary>
        /// <param name="param">Parameters used to generate the metadata.</param>
        /// <returns>Generated metadata.</returns>
        public string GenerateSpMetadata(SamlMetadataParameters param)
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection()
                {
                    ["id"] = m_IdentityProvider.ID.ToString()
                };

                // build generate metadata url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/generatespmetadata", qs);

                // PUT is used even though the call produces data; the ID selects the provider and
                // param is the body.
                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, param))
                {
                    var metadata = WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                    return metadata;
                }
            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Attempt to bind against the configured LDAP directory.
        /// </summary>
        public void TestLdapConnection()
        {
            try
            {
                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection()
                {
                    ["providerid"] = this.m_IdentityProvider.ID.ToString()
                };

                // build test connection url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/testldapconnection", qs);

                // The response is closed at once. Success is signalled only by the absence of an
                // exception.
                WebUtils.SendRequest("PUT", uriBuilder.Uri).Close();
            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Updates the cached LDAP directory groups.
        /// </summary>
        /// <param name="groupsSidName">Key is the group SID, value is the group name.</param>
        public void CacheDirectoryGroups(Dictionary<string, string> groupsSidName)
        {
            try
            {
                // Each dictionary entry becomes one SID and name pair. Keys are unique, so no SID
                // is sent twice; the order follows the dictionary's enumeration.
                var sidAndNames = groupsSidName.Select(g => new LicenseManagerService.SidAndName { SID = g.Key, Name = g.Value }).ToArray();

                // create query strings
                var qs = new System.Collections.Specialized.NameValueCollection()
                {
                    ["providerid"] = this.m_IdentityProvider.ID.ToString()
                };

                // build cache groups url
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/cacheidpdirgroups", qs);

                // Nothing is read back; a failed request surfaces only as a converted exception.
                WebUtils.SendRequest("PUT", uriBuilder.Uri, sidAndNames).Close();
            }
            catch (Exception x)
            {
                throw Utils.ConvertLMException(x);
            }
        }

        /// <summary>
        /// Gets the SCIM imported groups on an identity provider.
        /// </summary>
        public Group[] GetScimImportedGroups()
        {
            // The lookup is handled by the Database, keyed by this provider's ID.
            return m_Database.GetScimImportedGroups(m_IdentityProvider.ID);
        }

        #endregion
    }

    /// <summary>
    /// A class that represents SAML metadata
    /// </summary>
    public partial class FederationMetadata
    {
        /// <summary>
        /// The metadata issuer.
        /// </summary>
        public string Issuer
        {
            get
            {
                // Yields null instead of throwing when no underlying metadata object is set.
                return m_FederationMetadata?.Issuer;
            }
        }
        /// <summary>
        /// The metadata single sign on endpoint (SAML2) or passive endpoint (WSFED).
        /// </summary>
        public string Endpoint
        {
            get
            {
                return m_FederationMetadata?.Endpoint;
            }
        }
        /// <summary>
        /// The metadata certificates.
        /// </summary>
        public IEnumerable<string> Base64Certificates
        {
            get
            {
                // Null when no metadata is set, not an empty sequence.
                return m_FederationMetadata?.Certificates;
            }
        }

        protected Obnevio.LicenseManager.LMO.LicenseManagerService.FederationMetadata m_FederationMetadata;
    }

    /// <summary>
    /// A class that represents an SAML proxied provider.
    /// </summary>
    public class ProxyFederatedProvider
    {
        /// <summary>
        /// The unique identifier of the configured proxied provider.
        /// </summary>
        public int ProviderID
        {
            get
            {
                return m_ProxyFederatedProvider.ProviderID;
            }
            set
            {
                m_ProxyFederatedProvider.ProviderID = value;
            }
        }

        /// <summary>
        /// The refence to the assertion attribute value which will be translated to the identifier in the proxied provider.
        /// The attribute reference can be specified using the Attribute element Name or NameFormat attributes from the assertion.
        /// If the attribute reference uses the NameFormat, the format must be encoded using: [nameFormat]
        /// </summary> 
        public string IdentifyingAttributeSource
        {
            get
            {
                return m_ProxyFederatedProvider.IdentifyingAttributeSource;
            }
            set
            {
                m_ProxyFederatedProvider.IdentifyingAttributeSource = value;
            }
        }
        /// <summary>
        /// The expected format of the target attribute value which will be matched to the identifier in the proxied provider
        /// </summary> 
        public string IdentifyingAttributeFormat
        {
            get
            {
                return m_ProxyFederatedProvider.IdentifyingAttributeFormat;
            }
            set
            {
                m_ProxyFederatedProvider.IdentifyingAttributeFormat = value;
            }
        }

        /// <summary>
        /// Creates a new  SAML v2.0 ProxyFederatedProvider instance. 
        /// </summary>
        /// <param name="provider">The underlying data model object.</param> 
        internal ProxyFederatedProvider(Obnevio.LicenseManager.LMO.LicenseManagerService.ProxyFederatedProvider provider)
        {
            // Keeps the service object passed in as the backing store.
            m_ProxyFederatedProvider = provider;
        }

        /// <summary>
        /// Creates a new  SAML v2.0 ProxyFederatedProvider instance. 
        /// </summary>
        public ProxyFederatedProvider(int providerID, string idSource, string idFormat)
        {
            // Builds the underlying object from the three values with no validation.
            m_ProxyFederatedProvider = new Obnevio.LicenseManager.LMO.LicenseManagerService.ProxyFederatedProvider()
            {
                ProviderID = providerID,
                IdentifyingAttributeSource = idSource,
                IdentifyingAttributeFormat = idFormat
            };
        }

        protected Obnevio.LicenseManager.LMO.LicenseManagerService.ProxyFederatedProvider m_ProxyFederatedProvider;
    }

    /// <summary>
    /// The contact information for the SAML identity provider.
    /// </summary>
    public class SamlContact
    {
        /// <summary>
        /// The contact name
        /// </summary>
        public string GivenName
        {
            get
            {
                return m_SamlContact.GivenName;
            }
            set
            {
                m_SamlContact.GivenName = value;
            }
        }
        /// <summary>
        /// The contact name
        /// </summary>
        public string Surname
        {
            get
            {
                // The public Surname maps onto the service field SurName.
                return m_SamlContact.SurName;
            }
            set
            {
                m_SamlContact.SurName = value;
            }
        }
        /// <summary>
        /// The contact email address
        /// </summary>
        public string EmailAddress
        {
            get
            {
                return m_SamlContact.EmailAddress;
            }
            set
            {
                m_SamlContact.EmailAddress = value;
            }
        }
        /// <summary>
        /// The contact telephone number
        /// </summary>
        public string TelephoneNumber
        {
            get
            {
                return m_SamlContact.TelephoneNumber;
            }
            set
            {
                m_SamlContact.TelephoneNumber = value;
            }
        }
        /// <summary>
        /// The contact company
        /// </summary>
        public string Company
        {
            get
            {
                return m_SamlContact.Company;
            }
            set
            {
                m_SamlContact.Company = value;
            }
        }

        /// <summary>
        /// The contact type
        /// </summary>
        public SamlContactType ContactType
        {
            get
            {
                // The contact type is converted between the public enum and the service enum by
                // numeric value. Both enums must keep the same numbers for each member.
                return (SamlContactType)m_SamlContact.ContactType;
            }
            set
            {
                // Converted by numeric value, so a public value with no service counterpart is
                // stored unchecked.
                m_SamlContact.ContactType = (LicenseManagerService.SamlContactType)value;
            }
        }

        /// <summary>
        /// A constructor for a SamlContact
        /// </summary>
        /// <param name="contact">The base contact object.</param>
        internal SamlContact(Obnevio.LicenseManager.LMO.LicenseManagerService.SamlContact contact)
        {
            m_SamlContact = contact;
        }

        /// <summary>
        /// A default constructor for a SamlContact
        /// </summary>
        public SamlContact()
        {
            // Every field starts unset, and ContactType holds the service enum's default value
            // until assigned.
            m_SamlContact = new Obnevio.LicenseManager.LMO.LicenseManagerService.SamlContact();
        }

        /// <summary>
        /// Returns the underlying contact object.
        /// </summary>
        internal Obnevio.LicenseManager.LMO.LicenseManagerService.SamlContact Contact
        {
            get
            {
                return m_SamlContact;
            }
        }

        protected Obnevio.LicenseManager.LMO.LicenseManagerService.SamlContact m_SamlContact;
    }

    /// <summary>
    /// A class that represents a Claim Mapping.
    /// </summary>
    public class ClaimMapping
    {
        /// <summary>
        /// The claim type.
        /// </summary>
        public string Target
        {
            get
            {
                return m_ClaimMapping.Target;
            }
            set
            {
                m_ClaimMapping.Target= value;
            }
        }

        /// <summary>
        /// The source expression used to define where the claim will get its values from.
        /// </summary>
        public string Source
        {
            get
            {
                return m_ClaimMapping.Source;
            }
            set
            {
                m_ClaimMapping.Source = value;
            }
        }

        /// <summary>
        /// The desired format of the claim value.
        /// </summary>
        public string Format
        {
            get
            {
                return m_ClaimMapping.Format;
            }
            set
            {
                m_ClaimMapping.Format = value;
            }
        }

        /// <summary>
        /// Intializes a new instance of the ClaimMapping class.
        /// </summary>
        /// <param name="mapping">A ClaimMapping object from the LS.</param>
        internal ClaimMapping(LicenseManagerService.ClaimMapping mapping)
        {
            m_ClaimMapping = mapping;
        }

        /// <summary>
        /// Intializes a new instance of the ClaimMapping class.
        /// </summary>
        public ClaimMapping()
        {
            m_ClaimMapping = new LicenseManagerService.ClaimMapping();
        }

        /// <summary>
        /// Intializes a new instance of the ClaimMapping class.
        /// </summary>
        public ClaimMapping(string target, string source, string format)
        {
            m_ClaimMapping = new LicenseManagerService.ClaimMapping()
            {
                Target = target,
                Source = source,
                Format = format
            };
        }

        /// <summary>
        /// Intializes a new instance of the ClaimMapping class.
        /// </summary>
        public ClaimMapping(string target, string source)
        {
            // Format is left unset here; use the three-argument constructor to supply it.
            m_ClaimMapping = new LicenseManagerService.ClaimMapping()
            {
                Target = target,
                Source = source
            };
        }

        /// <summary>
        /// The underlying mapping object is returned.
        /// </summary>
        internal LicenseManagerService.ClaimMapping Mapping
        {
            get
            {
                return m_ClaimMapping;
            }
        }

        protected Obnevio.LicenseManager.LMO.LicenseManagerService.ClaimMapping m_ClaimMapping;
    }

    /// <summary>
    /// A class that represents a SAML organization.
    /// </summary>
    public class SamlOrganization
    {
        /// <summary>
        /// The name of the organization.
        /// </summary>
        public string Name 
        {
            get
            {
                return m_SamlOrganization.Name;
            }
            set
            {
                m_SamlOrganization.Name = value;
            }
        }

        /// <summary>
        /// The display name of the organization.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return m_SamlOrganization.DisplayName;
            }
            set
            {
                m_SamlOrganization.DisplayName = value;
            }
        }

        /// <summary>
        /// The url of this organization.
        /// </summary>
        public string Url
        {
            get
            {
                return m_SamlOrganization.Url;
            }
            set
            {
                m_SamlOrganization.Url = value;
            }
        }

        /// <summary>
        /// The underlying organization object.
        /// </summary>
        internal LicenseManagerService.SamlOrganization Organization
        {
            get
            {
                return m_SamlOrganization;
            }
        }

        /// <summary>
        /// Initializes a new instance of the SamlOrganization class.
        /// </summary>
        internal SamlOrganization(LicenseManagerService.SamlOrganization organization)
        {
            m_SamlOrganization = organization;
        }

        /// <summary>
        /// Intializes a new instance of the SamlOrganization class.
        /// </summary>
        public SamlOrganization()
        {
            // All fields start unset until assigned.
            m_SamlOrganization = new LicenseManagerService.SamlOrganization();
        }

        protected Obnevio.LicenseManager.LMO.LicenseManagerService.SamlOrganization m_SamlOrganization;
    }
}

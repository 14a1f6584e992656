using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.LicenseManager.LMO.LicenseManagerService;
using Newtonsoft.Json;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an application, such as Obnevio Web Portal.
    /// An application can access a master license and can take a license from it.
    /// </summary>
    public class Application
    {
        #region Private data

        // holds the application's database (JSON:bypass)
        private Database m_Database;

        // holds the application details
        private LicenseManagerService.Application m_Application;

        /// <summary>
        /// Each member is a distinct bit, so several pending changes can be OR-ed into m_Dirty. For
        /// example, setting Comments and then ListeningPort leaves 0x0002 | 0x0008 = 0x000A. All
        /// sixteen low bits are taken, so a new field needs 0x10000 and its own check in Update.
        /// </summary>
        enum ChangeFlags
        {
            HostID = 0x0001,
            Comments = 0x0002,
            Version = 0x0004,
            ListeningPort = 0x0008,
            PooledResources = 0x0010,
            NamedUserLicenses = 0x0020,
            PublicPortalBlocks = 0x0040,
            InstanceFeatures = 0x0080,
            KeyedConcurrentLicenses = 0x0100,
            NotificationMask = 0x0200,
            EnableSubscription = 0x0400,
            NotificationProtocol = 0x0800,
            NotificationEndpoint = 0x1000,
            NotificationCustomConfigEnabled = 0x2000,
            NotificationDeliveryType = 0x4000,
            LicensingType = 0x8000,
        };

        // change flag of this application
        private ChangeFlags m_Dirty = 0;

        #endregion

        #region Public properties

        /// <summary>
        /// Returns the database in which this application is registered.
        /// </summary>
        [JsonIgnore]
        public Database Database
        {
            // Returns the database passed at construction. It is assigned nowhere else, and every
            // server call on this object goes through it.
            get { return m_Database; }
        }

        /// <summary>
        /// Gets the UUID of the application.
        /// </summary>
        public Guid ApplicationUuid => m_Application.ApplicationUuid;

        /// <summary>
        /// Gets the UUID of the master license block to which this application belongs.
        /// </summary>
        public Guid LicenseBlockUuid => m_Application.LicenseBlockUuid;

        /// <summary>
        /// Gets or sets the ID of the host that this application is currently registered
        /// on. This property is ignored in a Register call.
        /// </summary>
        public int HostID
        {
            get { return m_Application.HostID; }
            set
            {
                m_Application.HostID = value;
                // Setting the bit is what makes Update send this field. Writing m_Application
                // directly would change the local value but never reach the server. The setters
                // below follow the same pattern.
                m_Dirty |= ChangeFlags.HostID;
            }
        }

        /// <summary>
        /// Gets or sets the user-defined comment of the application.
        /// </summary>
        public string Comments
        {
            get { return m_Application.Comments; }
            set
            {
                m_Application.Comments = value;
                m_Dirty |= ChangeFlags.Comments;
            }
        }

        /// <summary>
        /// Gets or sets the port number that the application is listening to.
        /// </summary>
        public int ListeningPort
        {
            get { return m_Application.ListeningPort; }
            set
            {
                m_Application.ListeningPort = value;
                m_Dirty |= ChangeFlags.ListeningPort;
            }
        }

        /// <summary>
        /// Gets or sets the notification event mask.
        /// </summary>
        public int NotificationMask
        {
            get { return m_Application.NotificationMask; }
            set
            {
                m_Application.NotificationMask = value;
                m_Dirty |= ChangeFlags.NotificationMask;
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating if the application has subscribed to any notification.
        /// </summary>
        public bool EnableSubscription
        {
            get { return m_Application.EnableSubscription; }
            set
            {
                m_Application.EnableSubscription = value;
                m_Dirty |= ChangeFlags.EnableSubscription;
            }
        }

        /// <summary>
        /// Gets or sets the notification protocol.
        /// </summary>
        public int NotificationProtocol
        {
            get { return m_Application.NotificationProtocol; }
            set
            {
                m_Application.NotificationProtocol = value;
                m_Dirty |= ChangeFlags.NotificationProtocol;
            }
        }

        /// <summary>
        /// Gets or sets the notification endpoint for the primary notification channel.
        /// </summary>
        public string NotificationEndpoint
        {
            get { return m_Application.NotificationEndpoint; }
            set
            {
                m_Application.NotificationEndpoint = value;
                m_Dirty |= ChangeFlags.NotificationEndpoint;
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating if custom system configuration is enabled for a notification channel.
        /// </summary>
        public bool NotificationCustomConfigEnabled
        {
            get { return m_Application.NotificationCustomConfigEnabled; }
            set
            {
                m_Application.NotificationCustomConfigEnabled = value;
                m_Dirty |= ChangeFlags.NotificationCustomConfigEnabled;
            }
        }


        /// <summary>
        /// Gets or sets the Notification Delivery Type. AfterCommit = 0 or OutOfBand = 1.
        /// </summary>
        public int NotificationDeliveryType
        {
            get { return m_Application.NotificationDeliveryType; }
            set
            {
                m_Application.NotificationDeliveryType = value;
                m_Dirty |= ChangeFlags.NotificationDeliveryType;
            }
        }

        /// <summary>
        /// Gets or sets the Licensing Type. Pooled = 0, Direct = 1, or Subtracted = 2.
        /// </summary>
        public int LicensingType
        {
            get { return m_Application.LicensingType; }
            set
            {
                // The flag is set before the value, the reverse of the other setters. The order
                // has no effect because nothing reads either one in between.
                m_Dirty |= ChangeFlags.LicensingType;
                m_Application.LicensingType = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of database resource licenses to be
        /// allocated to this application. Note that this abandons the previously
        /// allocated databases if any, which are thus returned to the pool.
        /// Reset it to zero (0) to release all acquired databases.
        /// </summary>
        public int Databases
        {
            // Reads PooledResources under the Databases key. An absent entry reads as 0.
            get { return GetAllocatedResource(WellKnownResourceType.Databases); }
            // Overwrites the count for this key rather than adding to it. It marks the whole
            // pooled-resource set dirty, so Update sends every entry, not just this one. Setting 0
            // keeps a zero entry in the dictionary rather than removing it.
            set { AllocateResource(WellKnownResourceType.Databases, value); }
        }

        /// <summary>
        /// Gets or sets the number of concurrent-use licenses allocated to this
        /// application. Note that this abandons the previously allocated users
        /// if any, which are thus returned to the pool. Reset it to zero (0) to
        /// release all acquired users. Also see licensing type
        /// </summary>
        public int FullUsers
        {
            // Uses the same storage and rules as Databases, only under a different resource key.
            // The same holds for the other allocation properties below.
            get { return GetAllocatedResource(WellKnownResourceType.FullConcurrentUsers); }
            set { AllocateResource(WellKnownResourceType.FullConcurrentUsers, value); }
        }

        /// <summary>
        /// Gets or sets the number of retrieval-use licenses allocated to this
        /// application. Note that this abandons the previously allocated users
        /// if any, which are thus returned to the pool. Reset it to zero (0) to
        /// release all acquired users. Also see licensing type
        /// </summary>
        public int RetrievalUsers
        {
            get { return GetAllocatedResource(WellKnownResourceType.RetrievalConcurrentUsers); }
            set { AllocateResource(WellKnownResourceType.RetrievalConcurrentUsers, value); }
        }

        /// <summary>
        /// Gets or sets the number of Public Portal user licenses allocated to this
        /// application. Which are thus returned to the pool. Reset it to zero (0) to
        /// release all acquired users.
        /// </summary>
        public int PublicPortalUsers
        {
            get { return GetAllocatedResource(WellKnownResourceType.PublicPortalUsers); }
            set { AllocateResource(WellKnownResourceType.PublicPortalUsers, value); }
        }

        /// <summary>
        /// Gets or sets the number of Public Portal uni-processor computer licenses allocated to this
        /// application. Which are thus returned to the pool. Reset it to zero (0) to                                              
        /// release all acquired licenses.
        /// </summary>
        public int PublicPortalCpus
        {
            get { return GetAllocatedResource(WellKnownResourceType.PublicPortalCpus); }
            set { AllocateResource(WellKnownResourceType.PublicPortalCpus, value); }
        }

        /// <summary>
        /// Gets or sets the number of Public Portal dual-processor computer licenses allocated to this
        /// application. Which are thus returned to the pool. Reset it to zero (0) to                                              
        /// release all acquired licenses.
        /// </summary>
        public int PublicPortalDualCpus
        {
            get { return GetAllocatedResource(WellKnownResourceType.PublicPortalDualCpus); }
            set { AllocateResource(WellKnownResourceType.PublicPortalDualCpus, value); }
        }

        /// <summary>
        /// Gets or sets the number of Public Portal multi-processor computer licenses allocated to this
        /// application. Which are thus returned to the pool. Reset it to zero (0) to                                              
        /// release all acquired licenses.
        /// </summary>
        public int PublicPortalMultiCpus
        {
            get { return GetAllocatedResource(WellKnownResourceType.PublicPortalMultiCpus); }
            set { AllocateResource(WellKnownResourceType.PublicPortalMultiCpus, value); }
        }
        
        /// <summary>
        /// Gets or sets the number of Agenda Manager licenses allocated to this
        /// application.
        /// </summary>
        public int AgendaManagerProfiles
        {
            get { return GetAllocatedResource(WellKnownResourceType.AgendaManagerProfiles); }
            set { AllocateResource(WellKnownResourceType.AgendaManagerProfiles, value); }
        }

        /// <summary>
        /// Gets or sets the number of Security Profiles licenses allocated to this
        /// application.
        /// </summary>
        public int SecurityProfiles
        {
            get { return GetAllocatedResource(WellKnownResourceType.SecurityProfiles); }
            set { AllocateResource(WellKnownResourceType.SecurityProfiles, value); }
        }

        /// <summary>
        /// Gets or sets the version string of the application.
        /// </summary>
        public Version Version
        {
            get { return m_Application.Version; }
            set
            {
                m_Application.Version = value;
                m_Dirty |= ChangeFlags.Version;
            }
        }

        /// <summary>
        /// Gets the list of instance-based feature names for which the application
        /// can take licensed instances.
        /// </summary>
        public IEnumerable<string> InstanceFeatures => m_Application.InstanceFeatures;

        /// <summary>
        /// Gets the collection of currently allocated resources by this application, where the key
        /// is the resource type UUID and the value is the allocated resource unit count.
        /// </summary>
        public IEnumerable<KeyValuePair<Guid, int>> PooledResources => m_Application.PooledResources;

        /// <summary>
        /// Gets the collection of currently held named-user licenses, where the key
        /// is the named-user license UUID and the value is a hash value computed from
        /// named user details.
        /// </summary>
        public IEnumerable<KeyValuePair<Guid, int>> NamedUserLicenses => m_Application.NamedUserLicenses;

        /// <summary>
        /// Gets the collection of Public Portal seat counts, where the key is the number of unique seats limit and the value is the max simultaneous logins limit. Zero represents unlimited.
        /// </summary>
        public IEnumerable<KeyValuePair<int, int>> PublicPortalBlocks => m_Application.PublicPortalBlocks;

        /// <summary>
        /// Gets the collection of keyed concurrent license key UUIDs and respective block sizes.
        /// </summary>
        public IEnumerable<KeyValuePair<Guid, int>> KeyedConcurrentLicenses => m_Application.KeyedConcurrentLicenses;

        #endregion


        #region Constructor

        /// <summary>
        /// Constructs an application on a database with the specified application parameters.
        /// </summary>
        /// <param name="database">The database to which the application blongs.</param>
        /// <param name="application">The application details.</param>
        internal Application(Database database, LicenseManagerService.Application application)
        {
            // The dirty mask starts at 0, so an application built from server data has no pending
            // changes until a setter or one of the Set methods runs.
            m_Database = database;
            m_Application = application;
        }

        /// <summary>
        /// Creates a new application that would register into the specified database,
        /// as a child of the specified application limit.
        /// </summary>
        /// <param name="database">The database to which the application blongs.</param>
        /// <param name="limit">The specified <see cref="ApplicationLimit"/>.</param>
        /// <returns>The created <see cref="Application"/>.</returns>
        public static Application Create(Database database, ApplicationLimit limit)
        {
            // The limit's Uuid becomes the LicenseBlockUuid of the new application.
            return Create(database, limit.Uuid);
        }

        /// <summary>
        /// Creates a new application that would register into the specified database,
        /// as a child of the specified application limit.
        /// </summary>
        /// <param name="database">The database to which the application blongs.</param>
        /// <param name="ApplicationLimitUuid">The UUID of the application limit to which this application would belong.</param>
        /// <returns>The created <see cref="Application"/>.</returns>
        public static Application Create(Database database, Guid ApplicationLimitUuid)
        {
            // Every collection starts empty rather than null. This lets the getters,
            // GetAllocatedResource, AllocateResource and Update's dictionaries work before
            // Register.
            var appDetails = new LicenseManagerService.Application
            {
                LicenseBlockUuid = ApplicationLimitUuid,
                InstanceFeatures = new List<string>().ToArray(),
                NamedUserLicenses = new Dictionary<Guid, int>(),
                PooledResources = new Dictionary<Guid, int>(),
                PublicPortalBlocks = new Dictionary<int, int>(),
                KeyedConcurrentLicenses = new Dictionary<Guid, int>()
            };

            return new Application(database, appDetails);
        }

        #endregion

        #region Public helper methods

        /// <summary>
        /// Registers the application into its database.
        /// </summary>
        /// <returns></returns>
        public int Register()
        {
            try
            {
                // Register sends the whole m_Application, not only dirty fields, so every value
                // set before registering goes to the server.
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/application/register", null, true);
                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, m_Application, null))
                {
                    // The server's reply replaces the local details wholesale, so any value the
                    // server assigns or changes is what this object holds from here on.
                    m_Application = WebUtils.DeserializeFromStream<LicenseManagerService.Application>(response.GetResponseStream());

                    // The flags are cleared because the local state now is the server's reply.
                    // They are cleared only after the reply is parsed, so a failed call leaves
                    // them set.
                    m_Dirty = 0;
                    // Always 0 when it returns. Failures surface as the exception from
                    // ConvertLMException, not as a return code.
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // Every exception in the try block, whether local or from the request, is rethrown
                // in the form produced by Utils.ConvertLMException. The other server methods here
                // do the same.
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Unregisters the application.
        /// </summary>
        /// <returns></returns>
        public int Unregister()
        {
            try
            {
                var nvc = new System.Collections.Specialized.NameValueCollection();
                nvc["uuid"] = m_Application.ApplicationUuid.ToString();
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/application/unregister", nvc, true);

                using (var response = WebUtils.SendRequest("DELETE", uriBuilder.Uri, null, null))
                {
                    // A non-success status that reaches this point returns -1 instead of throwing.
                    // Local state, including m_Dirty and ApplicationUuid, is left as it was.
                    if (!WebUtils.IsSuccessStatusCode(response.StatusCode))
                        return -1;

                    return 0;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Modifies certain configuration of the application.
        /// Only dirty fields are modified.
        /// This method re-validates the underlying master license block and returns the
        /// number of items that used to be allocated for this application but are now revoked
        /// from the master license block.
        /// </summary>
        /// <returns>
        /// The number of items that used to be allocated for this application but are now revoked
        /// from the master license block.
        /// </returns>
        public int Update()
        {
            try
            {
                // Only ApplicationUuid is always set. Every other field is copied only when its
                // bit is set, so unchanged fields stay at the helper's defaults.
                var helper = new ApplicationUpdateHelper();

                helper.ApplicationUuid = m_Application.ApplicationUuid;
                if ((m_Dirty & ChangeFlags.Comments) != 0)
                    helper.Comments = m_Application.Comments;
                if ((m_Dirty & ChangeFlags.HostID) != 0)
                    helper.HostID = m_Application.HostID;
                if ((m_Dirty & ChangeFlags.InstanceFeatures) != 0)
                    helper.InstanceFeatures = m_Application.InstanceFeatures;
                if ((m_Dirty & ChangeFlags.ListeningPort) != 0)
                    helper.ListeningPort = m_Application.ListeningPort;
                if ((m_Dirty & ChangeFlags.KeyedConcurrentLicenses) != 0)
                    helper.KeyedConcurrentLicenses = m_Application.KeyedConcurrentLicenses;
                if ((m_Dirty & ChangeFlags.NamedUserLicenses) != 0)
                    helper.NamedUserLicenses = m_Application.NamedUserLicenses;
                // One bit covers all allocations, so the full dictionary is sent even when a
                // single resource count changed.
                if ((m_Dirty & ChangeFlags.PooledResources) != 0)
                    helper.PooledResources = m_Application.PooledResources;
                if ((m_Dirty & ChangeFlags.PublicPortalBlocks) != 0)
                    helper.PublicPortalBlocks = m_Application.PublicPortalBlocks;
                if ((m_Dirty & ChangeFlags.Version) != 0)
                    helper.Version = m_Application.Version;
                if ((m_Dirty & ChangeFlags.NotificationMask) != 0)
                    helper.NotificationMask = m_Application.NotificationMask;
                if ((m_Dirty & ChangeFlags.EnableSubscription) != 0)
                    helper.EnableSubscription = m_Application.EnableSubscription;
                if ((m_Dirty & ChangeFlags.NotificationProtocol) != 0)
                    helper.NotificationProtocol = m_Application.NotificationProtocol;
                if ((m_Dirty & ChangeFlags.NotificationEndpoint) != 0)
                    helper.NotificationEndpoint = m_Application.NotificationEndpoint;
                if ((m_Dirty & ChangeFlags.NotificationCustomConfigEnabled) != 0)
                    helper.NotificationCustomConfigEnabled = m_Application.NotificationCustomConfigEnabled;
                if ((m_Dirty & ChangeFlags.NotificationDeliveryType) != 0)
                    helper.NotificationDeliveryType = m_Application.NotificationDeliveryType;
                if ((m_Dirty & ChangeFlags.LicensingType) != 0)
                    helper.LicensingType = m_Application.LicensingType;

                var nvc = new System.Collections.Specialized.NameValueCollection();
                nvc["uuid"] = helper.ApplicationUuid.ToString();
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/application/update", nvc, true);

                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, helper, null))
                {
                    // The int reply is passed straight to the caller. Unlike Register,
                    // m_Application is not refreshed from the server here.
                    var ret = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    // Cleared only after a parsed reply. If the request or parsing throws, the
                    // flags stay set and a later Update resends the same fields.
                    m_Dirty = 0;
                    return ret;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Takes a license for this application. Changes to the application take effect only
        /// when this method took a license with an ACK reply from the underlying license block.
        /// </summary>
        /// <param name="ver">The version of the application for which to get the instance license.
        /// Typically the version of the application's assembly.</param>
        /// <param name="licenseType">The type of licensing services. Either full or retrieval.</param>
        /// <returns></returns>
        public byte[] GetLicense(Version ver, LicenseType licenseType)
        {
            try
            {
                // The request carries exactly one instance, keyed by this application's UUID with
                // the given version. NonInstances is null.
                var Instances = new Dictionary<Guid, Version> { { m_Application.ApplicationUuid, ver } };
                var getLicenseArgs = new GetLicenseArgs
                {
                    Instances = Instances,
                    NonInstances = null,
                    LicenseType = (int)licenseType
                };

                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/license/getlicense", null, true);

                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, getLicenseArgs, null))
                {
                    // The reply is returned as raw bytes, with no local interpretation.
                    return WebUtils.DeserializeFromStream<byte[]>(response.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Returns the <see cref="Host"/> object of the host on which this application is registered.
        /// </summary>
        /// <returns></returns>
        public Host GetHost()
        {
            try
            {
                // Looks up the locally held HostID. That may be a value that was set but not yet
                // sent by Update.
                return m_Database.GetHost(m_Application.HostID);
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Returns the <see cref="ApplicationLimit"/> object from which this application is derived.
        /// </summary>
        /// <returns></returns>
        public ApplicationLimit GetSourceLimit()
        {
            try
            {
                // Resolves the limit by the LicenseBlockUuid given at Create or returned by the
                // server.
                return m_Database.GetApplicationLimitByUuid(m_Application.LicenseBlockUuid);
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Returns the list of access control entries actually applied to this application.
        /// </summary>
        /// <returns></returns>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                var nvc = new System.Collections.Specialized.NameValueCollection();
                nvc["uuid"] = m_Application.ApplicationUuid.ToString();
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/application/lookupaces", nvc, true);

                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, null, null))
                {
                    var aces = WebUtils.DeserializeFromStream<List<Obnevio.LicenseManager.LMO.LicenseManagerService.AccessControlEntry>>(response.GetResponseStream());
                    var acesList = new List<AccessControlEntry>();
                    foreach (var ace in aces)
                    {
                        // Each service entry is wrapped in the public AccessControlEntry type, in
                        // the order the server returned them.
                        acesList.Add(new AccessControlEntry(ace));
                    }
                    return acesList;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Sets the access control entries of this application.
        /// </summary>
        /// <param name="aces">The access control entries to apply.</param>
        /// <returns>The number of changes applied (removed both from the previous set and the new set).</returns>
        public int SetACEs(List<AccessControlEntry> aces)
        {
            try
            {
                // One slot per entry, in the same order as the list. An empty list sends an empty
                // array.
                var aceList = new Obnevio.LicenseManager.LMO.LicenseManagerService.AccessControlEntry[aces.Count];
                for (int i = 0; i < aces.Count; i++)
                {
                    aceList[i] = aces[i].ACE;
                }

                var nvc = new System.Collections.Specialized.NameValueCollection();
                nvc["uuid"] = m_Application.ApplicationUuid.ToString();
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/application/setaces", nvc, true);
                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, aceList, null))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        #endregion

        #region More public helper methods

        /// <summary>
        /// Returns the allocated value for the resource specified by the key.
        /// </summary>
        /// <param name="key">The key of the resource.</param>
        /// <returns></returns>
        public int GetAllocatedResource(Guid key)
        {
            // An absent key reads as 0, the same as an explicit zero allocation, so callers cannot
            // tell the two apart.
            if (!m_Application.PooledResources.ContainsKey(key))
            {
                return 0;
            }

            return m_Application.PooledResources[key];
        }

        /// <summary>
        /// Allocates the specified amount for the resource specified by the key.
        /// </summary>
        /// <param name="key">The key of the resource to allocate.</param>
        /// <param name="value">The amount of resource to allocate.</param>
        public void AllocateResource(Guid key, int value)
        {
            // The indexer adds or overwrites, so repeated calls keep the last value. No range
            // check is made here, so any int is stored as given.
            m_Application.PooledResources[key] = value;
            m_Dirty |= ChangeFlags.PooledResources;
        }

        /// <summary>
        /// Sets the <see cref="PooledResources"/>.
        /// </summary>
        /// <param name="resources">A dictionary that represents resources to set.</param>
        public void SetResources(IEnumerable<KeyValuePair<Guid, int>> resources)
        {
            // ToDictionary copies the entries, so later changes to the caller's collection are not
            // seen. A duplicate key throws ArgumentException before the assignment, leaving the
            // current resources and the flag unchanged.
            m_Application.PooledResources = resources.ToDictionary(x => x.Key, x => x.Value);
            m_Dirty |= ChangeFlags.PooledResources;
        }

        /// <summary>
        /// Sets the <see cref="NamedUserLicenses"/>.
        /// </summary>
        /// <param name="licenses">A dictionary that represents resources to set.</param>
        public void SetLicenses(IEnumerable<KeyValuePair<Guid, int>> licenses)
        {
            // Replaces the whole set under the same rules as SetResources. A duplicate key throws
            // before anything changes.
            m_Application.NamedUserLicenses = licenses.ToDictionary(x => x.Key, x => x.Value);
            m_Dirty |= ChangeFlags.NamedUserLicenses;
        }

        /// <summary>
        /// Sets the <see cref="InstanceFeatures"/>.
        /// </summary>
        /// <param name="features">The collection of featuers.</param>
        public void SetFeatures(IEnumerable<string> features)
        {
            // ToArray takes a snapshot of the features. Duplicates are kept as given.
            m_Application.InstanceFeatures = features.ToArray();
            m_Dirty |= ChangeFlags.InstanceFeatures;
        }

        /// <summary>
        /// Sets the <see cref="PublicPortalBlocks"/>.
        /// </summary>
        /// <param name="blocks">The collection of blocks to set.</param>
        public void SetPublicPortalBlocks(IEnumerable<KeyValuePair<int, int>> blocks)
        {
            // Replaces all blocks. A duplicate seat-limit key throws before anything changes.
            m_Application.PublicPortalBlocks = blocks.ToDictionary(x => x.Key, x => x.Value);
            m_Dirty |= ChangeFlags.PublicPortalBlocks;
        }

        /// <summary>
        /// Sets the <see cref="KeyedConcurrentLicenses"/>
        /// </summary>
        /// <param name="keyedLicenses">The collection of keyed licenses to set.</param>
        public void SetKeyedConcurrentLicenses(IEnumerable<KeyValuePair<Guid, int>> keyedLicenses)
        {
            // Replaces all keyed licenses. A duplicate key throws before anything changes.
            m_Application.KeyedConcurrentLicenses = keyedLicenses.ToDictionary(x => x.Key, x => x.Value);
            m_Dirty |= ChangeFlags.KeyedConcurrentLicenses;
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an application limit object.
    /// </summary>
    public class ApplicationLimit
    {
        /// <summary>
        /// Used only by GetLicense, to build the request URI against this limit's license database.
        /// </summary>
        private Database m_Database = null;
        private Obnevio.LicenseManager.LMO.LicenseManagerService.ApplicationLimit m_ApplicationLimit = null;
        private SubscriptionProtocol[] m_SubscriptionProtocols = null;
        /// <summary>
        /// limit.SubscriptionProtocols must be non-null, because its Length is read directly. Each
        /// protocol is wrapped once here, so SubscriptionProtocols returns the same wrapper array
        /// on every call.
        /// </summary>
        internal ApplicationLimit(LicenseManagerService.ApplicationLimit limit, Database database)
        {
            m_ApplicationLimit = limit;
            m_Database = database;
            m_SubscriptionProtocols
              = new SubscriptionProtocol[limit.SubscriptionProtocols.Length];
            for (int i = 0; i < limit.SubscriptionProtocols.Length; i++)
            {
                m_SubscriptionProtocols[i]
                  = new SubscriptionProtocol(limit.SubscriptionProtocols[i]);
            }
        }

        /// <summary>
        /// Indicates whether the application limit can be applied to the target application version.
        /// </summary>
        /// <param name="ver">Application version.</param>
        public bool CanLicenseVersion(Version ver)
        {
            // An exact Version takes precedence: when it is set, MinimumVersion and MaximumVersion
            // are ignored. A version string that System.Version cannot parse throws here instead
            // of returning false.
            if (!string.IsNullOrEmpty(this.m_ApplicationLimit.Version))
            {
                Version v = new Version(this.m_ApplicationLimit.Version);
                return ver == v;
            }
            else
            {
                Version minVersion;
                Version maxVersion;

                // With no minimum, the lower bound is 1.0, so 0.9 is rejected even when no minimum
                // was configured.
                if (string.IsNullOrEmpty(this.m_ApplicationLimit.MinimumVersion))
                {
                    minVersion = new Version(1, 0);
                }
                else
                {
                    minVersion = new Version(this.m_ApplicationLimit.MinimumVersion);
                }

                if (string.IsNullOrEmpty(this.m_ApplicationLimit.MaximumVersion))
                {
                    // With no maximum, the upper bound is 999.999. Since its build and revision
                    // are -1, 999.999.1 compares above it and is rejected, as is 1000.0.
                    maxVersion = new Version(999, 999);
                }
                else
                {
                    maxVersion = new Version(this.m_ApplicationLimit.MaximumVersion);
                }

                // Both bounds are inclusive. With minimum "2.0" and maximum "3.0", both 2.0 and
                // 3.0 pass, but 3.0.1 fails because the bound's missing build (-1) sorts below 1.
                // A null ver fails both comparisons.
                return minVersion <= ver && ver <= maxVersion;
            }
        }


        /// <summary>
        /// Generates license data the application limit object.
        /// </summary>
        /// <param name="ver">The version this license should be generated for.</param>
        /// <param name="licenseType">The license type to generate.</param>
        public Byte[] GetLicense(Version ver, LicenseType licenseType)
        {
            // Every failure here, including one during deserialization, is rethrown through
            // Utils.ConvertLMException, so callers see what that returns rather than the raw
            // exception.
            try
            {
                // The request names exactly one non-instance license: this limit's Uuid, paired
                // with the requested version.
                Dictionary<Guid, Version> nonInstances = new Dictionary<Guid, Version>()
                {
                   {
                        this.m_ApplicationLimit.Uuid, ver
                   }
                };
                // LicenseType is sent as its integer value, so renumbering that enum changes which
                // license type the server is asked for.
                var args = new GetLicenseArgs()
                {
                    LicenseType = (int)licenseType,
                    Instances = null,
                    NonInstances = nonInstances,
                };

                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/license/getlicense", null, true);
                // The response is disposed once the body has been read into the returned byte
                // array.
                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, args))
                {
                    return WebUtils.DeserializeFromStream<byte[]>(response.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets the ID of this application limit.
        /// </summary>
        public int ProductID
        {
            get
            {
                return this.m_ApplicationLimit.ProductID;
            }
        }

        /// <summary>
        /// Gets the name of the limit.
        /// </summary>
        public string Name
        {
            get
            {
                return this.m_ApplicationLimit.Name;
            }
        }

        /// <summary>
        /// Gets the UUID of the limit.
        /// </summary>
        public Guid Uuid
        {
            get
            {
                return this.m_ApplicationLimit.Uuid;
            }
        }

        /// <summary>
        /// Gets the exact version this limit allows.
        /// </summary>
        public string Version
        {
            get
            {
                return this.m_ApplicationLimit.Version;
            }
        }

        /// <summary>
        /// Gets the minimum version this limit allows.
        /// </summary>
        public string MinimumVersion
        {
            get
            {
                return this.m_ApplicationLimit.MinimumVersion;
            }
        }

        /// <summary>
        /// Gets the maximum version this limit allows
        /// </summary>
        public string MaximumVersion
        {
            get
            {
                return this.m_ApplicationLimit.MaximumVersion;
            }
        }

        /// <summary>
        /// Gets the serial number of this application limit.
        /// </summary>
        public string Serial
        {
            get
            {
                return this.m_ApplicationLimit.Serial;
            }
        }

        /// <summary>
        /// Gets the expiration date of this application limit.
        /// </summary>
        public DateTime? Expiration
        {
            get
            {
                return this.m_ApplicationLimit.Expiration;
            }
        }

        /// <summary>
        /// Gets the page limit of this application limit.
        /// </summary>
        public int? PageLimit
        {
            get
            {
                return this.m_ApplicationLimit.PageLimit;
            }
        }

        /// <summary>
        /// Gets the number of instances purchased by this limit.
        /// </summary>
        public int? Instances
        {
            get
            {
                return this.m_ApplicationLimit.Instances;
            }
        }

        /// <summary>
        /// Gets the number of databases purchased by this limit.
        /// </summary>
        public int? Databases
        {
            get
            {
                // Every resource-count property from here on reads PooledResources through
                // GetLimit. A count is therefore null when the resource has no entry, not zero.
                return this.GetLimit(WellKnownResourceType.Databases);
            }
        }


        /// <summary>
        /// Gets the number of full concurrent users purchased by this limit.
        /// </summary>
        public int? FullUsers
        {
            get
            {
                return this.GetLimit(WellKnownResourceType.FullConcurrentUsers);
            }
        }

        /// <summary>
        /// Gets the number of retrieval concurrent users purchased by this limit.
        /// </summary>
        public int? RetrievalUsers
        {
            get
            {
                return this.GetLimit(WellKnownResourceType.RetrievalConcurrentUsers);
            }
        }

        /// <summary>
        /// Gets the number of single CPU machines purchased by this limit.
        /// </summary>
        public int? PublicPortalCpus
        {
            get
            {
                return this.GetLimit(WellKnownResourceType.PublicPortalCpus);
            }
        }

        /// <summary>
        /// Gets the number of dual CPU machines purchased by this limit.
        /// </summary>
        public int? PublicPortalDualCpus
        {
            get
            {
                return this.GetLimit(WellKnownResourceType.PublicPortalDualCpus);
            }
        }

        /// <summary>
        /// Gets the number of multi-CPU machines purchased by this limit.
        /// </summary>
        public int? PublicPortalMultiCpus
        {
            get
            {
                return this.GetLimit(WellKnownResourceType.PublicPortalMultiCpus);
            }
        }

        /// <summary>
        /// Gets the number of named authenticated users purchased by this limit.
        /// </summary>
        public int? PublicPortalUsers
        {
            get
            {
                return this.GetLimit(WellKnownResourceType.PublicPortalUsers);
            }
        }

        /// <summary>
        /// Gets the number of security profiles purchased by this limit.
        /// </summary>
        public int? SecurityProfiles
        {
            get
            {
                return this.GetLimit(WellKnownResourceType.SecurityProfiles);
            }
        }

        /// <summary>
        /// Gets the number of agenda manager profiles purchased by this limit.
        /// </summary>
        public int? AgendaManagerProfiles
        {
            get
            {
                return this.GetLimit(WellKnownResourceType.AgendaManagerProfiles);
            }
        }

        /// <summary>
        /// Gets the list of pooled resources this limit provides access to.
        /// </summary>
        public Dictionary<Guid, int> PooledResources
        {
            get
            {
                // This returns the underlying dictionary itself, so changes made through it alter
                // this limit's data for GetLimit and every count property.
                return this.m_ApplicationLimit.PooledResources;
            }
        }

        public bool RequiresConn
        {
            get
            {
                return m_ApplicationLimit.RequiresConn;
            }
        }

        public bool AcceptConns
        {
            get
            {
                return m_ApplicationLimit.AcceptConns;
            }
        }

        public bool RequiresFingerprint
        {
            get
            {
                return m_ApplicationLimit.RequiresFingerprint;
            }
        }

        /// <summary>
        /// Gets whether or not the serial this application limit belongs to needs to be unique across all applications.
        /// </summary>
        public bool RequiresUniqueSerial
        {
            get
            {
                return m_ApplicationLimit.RequiresUniqueSerial;
            }
        }

        /// <summary>
        /// Gets whether or not this application skips registration.
        /// </summary>
        public bool NoRegistration
        {
            get
            {
                return m_ApplicationLimit.NoRegistration;
            }
        }

        /// <summary>
        /// Gets whether or not this application tallies features.
        /// </summary>
        public bool TallyFeatures
        {
            get
            {
                return m_ApplicationLimit.TallyFeatures;
            }
        }

        /// <summary>
        /// Gets whether or not this application does not require named users for this limit to work.
        /// </summary>
        public bool NoNamedUsers
        {
            get
            {
                return m_ApplicationLimit.NoNamedUsers;
            }
        }

        /// <summary>
        /// Gets whether folder and content submitter users are allowed to use this application.
        /// </summary>
        public bool AllowSubmitterUsers
        {
            get
            {
                return m_ApplicationLimit.AllowSubmitterUsers;
            }
        }
        
        /// <summary>
        /// Gets whether repository named users for this limit are allowed.
        /// </summary>
        public bool AllowRepositoryNamedUsers
        {
            get
            {
                return m_ApplicationLimit.AllowRepositoryNamedUsers;
            }
        }

        /// <summary>
        /// Gets whether or not to allow multiple public portal blocks.
        /// </summary>
        public bool AllowMultiplePublicPortalBlocks
        {
            get
            {
                return m_ApplicationLimit.AllowMultiplePublicPortalBlocks;
            }
        }

        /// <summary>
        /// Gets whether the concurrent limit can be keyed with product names.
        /// </summary>
        public bool AllowKeyedConcurrentLicenses
        {
            get
            {
                return m_ApplicationLimit.AllowKeyedConcurrentLicenses;
            }
        }

        /// <summary>
        /// Gets whether the .lfl license is allowed.
        /// </summary>
        public bool AllowfLfLic
        {
            get
            {
                return m_ApplicationLimit.AllowLfLic;
            }
        }

        /// <summary>
        /// Gets whether the .LFLicX license is allowed.
        /// </summary>
        public bool AllowLfLicx
        {
            get
            {
                return m_ApplicationLimit.AllowLfLicx;
            }
        }

        /// <summary>
        /// Gets a list of available limit stack features associated with this limit.
        /// </summary>
        public Dictionary<string, int?> Features
        {
            get
            {
                return m_ApplicationLimit.Features;
            }
        }

        /// <summary>
        /// Gets a dictionary of available bundles, with a key that identifies the BundleGroupKey,
        /// and a string array value to represent the BundleValue collection associated with
        /// the BundleRules under this ApplicationLimit.
        /// </summary>
        public Dictionary<string, string[]> Bundles
        {
            get
            {
                return m_ApplicationLimit.Bundles;
            }
        }

        /// <summary>
        /// A list of available add on library names.
        /// </summary>
        public string[] AddOns
        {
            get
            {
                return m_ApplicationLimit.AddOns;
            }
        }

        /// <summary>
        /// A list of available module library names.
        /// </summary>
        public string[] Modules
        {
            get
            {
                return m_ApplicationLimit.Modules;
            }
        }

        public SubscriptionProtocol[] SubscriptionProtocols
        {
            get
            {
                // The same array instance is returned each time, so replacing an element affects
                // later callers.
                return m_SubscriptionProtocols;
            }
        }

        /// <summary>
        /// Gets the license guids in this application limit.
        /// </summary>
        public Guid[] LicenseLinks
        {
            get
            {
                return m_ApplicationLimit.LicenseLinks;
            }
        }

        /// <summary>
        /// Gets the list of public portal blocks this limit provides access to.
        /// </summary>
        public Dictionary<int, int> PublicPortalBlocks
        {
            get
            {
                return this.m_ApplicationLimit.PublicPortalBlocks;
            }
        }

        /// <summary>
        /// Returns the limit available to this application.
        /// </summary>
        /// <param name="key">The ID of the limit to get.</param>
        public int? GetLimit(Guid key)
        {
            // Returns null when the key is absent and the stored value otherwise, so a stored 0
            // stays distinguishable from "not provided". PooledResources must be non-null.
            int? lmt = null;
            if (this.m_ApplicationLimit.PooledResources.ContainsKey(key))
            {
                lmt = this.m_ApplicationLimit.PooledResources[key];
            }
            return lmt;
        }
    }
}

using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Specifies resource limits mapped by LicenseBlock which contains the limits. A container is a group of resources tracked by License Manager, which the Obnevio Cloud server uses to track the resource consumption for an account.
    /// </summary>
    public class ContainerLimits
    {
        /// <summary>
        /// Keyed by license block UUID. The Guid.Empty key holds the global limits.
        /// </summary>
        private LicenseBlockMap m_LicenseBlockMap;
        private int m_ContainerID;

        /// <summary>
        /// Specifies resource limits for this container mapped by LicenseBlock. 
        /// </summary>
        public LicenseBlockMap LicenseBlockMap { get { return m_LicenseBlockMap; } }

        /// <summary>
        /// Specifies the ID of this container.
        /// </summary>
        public int ContainerID { get { return m_ContainerID; } }

        internal ContainerLimits(LicenseManagerService.ContainerLimits containerLimits)
        {
            m_LicenseBlockMap = new LicenseBlockMap(containerLimits.Limits);
            m_ContainerID = containerLimits.ContainerID;
        }
    }


    /// <summary>
    /// Maps UUID of a LicenseBlock to a ResourceMap
    /// </summary>
    public class LicenseBlockMap : Dictionary<Guid, ResourceMap>
    {
        /// <summary>
        /// Create an instance of LicenseBlockMap.
        /// </summary>
        public LicenseBlockMap()
        {
        }

        /// <summary>
        /// A null map from the server produces an empty map instead of failing.
        /// </summary>
        internal LicenseBlockMap(Dictionary<Guid, Dictionary<Guid, int>> map)
        {
            if (map == null) return;

            foreach (var item in map)
            {
                // Duplicate keys cannot occur here because the source is itself a dictionary. The
                // indexer also overwrites instead of throwing.
                this[item.Key] = new ResourceMap(item.Value);
            }
        }

        internal Dictionary<Guid, Dictionary<Guid, int>> ToLMMap()
        {
            // Builds the service-side nested dictionary, including the Guid.Empty global entry if
            // one is present.
            var map = new Dictionary<Guid, Dictionary<Guid, int>>();
            foreach (var item in this)
            {
                map[item.Key] = item.Value;
            }

            return map;
        }

        /// <summary>
        /// Gets the default limits for global Named User licenses in the container.
        /// </summary>
        /// <returns>The default limits for global Named User licenses in the container.</returns>
        public ResourceMap GetGlobalResources()
        {
            // Returns null when no global entry exists. Callers must handle that case instead of
            // expecting an empty map.
            if (ContainsKey(Guid.Empty)) return this[Guid.Empty];
            return null;
        }

        /// <summary>
        /// Sets the global resources.
        /// </summary>
        /// <param name="resourceMap">The resource map.</param>
        public void SetGlobalResources(ResourceMap resourceMap)
        {
            // Overwrites any existing global entry. A null resourceMap is stored as is.
            this[Guid.Empty] = resourceMap;
        }

        /// <summary>
        /// Gets the maximum instance count of a resource associated with the UUID of a LicenseBlock.
        /// </summary>
        /// <param name="licenseBlockUuid"></param>
        /// <param name="resourceUuid"></param>
        /// <returns></returns>
        public int? GetInstanceLimit(Guid licenseBlockUuid, Guid resourceUuid)
        {
            // Returns null when either the block or the resource is absent, which keeps "no limit
            // entry" separate from a limit of 0.
            if (ContainsKey(licenseBlockUuid) && this[licenseBlockUuid].ContainsKey(resourceUuid))
            {
                return this[licenseBlockUuid][resourceUuid];
            }

            return null;
        }

        /// <summary>
        /// Get the ResourceMap that contains the resources in a LicenseBlock.
        /// </summary>
        /// <param name="licenseBlockUuid"></param>
        /// <returns></returns>
        public ResourceMap GetLicenseBlockResources(Guid licenseBlockUuid)
        {
            if (ContainsKey(licenseBlockUuid))
            {
                return this[licenseBlockUuid];
            }

            return null;
        }

        /// <summary>
        /// Gets the instance limits included in this set of resource limits. Instance resources are typically installed by administrators as part of a user-based subscription license (e.g. Named Users).
        /// </summary>
        /// <returns>A list of KeyValuePair containing the UUID of each instance LicenseBlock and the ResourceMap that contains the instance LicenseBlock resources.</returns>
        public List<KeyValuePair<Guid, ResourceMap>> GetInstanceLimits()
        {
            List<KeyValuePair<Guid, ResourceMap>> instanceLimits = new List<KeyValuePair<Guid, ResourceMap>>();

            // iterate through keys
            foreach (var key in Keys)
            {
                // add license block and resource map to list if the key is not an empty Guid (empty Guid = global limit)
                if (!key.Equals(Guid.Empty))
                {
                    // The order follows dictionary enumeration, not insertion or UUID order.
                    instanceLimits.Add(new KeyValuePair<Guid, ResourceMap>(key, GetLicenseBlockResources(key)));
                }
            }
            return instanceLimits;
        }
    }
}

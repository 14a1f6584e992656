using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a concurrent license associated with a particular product or group of products.
    /// </summary>
    public class KeyedConcurrentLicense
    {
        /// <summary>
        /// Every property reads straight through to this wrapped service object; nothing is copied
        /// at construction.
        /// </summary>
        private LicenseManagerService.KeyedConcurrentLicense m_KeyedConcurrentLicense;

        /// <summary>
        /// license is not null-checked here, and every property dereferences it, so a null argument
        /// fails on first property access.
        /// </summary>
        internal KeyedConcurrentLicense(LicenseManagerService.KeyedConcurrentLicense license)
        {
            this.m_KeyedConcurrentLicense = license;
        }

        /// <summary>
        /// Gets the number of full concurrent licenses in this concurrent license.
        /// </summary>
        public int FullLicenseCount
        {
            get
            {
                return m_KeyedConcurrentLicense.FullLicenseCount;
            }
        }

        /// <summary>
        /// Gets the UUID of the full concurrent license pooled resource.
        /// </summary>
        public Guid FullLicenseGuid
        {
            get
            {
                return m_KeyedConcurrentLicense.FullLicenseUuid;
            }
        }

        /// <summary>
        /// Gets the name of the licensed product.
        /// </summary>
        public string Key
        {
            get
            {
                return m_KeyedConcurrentLicense.Key;
            }
        }

        /// <summary>
        /// Gets the restrictions associated with this keyed concurrent license.
        /// </summary>
        public string[] Restrictions
        {
            get
            {
                // Returns the service object's array itself, which may be null. UserLicense, by
                // contrast, copies its restrictions into a non-null list.
                return m_KeyedConcurrentLicense.Restrictions;
            }
        }

        /// <summary>
        /// Gets the number of retrieval concurrent licenses in this concurrent license.
        /// </summary>
        public int RetrievalLicenseCount
        {
            get
            {
                return m_KeyedConcurrentLicense.RetrievalLicenseCount;
            }
        }

        /// <summary>
        /// Gets the UUID of the retrieval concurrent license pooled resource.
        /// </summary>
        public Guid RetrievalLicenseGuid
        {
            get
            {
                return m_KeyedConcurrentLicense.RetrievalLicenseUuid;
            }
        }

    }
}

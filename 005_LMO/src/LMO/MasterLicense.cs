/*
 * Presents a master license record from the license service as a read-only object. Most properties
 * return the wrapped record's values directly. The constructor converts application limits, keyed
 * concurrent licenses and user licenses into wrapper types once, and turns a null source
 * collection into an empty one. Named-user counts are looked up by license type Guid in
 * NamedUserLicenses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    public class MasterLicense
    {
        /// <summary>
        /// The wrapped service record. Every pass-through property reads from it on each access.
        /// </summary>
        private LicenseManagerService.MasterLicense m_MasterLicense;
        private Dictionary<Guid, ApplicationLimit> m_ApplicationLimits;
        private List<KeyedConcurrentLicense> m_KeyedConcurrentLicenses;
        private List<UserLicense> m_UserLicenses;

        public Guid SiteGuid
        {
            get { return m_MasterLicense.SiteGuid; }
        }

        public DateTime? Expiration
        {
            get { return m_MasterLicense.Expiration; }
        }

        public int LicenseFeaturesMask
        {
            get { return m_MasterLicense.LicenseFeaturesMask; }
        }

        public string HostID
        {
            get { return m_MasterLicense.HostID; }
        }

        public string HostFingerprint
        {
            get { return m_MasterLicense.HostFingerprint; }
        }

        public string EncryptedKey
        {
            get { return m_MasterLicense.EncryptedKey; }
        }

        public string User
        {
            get { return m_MasterLicense.User; }
        }

        public string Company
        {
            get { return m_MasterLicense.Company; }
        }

        public Guid[] LicenseTypeOrder
        {
            get { return m_MasterLicense.LicenseTypeOrder; }
        }

        /// <summary>
        /// Builds a new list on each call, so changes to the returned list do not reach the wrapped
        /// record. Most other collection properties hand out the wrapped instances themselves.
        /// </summary>
        public List<string> DomainNames
        {
            get { return m_MasterLicense.DomainNames.ToList(); }
        }

        public int MaximumDomainCount
        {
            get { return m_MasterLicense.MaximumDomainCount; }
        }

        public Dictionary<Guid, int> NamedUserLicenses
        {
            get { return m_MasterLicense.NamedUserLicenses; }
        }

        public Dictionary<Guid, string> UserLicenseNames
        {
            get { return m_MasterLicense.UserLicenseNames; }
        }

        public Dictionary<Guid, string[]> Restrictions
        {
            get { return m_MasterLicense.Restrictions; }
        }

        public List<UserLicense> UserLicenses
        {
            get { return m_UserLicenses; }
        }

        public Dictionary<Guid, ApplicationLimit> ApplicationLimits
        {
            get { return m_ApplicationLimits; }
        }

        /// <summary>
        /// Shortcut for GetNamedLicenseLimit with the Full license type. It is null when the record
        /// has no entry for that type.
        /// </summary>
        public int? FullNamedUsers
        {
            get { return GetNamedLicenseLimit(WellKnownLicenseType.Full); }
        }

        public int? RetrievalNamedUsers
        {
            get { return GetNamedLicenseLimit(WellKnownLicenseType.Retrieval); }
        }

        public int? RestrictedNamedUsers
        {
            get { return GetNamedLicenseLimit(WellKnownLicenseType.Restricted); }
        }

        public string[] Features
        {
            get { return m_MasterLicense.Features; }
        }

        public Dictionary<Guid, Dictionary<int, Guid>> PublicPortalBlockSizeToGuid
        {
            get { return m_MasterLicense.PublicPortalBlockSizeToGuidMap; }
        }

        public Dictionary<Guid, Dictionary<string, Guid>> TalliedFeatureNameToGuid
        {
            get { return m_MasterLicense.TalliedFeatureNameToGuidMap; }
        }

        public Dictionary<Guid, Dictionary<Guid, string>> TalliedFeatureGuidToName
        {
            get { return m_MasterLicense.TalliedFeatureGuidToNameMap; }
        }

        public List<KeyedConcurrentLicense> KeyedConcurrentLicenses
        {
            get { return m_KeyedConcurrentLicenses; }
        }

        /// <summary>
        /// database is used only to build the ApplicationLimit wrappers.
        /// </summary>
        internal MasterLicense(LicenseManagerService.MasterLicense masterLicense, Database database)
        {
            m_MasterLicense = masterLicense;

            m_ApplicationLimits = new Dictionary<Guid, ApplicationLimit>();
            if (masterLicense.ApplicationLimits != null)
            {
                foreach (KeyValuePair<Guid, LicenseManagerService.ApplicationLimit> kvp in masterLicense.ApplicationLimits)
                {
                    // Keys are copied unchanged, so ApplicationLimits is indexed by the same Guids
                    // as the service record.
                    m_ApplicationLimits[kvp.Key] = new ApplicationLimit(kvp.Value, database);
                }
            }

            m_KeyedConcurrentLicenses = new List<KeyedConcurrentLicense>();
            if (masterLicense.KeyedConcurrentLicenses != null)
            {
                foreach (LicenseManagerService.KeyedConcurrentLicense kcl in masterLicense.KeyedConcurrentLicenses)
                {
                    m_KeyedConcurrentLicenses.Add(new KeyedConcurrentLicense(kcl));
                }
            }

            // The empty list stands when the source is null. Otherwise it is replaced by one
            // wrapper per source entry, in source order.
            m_UserLicenses = new List<UserLicense>();
            if (masterLicense.UserLicenses != null)
            {
                m_UserLicenses = masterLicense.UserLicenses.Select(ul => { return new UserLicense(ul); }).ToList();
            }
        }

        /// <summary>
        /// Returns null when the key is absent, which keeps "no entry" apart from a limit of 0.
        /// Example: a map holding only the Full Guid with value 5 gives 5 for FullNamedUsers and
        /// null for RetrievalNamedUsers. NamedUserLicenses must be non-null.
        /// </summary>
        public int? GetNamedLicenseLimit(Guid key)
        {
            int? ret = null;
            if (m_MasterLicense.NamedUserLicenses.ContainsKey(key))
            {
                ret = m_MasterLicense.NamedUserLicenses[key];
            }
            return ret;
        }
    }
}

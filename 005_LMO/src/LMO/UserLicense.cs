using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a user license in the license manager.
    /// </summary>
    public class UserLicense
    {
        private LicenseManagerService.UserLicense m_UserLicense;
        private List<string> m_Restrictions;

        internal UserLicense(LicenseManagerService.UserLicense license)
        {
            m_UserLicense = license;
            // Null restrictions become an empty list, so Restrictions never returns null. ToList
            // copies the array, so editing the list leaves the service object untouched, while
            // edits persist on this instance.
            m_Restrictions = license.Restrictions == null ? new List<string>() : license.Restrictions.ToList();
        }

        /// <summary>
        /// Gets the UUID of the user license.
        /// </summary>
        public Guid Guid
        {
            get
            {
                return m_UserLicense.Guid;
            }
        }

        /// <summary>
        /// Gets the name of the user license.
        /// </summary>
        public string Name
        {
            get
            {
                return m_UserLicense.Name;
            }
        }

        /// <summary>
        /// Gets the quantity of instances offered in this license.
        /// </summary>
        private int Instances
        {
            get
            {
                return m_UserLicense.Instances;
            }
        }

        /// <summary>
        /// Gets the time at which this license expires.
        /// </summary>
        public DateTime? Expiration
        {
            get
            {
                return m_UserLicense.Expiration;
            }
        }

        /// <summary>
        /// Gets the restrictions of the user license.
        /// </summary>
        public List<string> Restrictions
        {
            get
            {
                return m_Restrictions;
            }
        }
    }
}

using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// The result of the licensing update operation.
    /// </summary>
    public class LicenseUpdateResult
    {
        /// <summary>
        /// Both values are plain settable fields with no initializer. They stay null until
        /// assigned, so callers must handle a null list or license.
        /// </summary>
        private List<LicenseUsageErrorInfo> m_LicenseUsageErrorList;
        private MasterLicense m_NewMasterLicense;

        /// <summary>
        /// List of license usage errors.
        /// </summary>
        public List<LicenseUsageErrorInfo> LicenseUsageErrorList
        {
            get
            {
                return m_LicenseUsageErrorList;
            }
            set
            {
                m_LicenseUsageErrorList = value;
            }
        }

        /// <summary>
        /// Newly obtained master license.
        /// </summary>
        public MasterLicense NewMasterLicense
        {
            get
            {
                return m_NewMasterLicense;
            }
            set
            {
                m_NewMasterLicense = value;
            }
        }

    }
}

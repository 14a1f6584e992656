using System;
using System.ServiceModel;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a master license for a user.
    /// </summary>
    public class MasterLicenseRenewalInfo
    {
        private byte[] m_MasterLicenseData = null;
        private LicenseRenewalStatus m_Status = LicenseRenewalStatus.Failure;
        private DateTime m_RenewalTime;

        /// <summary>
        /// The byte data of the license.
        /// </summary>
        public byte[] MasterLicenseData
        {
            get
            {
                return m_MasterLicenseData;
            }
        }

        /// <summary>
        /// The status of this license.
        /// </summary>
        public LicenseRenewalStatus Status
        {
            get
            {
                return m_Status;
            }
        }

        /// <summary>
        /// The time at which this license was renewed.
        /// </summary>
        public DateTime RenewalTime
        {
            get
            {
                return m_RenewalTime;
            }
        }

        /// <summary>
        /// The byte array is kept by reference, so later changes to the caller's array show through
        /// MasterLicenseData.
        /// </summary>
        public MasterLicenseRenewalInfo(byte[] masterLicense, Database database, LicenseRenewalStatus status, DateTime renewalTime)
        {
            m_MasterLicenseData = masterLicense;
            m_Status = status;
            m_RenewalTime = renewalTime;
        }

        public MasterLicenseRenewalInfo(LicenseManagerService.MasterLicenseRenewalInfo masterLicenseRenewalInfo, Database database)
        {
            // Fails fast with ArgumentNullException instead of a NullReferenceException on the
            // first field read.
            if (masterLicenseRenewalInfo == null)
            {
                throw new ArgumentNullException();
            }

            m_MasterLicenseData = masterLicenseRenewalInfo.MasterLicense;
            m_RenewalTime = masterLicenseRenewalInfo.RenewalTime;
            // An enum cast does not validate, so a status number with no matching
            // LicenseRenewalStatus member passes through unchanged.
            m_Status = (LicenseRenewalStatus)masterLicenseRenewalInfo.Status;
        }
    }
}

/*
 * Wraps a service-layer license usage error record and exposes its fields as read-only properties
 * that read straight through to the wrapped object.
 */
using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// License usage error info.
    /// </summary>
    public class LicenseUsageErrorInfo
    {
        /// <summary>
        /// Set only by the constructor and never replaced, so every property reflects this one
        /// record.
        /// </summary>
        private Obnevio.LicenseManager.LMO.LicenseManagerService.LicenseUsageErrorInfo m_Info;

        /// <summary>
        /// Internal, so only this assembly creates instances; the record is stored as given, and if
        /// it is null, any property read throws NullReferenceException.
        /// </summary>
        internal LicenseUsageErrorInfo(Obnevio.LicenseManager.LMO.LicenseManagerService.LicenseUsageErrorInfo info)
        {
            m_Info = info;
        }

        public Guid ResourceUuid
        {
            get
            {
                return m_Info.ResourceUuid;
            }
        }

        public Guid LicenseBlockUuid
        {
            get
            {
                return m_Info.LicenseBlockUuid;
            }
        }

        public int AllocatedAmount
        {
            get
            {
                return m_Info.AllocatedAmount;
            }
        }

        public int LicensedAmount
        {
            get
            {
                return m_Info.LicensedAmount;
            }
        }

        public string ContextHint
        {
            get
            {
                return m_Info.ContextHint;
            }
        }

        public string ResourceNameHint
        {
            get
            {
                return m_Info.ResourceNameHint;
            }
        }
    }
}

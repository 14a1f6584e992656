using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Object containing the security identifier and name for a trustee.  
    /// </summary>
    public class SidAndName
    {
        private Obnevio.LicenseManager.LMO.LicenseManagerService.SidAndName m_sidAndName;

        /// <summary>
        /// Wraps the service object without copying. Passing null is accepted here, but every
        /// property then throws.
        /// </summary>
        internal SidAndName(Obnevio.LicenseManager.LMO.LicenseManagerService.SidAndName sidAndName)
        {
            m_sidAndName = sidAndName;
        }

        /// <summary>
        /// The Security Identifier (SID) of the trustee
        /// </summary>
        public string SID
        {
            get { return m_sidAndName.SID; }
        }

        /// <summary>
        /// The name of the trustee
        /// </summary>
        public string Name
        {
            get { return m_sidAndName.Name; }
        }

        /// <summary>
        /// The namespace that the trustee belongs to
        /// </summary>
        public string Namespace
        {
            get { return m_sidAndName.Namespace; }
        }
    }
}

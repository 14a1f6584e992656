using System;
using System.Security.Cryptography.X509Certificates;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// The trustee members.
    /// </summary>
    public class MemberAttributes
    {
        private LicenseManagerService.MemberAttributes m_MemberAttributes;

        /// <summary>
        /// The SID of the member.
        /// </summary>
        public string SIDString
        {
            get { return m_MemberAttributes.SIDString; }
        }

        /// <summary>
        /// The name of the member.
        /// </summary>
        public string Name
        {
            get { return m_MemberAttributes.Name; }
        }

        /// <summary>
        /// The account type of the member.
        /// </summary>
        public AccountType AccountType
        {
            // The service integer is cast without a range check. A value with no AccountType
            // member comes through as an unnamed enum value, not an error.
            get { return ((AccountType)m_MemberAttributes.AccountType); }
        }

        /// <summary>
        /// The display name of the member.
        /// </summary>
        public string DisplayName
        {
            get { return m_MemberAttributes.DisplayName; }
        }

        /// <summary>
        /// Is the member disabled.
        /// </summary>
        public bool IsDisabled
        {
            // Flags is a bit field. IsDisabled and IsApplicationAccount test separate bits, so
            // both can be true at once.
            get { return (m_MemberAttributes.Flags & (int)MemberFlags.Disabled) != 0; }
        }

        /// <summary>
        /// Is this an application account.
        /// </summary>
        public bool IsApplicationAccount
        {
            get { return (m_MemberAttributes.Flags & (int)MemberFlags.AppAccount) != 0; }
        }

        /// <summary>
        /// A GUID collection of licenses.
        /// </summary>
        public Guid[] Licenses
        {
            get { return m_MemberAttributes.Licenses; }
        }

        /// <summary>
        /// The time of last successful login.
        /// </summary>
        public DateTime? LastLoginSuccessTime
        {
            // A null from the service passes through unchanged.
            get { return m_MemberAttributes.LastLoginSuccessTime; }
        }

        /// <summary>
        /// The ID of the member.
        /// </summary>
        public int ID
        {
            get
            {
                return m_MemberAttributes.ID;
            }
        }

        /// <summary>
        /// The container ID of the member.
        /// </summary>
        public int OrganizationID
        {
            get
            {
                return m_MemberAttributes.OrganizationID;
            }
        }

        /// <summary>
        /// The container name of the member.
        /// </summary>
        public string OrganizationName
        {
            get
            {
                // Members of the root container show the localized resource name instead of the
                // name sent by the service.
                if (m_MemberAttributes.OrganizationID != Constants.ROOT_CONTAINER_ID)
                {
                    return m_MemberAttributes.OrganizationName;
                }
                else
                {
                    return Resources.Resource.ROOT_CONTAINER;
                }
            }
        }

        /// <summary>
        /// Wraps the service object without copying. A null argument is accepted here but makes
        /// every property throw.
        /// </summary>
        internal MemberAttributes(LicenseManagerService.MemberAttributes memberAttributes)
        {
            m_MemberAttributes = memberAttributes;
        }
    }
}

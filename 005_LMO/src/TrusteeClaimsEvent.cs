namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a user or group's claim values were changed
    /// </summary>
    public class TrusteeClaimsEvent : AuditEvent
    {
        private readonly TrusteeClaims m_TrusteeClaims;
        private readonly bool m_IsUser;
        /// <summary>
        /// IsUser and IsGroup are kept as two independent flags, as sent by the service. Nothing
        /// here requires exactly one of them to be true.
        /// </summary>
        private readonly bool m_IsGroup;
        private readonly string m_TrusteeSID;
        private readonly string m_TrusteeName;

        /// <summary>
        /// The user or group's claim values.
        /// </summary>
        public TrusteeClaims TrusteeClaims
        {
            get
            {
                return this.m_TrusteeClaims;
            }
        }

        /// <summary>
        /// Indicates whether the trustee is a user
        /// </summary>
        public bool IsUser
        {
            get
            {
                return m_IsUser;
            }
        }

        /// <summary>
        /// Indicates whether the trustee is a group
        /// </summary>
        public bool IsGroup
        {
            get
            {
                return m_IsGroup;
            }
        }

        /// <summary>
        /// The trustee's SID
        /// </summary>
        public string TrusteeSID
        {
            get
            {
                return m_TrusteeSID;
            }
        }

        /// <summary>
        /// The trustee's name
        /// </summary>
        public string TrusteeName
        {
            get
            {
                return m_TrusteeName;
            }
        }

        /// <summary>
        /// Every field is readonly and set only here. The event is fixed after construction, apart
        /// from the contents of the TrusteeClaims object.
        /// </summary>
        internal TrusteeClaimsEvent(LicenseManagerService.TrusteeClaimsEvent trusteeClaimEvent)
            : base(trusteeClaimEvent.AuditEvent)
        {
            // The claim values are wrapped in a new TrusteeClaims. The flags, SID and name are
            // copied unchanged.
            this.m_TrusteeClaims = new TrusteeClaims(trusteeClaimEvent.Claims);
            this.m_IsGroup = trusteeClaimEvent.IsGroup;
            this.m_IsUser = trusteeClaimEvent.IsUser;
            this.m_TrusteeName = trusteeClaimEvent.TrusteeName;
            this.m_TrusteeSID = trusteeClaimEvent.TrusteeSID;
        }
    }
}

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a user or group's attribute values were changed
    /// </summary>
    public class TrusteeAttributesEvent : AuditEvent
    {
        private readonly TrusteeAttributes m_TrusteeAttributes;
        /// <summary>
        /// IsUser and IsGroup are stored as two separate flags, as sent by the service. This class
        /// does not require exactly one of them to be true.
        /// </summary>
        private readonly bool m_IsUser;
        private readonly bool m_IsGroup;
        private readonly string m_TrusteeSID;
        private readonly string m_TrusteeName;

        /// <summary>
        /// New attribute values of the user or group
        /// </summary>
        public TrusteeAttributes TrusteeAttributes
        {
            get
            {
                return this.m_TrusteeAttributes;
            }
        }

        /// <summary>
        /// Indicates whether the trustee was a user
        /// </summary>
        public bool IsUser
        {
            get
            {
                return m_IsUser;
            }
        }

        /// <summary>
        /// Indicates whether the trustee was a group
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
        /// Every field is readonly and set only here. The event cannot change after construction,
        /// apart from the contents of the TrusteeAttributes object.
        /// </summary>
        internal TrusteeAttributesEvent(LicenseManagerService.TrusteeAttributesEvent trusteeAttrEvent)
            : base(trusteeAttrEvent.AuditEvent)
        {
            // The attribute values are wrapped in a new TrusteeAttributes. The flags, SID and name
            // are copied unchanged.
            this.m_TrusteeAttributes = new TrusteeAttributes(trusteeAttrEvent.Attributes);
            this.m_IsGroup = trusteeAttrEvent.IsGroup;
            this.m_IsUser = trusteeAttrEvent.IsUser;
            this.m_TrusteeName = trusteeAttrEvent.TrusteeName;
            this.m_TrusteeSID = trusteeAttrEvent.TrusteeSID;
        }
    }
}

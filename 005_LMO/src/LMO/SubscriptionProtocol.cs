namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Subscription protocol associated with the application limit.
    /// </summary>
    public class SubscriptionProtocol
    {
        private LicenseManager.LMO.LicenseManagerService.SubscriptionProtocol
            m_SubscriptionProtocol;

        internal SubscriptionProtocol
            (LicenseManager.LMO.LicenseManagerService.SubscriptionProtocol protocol)
        {
            // The service object is held by reference, so both properties always reflect its
            // current values.
            m_SubscriptionProtocol = protocol;
        }

        /// <summary>
        /// Gets the subscription protocol type.
        /// </summary>
        public SubscriptionProtocolType SubscriptionProtocolType
        {
            get
            {
                // An enum cast does not validate, so a protocol number with no matching
                // SubscriptionProtocolType member passes through unchanged.
                return (SubscriptionProtocolType)
                    m_SubscriptionProtocol.ProtocolType;
            }
        }

        /// <summary>
        /// Gets the default port for the subscription protocol.
        /// </summary>
        public int DefaultPort
        {
            get
            {
                return m_SubscriptionProtocol.DefaultPort;
            }
        }
    }
}

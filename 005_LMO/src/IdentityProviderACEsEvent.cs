namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where an identity provider's ACEs were created, modified, or deleted.
    /// </summary>
    public class IdentityProviderACEsEvent : AuditEvent
    {
        private readonly int m_IdentityProviderID;
        private readonly System.Collections.Generic.List<AccessControlEntry> m_ACEs;

        /// <summary>
        /// The ID of the identity provider whose ACEs were created, modified, or deleted.
        /// </summary>
        public int IdentityProviderID
        {
            get
            {
                return m_IdentityProviderID;
            }
        }

        /// <summary>
        /// The ACEs that were either created, modified, or deleted.
        /// </summary>
        public System.Collections.Generic.List<AccessControlEntry> ACEs
        {
            get
            {
                return this.m_ACEs;
            }
        }

        internal IdentityProviderACEsEvent(LicenseManagerService.IdentityProviderACEsEvent providerEvent)
            : base(providerEvent.AuditEvent)
        {
            // The identity provider ID is copied unchanged.
            this.m_IdentityProviderID = providerEvent.IdentityProviderID;
            // The ACEs are wrapped one by one, keeping source order, and collected once by ToList.
            // A null ACEs collection makes Select throw ArgumentNullException before anything is
            // stored.
            this.m_ACEs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(providerEvent.ACEs, ace => new AccessControlEntry(ace)));
        }
    }
}

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a user or group's ACEs are created, modified, or deleted.
    /// </summary>
    public class TrusteeACEsEvent : AuditEvent
    {
        private readonly System.Collections.Generic.List<AccessControlEntry> m_ACEs;
        private readonly string m_TrusteeSID;

        /// <summary>
        /// The SID of the user or group whose ACEs were created, modified, or deleted.
        /// </summary>
        public string TrusteeSID
        {
            get
            {
                return m_TrusteeSID;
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

        internal TrusteeACEsEvent(LicenseManagerService.TrusteeACEsEvent aceEvent)
            : base(aceEvent.AuditEvent)
        {
            // The trustee SID is copied as is.
            this.m_TrusteeSID = aceEvent.TrusteeSID;
            // The ACEs are wrapped in source order, and ToList builds the list once. A null ACEs
            // collection throws ArgumentNullException from Select.
            this.m_ACEs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(aceEvent.ACEs, ace => new AccessControlEntry(ace)));
        }
    }
}

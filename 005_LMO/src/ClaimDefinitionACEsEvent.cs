namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a claim definition's ACEs were created, modified, or deleted.
    /// </summary>
    public class ClaimDefinitionACEsEvent : AuditEvent
    {
        private readonly int m_ClaimDefinitionID;
        private readonly System.Collections.Generic.List<AccessControlEntry> m_ACEs;

        /// <summary>
        /// The ID of the claim definition whose ACEs were created, modified, or deleted.
        /// </summary>
        public int ClaimDefinitionID
        {
            get
            {
                return m_ClaimDefinitionID;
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

        /// <summary>
        /// The claim definition ID is copied as is.
        /// </summary>
        internal ClaimDefinitionACEsEvent(LicenseManagerService.ClaimDefinitionACEsEvent aceEvent)
            : base(aceEvent.AuditEvent)
        {
            this.m_ClaimDefinitionID = aceEvent.ClaimDefinitionID;
            // Each ACE becomes a new AccessControlEntry, keeping order, and the list is built
            // once. A null ACEs collection throws ArgumentNullException from Select.
            this.m_ACEs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(aceEvent.ACEs, ace => new AccessControlEntry(ace)));
        }
    }
}

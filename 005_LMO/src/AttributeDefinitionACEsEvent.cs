namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where an attribute definition's ACEs were created, modified, or deleted.
    /// </summary>
    public class AttributeDefinitionACEsEvent : AuditEvent
    {
        private readonly int m_AttributeDefinitionID;
        private readonly System.Collections.Generic.List<AccessControlEntry> m_ACEs;

        /// <summary>
        /// The ID of the attribute definition whose ACEs were created, modified, or deleted.
        /// </summary>
        public int AttributeDefinitionID
        {
            get
            {
                return m_AttributeDefinitionID;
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
        /// The service field AttrDefinitionID feeds AttributeDefinitionID.
        /// </summary>
        internal AttributeDefinitionACEsEvent(LicenseManagerService.AttributeDefinitionACEsEvent aceEvent)
            : base(aceEvent.AuditEvent)
        {
            this.m_AttributeDefinitionID = aceEvent.AttrDefinitionID;
            // The ACEs are wrapped in source order, and ToList builds the list once. A null ACEs
            // collection makes Select throw ArgumentNullException.
            this.m_ACEs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(aceEvent.ACEs, ace => new AccessControlEntry(ace)));
        }
    }
}

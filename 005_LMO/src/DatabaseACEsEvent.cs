namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where database's ACEs were saved or updated
    /// </summary>
    public class DatabaseACEsEvent : AuditEvent
    {
        private readonly System.Collections.Generic.List<AccessControlEntry> m_ACEs;

        /// <summary>
        /// The updated database ACEs
        /// </summary>
        public System.Collections.Generic.List<AccessControlEntry> ACEs
        {
            get
            {
                return this.m_ACEs;
            }
        }

        /// <summary>
        /// There is no target ID, because the ACEs apply to the database as a whole.
        /// </summary>
        internal DatabaseACEsEvent(LicenseManagerService.DatabaseACEsEvent aceEvent)
            : base(aceEvent.AuditEvent)
        {
            // The ACEs are wrapped in source order. A null collection throws
            // ArgumentNullException.
            this.m_ACEs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(aceEvent.ACEs, ace => new AccessControlEntry(ace)));
        }
    }
}

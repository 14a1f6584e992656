namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a host machine's ACEs were created, modified, or deleted.
    /// </summary>
    public class HostACEsEvent : AuditEvent
    {
        private readonly int m_HostID;
        private readonly System.Collections.Generic.List<AccessControlEntry> m_ACEs;

        /// <summary>
        /// The ID of the host machine whose ACEs were created, modified, or deleted.
        /// </summary>
        public int HostID
        {
            get
            {
                return m_HostID;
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

        internal HostACEsEvent(LicenseManagerService.HostACEsEvent aceEvent)
            : base(aceEvent.AuditEvent)
        {
            // The host ID is copied as is.
            this.m_HostID = aceEvent.HostID;
            // Each ACE becomes a new AccessControlEntry in source order, and the list is built
            // once. A null ACEs collection makes Select throw ArgumentNullException.
            this.m_ACEs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(aceEvent.ACEs, ace => new AccessControlEntry(ace)));
        }
    }
}

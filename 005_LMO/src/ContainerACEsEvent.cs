namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a container's ACEs are created, modified, or deleted.
    /// </summary>
    public class ContainerACEsEvent : AuditEvent
    {
        private readonly System.Collections.Generic.List<AccessControlEntry> m_ACEs;
        private readonly int m_ContainerID;

        /// <summary>
        /// The ID of the container whose ACEs were created, modified, or deleted.
        /// </summary>
        public int ContainerID
        {
            get
            {
                return m_ContainerID;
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

        internal ContainerACEsEvent(LicenseManagerService.ContainerACEsEvent aceEvent)
            : base(aceEvent.AuditEvent)
        {
            // The container ID is copied as is.
            this.m_ContainerID = aceEvent.ContainerID;
            // The ACEs are wrapped in source order and materialized once by ToList. A null ACEs
            // collection makes Select throw ArgumentNullException.
            this.m_ACEs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(aceEvent.ACEs, ace => new AccessControlEntry(ace)));
        }
    }
}

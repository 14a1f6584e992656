using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where an application's ACEs were created, updated, or deleted
    /// </summary>
    public class ApplicationACEsEvent : AuditEvent
    {
        /// <summary>
        /// This field is not readonly, but it is assigned only in the constructor.
        /// </summary>
        private Guid m_ApplicationUuid;
        private readonly List<AccessControlEntry> m_ACEs;

        /// <summary>
        /// The UUID of the application whose ACEs were created, updated, or deleted
        /// </summary>
        public Guid ApplicationUuid
        {
            get
            {
                return m_ApplicationUuid;
            }
        }

        /// <summary>
        /// The ACEs that were created, updated, or deleted
        /// </summary>
        public List<AccessControlEntry> ACEs
        {
            get
            {
                return m_ACEs;
            }
        }

        internal ApplicationACEsEvent(LicenseManagerService.ApplicationACEsEvent aceEvent)
               : base(aceEvent.AuditEvent)
        {
            this.m_ApplicationUuid = aceEvent.ApplicationUuid;
            // Each service ACE is wrapped in a new AccessControlEntry, keeping source order. A
            // null ACEs collection makes Select throw ArgumentNullException.
            this.m_ACEs = aceEvent.ACEs.Select(ace => new AccessControlEntry(ace)).ToList();
        }
    }
}

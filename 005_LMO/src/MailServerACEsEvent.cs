namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a mail server's ACEs were created, modified, or deleted.
    /// </summary>
    public class MailServerACEsEvent : AuditEvent
    {
        private readonly int m_MailServerID;
        private readonly System.Collections.Generic.List<AccessControlEntry> m_ACEs;

        /// <summary>
        /// The ID of the mail server whose ACEs were created, modified, or deleted.
        /// </summary>
        public int MailServerID
        {
            get
            {
                return m_MailServerID;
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

        internal MailServerACEsEvent(LicenseManagerService.MailServerACEsEvent serverEvent)
            : base(serverEvent.AuditEvent)
        {
            // The service field ServerID is exposed as MailServerID.
            this.m_MailServerID = serverEvent.ServerID;
            // The ACEs are wrapped in source order and materialized once. A null ACEs collection
            // makes Select throw ArgumentNullException.
            this.m_ACEs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(serverEvent.ACEs, ace => new AccessControlEntry(ace)));
        }
    }
}

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a mail template's ACEs were created, modified, or deleted.
    /// </summary>
    public class MailNotificationTemplateACEsEvent : AuditEvent
    {
        private readonly int m_MailTemplateID;
        private readonly System.Collections.Generic.List<AccessControlEntry> m_ACEs;

        /// <summary>
        /// The ID of the mail notification template whose ACEs were created, modified, or deleted.
        /// </summary>
        public int MailTemplateID
        {
            get
            {
                return m_MailTemplateID;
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

        internal MailNotificationTemplateACEsEvent(LicenseManagerService.MailNotificationTemplateACEsEvent aceEvent)
            : base(aceEvent.AuditEvent)
        {
            // The service field TemplateID is exposed as MailTemplateID.
            this.m_MailTemplateID = aceEvent.TemplateID;
            // Each ACE is wrapped in a new AccessControlEntry in source order. A null ACEs
            // collection makes Select throw ArgumentNullException.
            this.m_ACEs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(aceEvent.ACEs, ace => new AccessControlEntry(ace)));
        }
    }
}

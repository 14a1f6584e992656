namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a claim definition is created, modified, or deleted.
    /// </summary>
    public class ClaimDefinitionEvent : AuditEvent
    {
        private readonly ClaimDefinition m_ClaimDefinition;

        /// <summary>
        /// The claim definition that was created, modified, or deleted.
        /// </summary>
        public ClaimDefinition ClaimDefinition
        {
            get
            {
                return this.m_ClaimDefinition;
            }
        }

        internal ClaimDefinitionEvent(LicenseManagerService.ClaimDefinitionEvent claimDefEvent)
            : base(claimDefEvent.AuditEvent)
        {
            // The claim definition is bound to a new Database instance created for this event, not
            // shared with the caller.
            this.m_ClaimDefinition = new ClaimDefinition(new Database(), claimDefEvent.ClaimDefinition);
        }
    }
}

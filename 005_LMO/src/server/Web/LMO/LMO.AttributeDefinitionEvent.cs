namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an events where an attribute definition was created, modified, or deleted.
    /// </summary>
    public class AttributeDefinitionEvent : AuditEvent
    {
        private readonly AttributeDefinition m_AttributeDefinition;

        /// <summary>
        /// The attribute definition that was created, modified, or deleted.
        /// </summary>
        public AttributeDefinition AttributeDefinition
        {
            get
            {
                return this.m_AttributeDefinition;
            }
        }

        internal AttributeDefinitionEvent(LicenseManagerService.AttributeDefinitionEvent attrDefEvent)
            : base(attrDefEvent.AuditEvent)
        {
            // The attribute definition is bound to a new Database instance created for this event,
            // not shared with the caller.
            this.m_AttributeDefinition = new AttributeDefinition(new Database(), attrDefEvent.AttributeDefinition);
        }
    }
}

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where STS Settings are updated
    /// </summary>
    public class STSEvent : AuditEvent
    {
        private readonly STSSettings m_STSSettings;
        
        /// <summary>
        /// The updated STS Settings
        /// </summary>
        public STSSettings STSSettings
        {
            get
            {
                return this.m_STSSettings;
            }
        }

        internal STSEvent(LicenseManagerService.STSEvent stsEvent)
            : base(stsEvent.AuditEvent)
        {
            // The settings are bound to a new Database instance created for this event.
            this.m_STSSettings = new STSSettings(new Database(), stsEvent.STSSettings);
        }
    }
}

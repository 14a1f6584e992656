namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where SAML Settings are updated or deleted
    /// </summary>
    public class SamlSettingsEvent : AuditEvent
    {
        private readonly IdentityProvider m_IdentityProvider;

        private readonly SamlSettings m_SamlSettings;

        /// <summary>
        /// The Identity Provider whose SAML Settings were updated or deleted
        /// </summary>
        public IdentityProvider IdentityProvider
        {
            get
            {
                return this.m_IdentityProvider;
            }
        }

        /// <summary>
        /// The updated SAML Settings value.
        /// </summary>
        public SamlSettings SamlSettings
        {
            get
            {
                return this.m_SamlSettings;
            }
        }

        /// <summary>
        /// This overload creates a new Database and chains to the two-argument constructor.
        /// </summary>
        internal SamlSettingsEvent(LicenseManagerService.SamlSettingsEvent settingsEvent)
            : this(settingsEvent, new Database())
        {
        }

        /// <summary>
        /// The supplied database is used only for the IdentityProvider. The SamlSettings wrapper
        /// takes none.
        /// </summary>
        internal SamlSettingsEvent(LicenseManagerService.SamlSettingsEvent settingsEvent, Database database)
            : base(settingsEvent.AuditEvent)
        {
            this.m_IdentityProvider = new IdentityProvider(database, settingsEvent.IdentityProvider);
            // The settings are wrapped in a new SamlSettings object.
            this.m_SamlSettings = new SamlSettings(settingsEvent.SamlSettings);
        }
    }
}

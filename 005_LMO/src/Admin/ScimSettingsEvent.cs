/*
 * Turns a service-layer SCIM settings audit record into an audit event: the base class takes the
 * audit data, the identity provider is built against a database, and the SCIM fields are copied
 * one by one into a new settings object. The one-argument constructor calls the two-argument one
 * with a new Database, so both share the same mapping.
 */
namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where SCIM Settings are updated 
    /// </summary>
    public class ScimSettingsEvent : AuditEvent
    {
        /// <summary>
        /// The identity provider whose SCIM Settings were modified
        /// </summary>
        public IdentityProvider IdentityProvider { get; set; }

        /// <summary>
        /// The updated SCIM Settings
        /// </summary>
        public ScimSettings ScimSettings { get; set; }

        internal ScimSettingsEvent(LicenseManagerService.ScimSettingsEvent settingsEvent)
            : this(settingsEvent, new Database())
        {

        }

        /// <summary>
        /// The database is used only to build the identity provider; the settings object below does
        /// not receive it.
        /// </summary>
        internal ScimSettingsEvent(LicenseManagerService.ScimSettingsEvent settingsEvent, Database database)
            : base(settingsEvent.AuditEvent)
        {
            this.IdentityProvider = new IdentityProvider(database, settingsEvent.IdentityProvider);
            // The service record must carry non-null SCIM settings, since each field is read from
            // it. The type value is cast to the local enum.
            this.ScimSettings = new ScimSettings
            {
                LicenseTypeUuid = settingsEvent.ScimSettings.LicenseTypeUuid,
                OrganizationID = settingsEvent.ScimSettings.OrganizationID,
                ScimEnabled = settingsEvent.ScimSettings.ScimEnabled,
                ScimType = (ScimType)settingsEvent.ScimSettings.ScimType,
                ProviderID = settingsEvent.ScimSettings.ProviderID,
                BaseUrl = settingsEvent.ScimSettings.BaseUrl,
                ServiceAccountSid = settingsEvent.ScimSettings.ServiceAccountSid,
                Username = settingsEvent.ScimSettings.Username,
                GroupBasedLicensing = settingsEvent.ScimSettings.GroupBasedLicensing,
                Rules = settingsEvent.ScimSettings.Rules
            };
        }
    }
}

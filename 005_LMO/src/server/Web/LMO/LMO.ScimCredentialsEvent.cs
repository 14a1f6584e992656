namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where an API key is created or deleted via the UI
    /// </summary>
    public class ScimCredentialsEvent : AuditEvent
    {
        /// <summary>
        /// Username of the associated identity provider
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Identity provider associated with created API key
        /// </summary>
        public IdentityProvider IdentityProvider { get; set; }

        internal ScimCredentialsEvent(LicenseManagerService.ScimCredentialsEvent credEvent)
            : base(credEvent.AuditEvent)
        {
            // The provider is bound to a new Database. Both properties keep public setters after
            // construction.
            this.IdentityProvider = new IdentityProvider(new Database(), credEvent.IdentityProvider);
            this.Username = credEvent.Username;
        }
    }
}

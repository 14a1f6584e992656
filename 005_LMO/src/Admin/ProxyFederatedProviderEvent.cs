namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a Proxy Authentication to an External SAML IdP was created, updated, or deleted.
    /// </summary>
    public class ProxyFederatedProviderEvent : AuditEvent
    {
        /// <summary>
        /// The SAML Identity Provider that was created, updated, or deleted
        /// </summary>
        public IdentityProvider SamlProvider { get; set; }

        /// <summary>
        /// The proxy authentication server that was created, updated, or deleted
        /// </summary>
        public IdentityProvider ProxiedProvider { get; set; }

        /// <summary>
        /// The Proxy Federated Provider that was created, updated, or deleted
        /// </summary>
        public ProxyFederatedProvider ProxyFederatedProvider { get; set; }

        /// <summary>
        /// All three properties have public setters, so they can be replaced after construction.
        /// </summary>
        internal ProxyFederatedProviderEvent(LicenseManagerService.ProxyFederatedProviderEvent pfpEvent)
            : base(pfpEvent.AuditEvent)
        {
            // Both providers are built with a null Database. ScimSettingsEvent and
            // ClaimMappingsEvent pass a Database instead.
            this.SamlProvider = new IdentityProvider(null, pfpEvent.SamlProvider);
            this.ProxiedProvider = new IdentityProvider(null, pfpEvent.ProxiedProvider);
            this.ProxyFederatedProvider = new ProxyFederatedProvider(pfpEvent.ProxyFederatedProvider);
        }
    }
}

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where Claim Mappings are updated or deleted
    /// </summary>
    public class ClaimMappingsEvent : AuditEvent
    {
        private readonly IdentityProvider m_IdentityProvider;

        /// <summary>
        /// ToList always yields a list, so this is empty rather than null when there are no
        /// mappings.
        /// </summary>
        private readonly System.Collections.Generic.List<ClaimMapping> m_ClaimMappings;

        /// <summary>
        /// The Identity Provider whose Claim Mappings were updated or deleted
        /// </summary>
        public IdentityProvider IdentityProvider
        {
            get
            {
                return this.m_IdentityProvider;
            }
        }

        /// <summary>
        /// The updated Claim Mapping. Empty if the SAML Settings were deleted.
        /// </summary>
        public System.Collections.Generic.List<ClaimMapping> ClaimMappings
        {
            get
            {
                return this.m_ClaimMappings;
            }
        }

        internal ClaimMappingsEvent(LicenseManagerService.ClaimMappingsEvent mappingsEvent)
            : base(mappingsEvent.AuditEvent)
        {
            // The provider is bound to a new Database instance created for this event.
            this.m_IdentityProvider = new IdentityProvider(new Database(), mappingsEvent.IdentityProvider);
            // Each mapping is wrapped in a new ClaimMapping in source order. A null ClaimMappings
            // collection makes Select throw ArgumentNullException.
            this.m_ClaimMappings = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(mappingsEvent.ClaimMappings, cm => new ClaimMapping(cm)));
        }
    }
}

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where ADGS Rules are updated or deleted
    /// </summary>
    public class ADGSRuleEvent : AuditEvent
    {
        private readonly ADGSRule m_ADGSRule;
        private readonly string m_ProviderName;

        /// <summary>
        /// The Active Directory rule that was created, updated, or deleted
        /// </summary>
        public ADGSRule ADGSRule
        {
            get
            {
                return this.m_ADGSRule;
            }
        }

        /// <summary>
        /// The name of the identity provider associated with the rule
        /// </summary>
        public string ProviderName
        {
            get
            {
                return this.m_ProviderName;
            }
        }

        /// <summary>
        /// The AuditEvent base constructor reads the shared audit fields first. The rule and
        /// provider name are then set here and cannot change afterwards.
        /// </summary>
        internal ADGSRuleEvent(LicenseManagerService.ADGSRuleEvent ruleEvent)
            : base(ruleEvent.AuditEvent)
        {
            // The rule is bound to a new Database instance created for this event, not to one
            // passed in by the caller.
            this.m_ADGSRule = new ADGSRule(new Database(), ruleEvent.Rule);
            this.m_ProviderName = ruleEvent.ProviderName;
        }
    }
}

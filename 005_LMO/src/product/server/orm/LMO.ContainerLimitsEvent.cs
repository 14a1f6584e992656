namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where restrictions were placed on a licensing container
    /// </summary>
    public class ContainerLimitsEvent : AuditEvent
    {
        private readonly ContainerLimits m_ContainerLimits;
        private readonly string m_ContainerName;
        /// <summary>
        /// Restrictions placed on a licensing container
        /// </summary>
        public ContainerLimits ContainerLimits
        {
            get
            {
                return this.m_ContainerLimits;
            }
        }

        /// <summary>
        /// The container path of the licensing container
        /// </summary>
        public string ContainerName
        {
            get
            {
                return this.m_ContainerName;
            }
        }

        /// <summary>
        /// Both fields are readonly and set only here. The event is fixed after construction, apart
        /// from the contents of the limits object.
        /// </summary>
        internal ContainerLimitsEvent(LicenseManagerService.ContainerLimitsEvent limitsEvent)
            : base(limitsEvent.AuditEvent)
        {
            // The limits are wrapped in a new ContainerLimits. The name is copied as is.
            this.m_ContainerLimits = new ContainerLimits(limitsEvent.ContainerLimits);
            this.m_ContainerName = limitsEvent.ContainerName;
        }
    }
}

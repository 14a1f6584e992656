namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a licensing container was created or deleted.
    /// </summary>
    public class ContainerEvent : AuditEvent
    {
        private readonly Container m_Container;
        private readonly string m_ContainerPath;

        /// <summary>
        /// The licensing container that was created or deleted.
        /// </summary>
        public Container Container
        {
            get
            {
                return this.m_Container;
            }
        }

        /// <summary>
        /// The container path of the licensing container that was created or deleted.
        /// </summary>
        public string ContainerPath
        {
            get
            {
                return this.m_ContainerPath;
            }
        }

        /// <summary>
        /// Both fields are readonly and set only here.
        /// </summary>
        internal ContainerEvent(LicenseManagerService.ContainerEvent containerEvent)
            : base(containerEvent.AuditEvent)
        {
            // The container is bound to a new Database for this event. The path is stored
            // separately, exactly as the service sent it.
            this.m_Container = new Container(new Database(), containerEvent.Container);
            this.m_ContainerPath = containerEvent.ContainerPath;
        }
    }
}

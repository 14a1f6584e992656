namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where container configurations were changed
    /// </summary>
    public class ContainerConfigurationsEvent : AuditEvent
    {
        private readonly int m_ContainerID;
        private readonly string m_ContainerName;
        /// <summary>
        /// The dictionary is keyed by notification type ID, so each type holds at most one
        /// configuration.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, MailNotificationConfiguration> m_MailNotificationsConfig;

        /// <summary>
        /// ID of the licensing container whose configurations was changed
        /// </summary>
        public int ContainerID
        {
            get
            {
                return this.m_ContainerID;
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
        /// Configurations for each type of automatic email notification, mapped by email notification type's ID.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, MailNotificationConfiguration> MailNotificationsConfig
        {
            get
            {
                return this.m_MailNotificationsConfig;
            }
        }

        internal ContainerConfigurationsEvent(LicenseManagerService.ContainerConfigurationsEvent configurationsEvent)
            : base(configurationsEvent.AuditEvent)
        {
            this.m_ContainerID = configurationsEvent.ContainerID;
            this.m_ContainerName = configurationsEvent.ContainerName;
            // The dictionary is always created, so MailNotificationsConfig is empty rather than
            // null when the service sent no configuration.
            this.m_MailNotificationsConfig = new System.Collections.Generic.Dictionary<int, MailNotificationConfiguration>();
            if (configurationsEvent.MailNotificationConfig != null)
            {
                foreach (var kvPair in configurationsEvent.MailNotificationConfig)
                {
                    // The indexer is used rather than Add, so a repeated key overwrites the
                    // earlier entry instead of throwing. Each value is wrapped in a new
                    // MailNotificationConfiguration.
                    this.m_MailNotificationsConfig[kvPair.Key] = new MailNotificationConfiguration(kvPair.Value);
                }
            }
        }
    }
}

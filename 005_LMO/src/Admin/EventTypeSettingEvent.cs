namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where system settings were modified 
    /// </summary>
    public class EventTypeSettingEvent : AuditEvent
    {
        private EventTypeSetting m_OldSetting;
        private EventTypeSetting m_NewSetting;
        private int m_EventType;
        /// <summary>
        /// The old setting value before the event occurred
        /// </summary>
        public EventTypeSetting OldSetting
        {
            get
            {
                return m_OldSetting;
            }
            set
            {
                m_OldSetting = value;
            }
        }
        /// <summary>
        /// The new setting value after the event occurred
        /// </summary>
        public EventTypeSetting NewSetting
        {
            get
            {
                return m_NewSetting;
            }
            set
            {
                m_NewSetting = value;
            }
        }

        /// <summary>
        /// The event type ID corresponding to the modified setting
        /// </summary>
        public int EventType
        {
            get
            {
                return m_EventType;
            }
            set
            {
                m_EventType = value;
            }
        }

        /// <summary>
        /// Unlike most events here, the resulting properties keep public setters and can be
        /// replaced after construction.
        /// </summary>
        internal EventTypeSettingEvent(LicenseManagerService.EventTypeSettingEvent settingEvent)
            :base(settingEvent.AuditEvent)
        {
            // Both settings are wrapped in new EventTypeSetting objects. The event therefore
            // exposes those wrappers, not the service objects.
            this.m_OldSetting = new EventTypeSetting(settingEvent.OldSetting);
            this.m_NewSetting = new EventTypeSetting(settingEvent.NewSetting);
            // The event type is a plain int ID and is taken as is.
            this.m_EventType = settingEvent.EventType;
        }
    }
}

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where an database setting was changed.
    /// </summary>
    public class DatabaseSettingEvent : AuditEvent
    {
        private readonly System.Collections.Generic.Dictionary<string, string> m_OldSettings;
        private readonly System.Collections.Generic.Dictionary<string, string> m_NewSettings;

        /// <summary>
        /// The old list of database setting key-value pairs.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> OldSettings
        {
            get
            {
                return this.m_OldSettings;
            }
        }

        /// <summary>
        /// The new list of database setting key-value pairs.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> NewSettings
        {
            get
            {
                return this.m_NewSettings;
            }
        }

        internal DatabaseSettingEvent(LicenseManagerService.DatabaseSettingEvent databaseEvent)
            : base(databaseEvent.AuditEvent)
        {
            // Both dictionaries are assigned directly, not wrapped or copied. They are the same
            // objects as on the service event, so a change made through either is visible through
            // both. A null value stays null.
            this.m_OldSettings = databaseEvent.OldValue;
            this.m_NewSettings = databaseEvent.NewValue;
        }
    }
}

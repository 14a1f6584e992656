using Newtonsoft.Json;
using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Configure how to store and record the history of operations for people, licensed resources. 
    /// </summary>
    public class AuditConfig
    {
        /// <summary>
        /// The object only holds settings locally. Nothing reaches the server until Update sends
        /// the whole m_AuditConfig.
        /// </summary>
        private readonly Database m_Database;
        /// <summary>
        /// Every property reads and writes this object directly, so values loaded from the server
        /// stay until they are overwritten.
        /// </summary>
        private readonly LicenseManagerService.AuditConfig m_AuditConfig;

        /// <summary>
        /// Specifies the duration of retention on stored audit entries in ExpirationUnit.
        /// </summary>
        public int ExpirationPeriod
        {
            get { return m_AuditConfig.ExpirationPeriod; }
            set { m_AuditConfig.ExpirationPeriod = value; }
        }

        /// <summary>
        /// Specifies the time unit of ExpirationPeriod for stored audit entries.
        /// </summary>
        public TimeUnitType ExpirationUnit
        {
            // Both enums are cast by numeric value, so TimeUnitType and
            // LicenseManagerService.TimeUnitType must keep the same underlying numbers.
            get { return (TimeUnitType)m_AuditConfig.ExpirationUnit; }
            set { m_AuditConfig.ExpirationUnit = (LicenseManagerService.TimeUnitType)value; }
        }

        /// <summary>
        /// Specifies the frequency in FrequencyUnit to execute the trimming.
        /// </summary>
        public int FrequencyPeriod
        {
            get { return m_AuditConfig.FrequencyPeriod; }
            set { m_AuditConfig.FrequencyPeriod = value; }
        }

        /// <summary>
        /// Specifies the frequency to execute the trimming.
        /// </summary>
        public TimeUnitType FrequencyUnit
        {
            get { return (TimeUnitType)m_AuditConfig.FrequencyUnit; }
            set { m_AuditConfig.FrequencyUnit = (LicenseManagerService.TimeUnitType)value; }
        }

        /// <summary>
        /// Indicates if the trimming should be executed. The actual execution will happen within a short time delay after value is set to true. We won't notify client when the execution is started or completed.
        /// </summary>
        public bool EnableTrim
        {
            get { return m_AuditConfig.EnableTrim; }
            set { m_AuditConfig.EnableTrim = value; }
        }

        /// <summary>
        /// Specifies the time of day in UTC, 0-23. Administrator could specify a time of day to trim the expired entries while the EnableTrim is set to true.
        /// </summary>
        public int ScheduleHour
        {
            get { return m_AuditConfig.ScheduleHour; }
            set { m_AuditConfig.ScheduleHour = value; }
        }

        /// <summary>
        /// The time of the last execution of trimming.
        /// </summary>
        public DateTime LastTrimTime
        {
            // Read-only here: this is the value from the wrapped object, and Update never
            // refreshes it.
            get { return m_AuditConfig.LastTrimTime; }
        }

        /// <summary>
        /// Indicates if the audit entries should be enabled or disabled.
        /// </summary>
        public bool EnableRecording
        {
            get { return m_AuditConfig.EnableRecording; }
            set { m_AuditConfig.EnableRecording = value; }
        }

        /// <summary>
        /// Specify the settings of each appeared audit entries.
        /// Bit 0 (lsb): Enable (1)/Disable (0) audit.
        /// Bit 1: Include (1)/Exclude (0) fail events.
        /// Bit 2: Enable (1)/Disable (0) Audit Client Role
        /// Bit 3: Enable (1)/Disable (0) Audit Admin Account
        /// </summary>
        public int AuditType
        {
            // Bits combine by OR. For example, 13 (binary 1101) enables audit, excludes fail
            // events, and enables client role and admin account auditing.
            get { return m_AuditConfig.AuditType; }
            set { m_AuditConfig.AuditType = value; }
        }

        /// <summary>
        /// Wraps a config that came from the server, so later Update calls send those loaded values
        /// plus any local changes.
        /// </summary>
        internal AuditConfig(Database database, LicenseManagerService.AuditConfig auditConfig)
        {
            m_Database = database;
            m_AuditConfig = auditConfig;
        }

        /// <summary>
        /// A new config starts with every field at its default (0, false). Update on this instance
        /// sends those defaults for any property that was not set.
        /// </summary>
        internal AuditConfig(Database database)
        {
            m_Database = database;
            m_AuditConfig = new LicenseManagerService.AuditConfig();
        }

        /// <summary>
        /// Create an instance of AuditConfig.
        /// </summary>
        /// <param name="database"></param>
        /// <returns></returns>
        public static AuditConfig CreateAuditConfig(Database database)
        {
            // This makes no server call. The instance only talks to the server when Update runs.
            return new AuditConfig(database);
        }

        /// <summary>
        /// Update the configuration with the values in AuditConfig instance.
        /// </summary>
        /// <returns></returns>
        public int Update()
        {
            try
            {
                // PUT replaces the full configuration, so every field goes out, not only the ones
                // that changed.
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/audit/setconfig");
                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, m_AuditConfig))
                {
                    // The int comes straight from the response body and is not checked here.
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                // Every failure, including network and deserialization errors, reaches the caller
                // as the exception ConvertLMException returns.
                throw Utils.ConvertLMException(ex);
            }
        }
    }
}

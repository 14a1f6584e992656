/*
 * Thin wrappers around LicenseManagerService objects. Their constructors are internal, so only
 * this library creates them. Most also keep the Database the wrapped object belongs to.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// An access control entry of a license manager object.
    /// </summary>
    public class AccessControlEntry
    {
        /// <summary>
        /// The service entry given to the constructor, returned as it was passed.
        /// </summary>
        public LicenseManagerService.AccessControlEntry ACE { get; }

        internal AccessControlEntry(LicenseManagerService.AccessControlEntry ace)
        {
            ACE = ace;
        }
    }

    /// <summary>
    /// A container (organizational unit) of the license manager's object tree.
    /// </summary>
    public class Container
    {
        /// <summary>
        /// Database the container was read from, held next to the service object for later calls.
        /// </summary>
        private readonly Database m_Database;
        private readonly LicenseManagerService.Container m_Container;

        internal Container(Database database, LicenseManagerService.Container container)
        {
            m_Database = database;
            m_Container = container;
        }
    }

    public class ADGSRule
    {
        private readonly Database m_Database;
        private readonly LicenseManagerService.ADGSRule m_Rule;

        internal ADGSRule(Database database, LicenseManagerService.ADGSRule rule)
        {
            m_Database = database;
            m_Rule = rule;
        }
    }

    public class ADGSState
    {
        public DateTime? LastAttempted { get; set; }
        /// <summary>
        /// Plain settable state with no link to a database or service object.
        /// </summary>
        public ADGSResult Result { get; set; }
    }

    public class MailNotificationConfiguration
    {
        private readonly LicenseManagerService.MailNotificationConfiguration m_Configuration;

        internal MailNotificationConfiguration(LicenseManagerService.MailNotificationConfiguration configuration)
        {
            m_Configuration = configuration;
        }
    }

    /// <summary>
    /// A page of the audit report.
    /// </summary>
    public class AuditReporter
    {
        private readonly LicenseManagerService.AuditReporter m_Report;
        private readonly Database m_Database;

        /// <summary>
        /// Reads through to the wrapped report on every access, so a null report makes this throw
        /// NullReferenceException.
        /// </summary>
        public int TotalSize => m_Report.TotalSize;

        internal AuditReporter(LicenseManagerService.AuditReporter report, Database database)
        {
            m_Report = report;
            m_Database = database;
        }
    }
}

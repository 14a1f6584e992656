using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Use to query audit report.
    /// </summary>
    public class AuditQuery
    {
        #region QueryFlags
        /// <summary>
        /// Use to indicate where property has value assigned.
        /// </summary>
        [Flags]
        private enum QueryFlags
        {
            /// <summary>
            /// Each bit records that a property was explicitly set, even to its default value. Only
            /// flagged values are copied to the helper. Bits are never cleared, so once a property
            /// is set it is always sent.
            /// </summary>
            PageSize = 0x00000001,
            PageNumer = 0x00000002,
            StartDate = 0x00000010,
            EndDate = 0x00000020,
            OperatorSID = 0x00000040,
            EventTypes = 0x00000080,
            ObjectClass = 0x00000100,
            ObjectType = 0x00000200,
            AscendingTimeOrder = 0x00000400,
            IsSystemPrincipal = 0x00000800,
            QueryCondition = 0x00001000,
            IsApplicationAccount = 0x00002000,
            IncludeFailureEvent = 0x00004000,
            /// <summary>
            /// No bits set means only the default page number and page size are sent.
            /// </summary>
            NoneFlags = 0x00000000,
        }
        #endregion

        private readonly Database m_Database;
        private readonly LicenseManagerService.AuditQueryHelper m_QueryHelper;
        /// <summary>
        /// These defaults apply on every GetReport unless PageSize or PageNumber was set.
        /// </summary>
        private readonly int defaultPageSize = 20;
        private readonly int defaultPageNumber = 1;
        private QueryFlags m_QueryFlags;
        private int m_PageSize;
        private int m_PageNumber;
        private DateTime m_StartTime;
        private DateTime m_EndTime;
        private bool m_AscendingTimeOrder;
        private string m_OperatorSID;
        private bool m_IsSystemPrincipal;
        private bool? m_IsApplicationAccount;
        private bool? m_IncludeFailureEvent;
        private AuditObject m_AuditObjectClass;
        private AuditObject m_AuditObjectType;
        private HashSet<EventType> m_EventTypes;
        private List<QueryCondition> m_QueryConditions;

        /// <summary>
        /// Indicates how many audit entries should be included on a single page.
        /// </summary>
        public int PageSize
        {
            set
            {
                m_PageSize = value;
                // The flag is set even when value equals the default, so an explicit 20 is still
                // sent.
                m_QueryFlags |= QueryFlags.PageSize;
            }
            get { return m_PageSize; }
        }

        /// <summary>
        /// Indicates which page should be returned in the query.
        /// </summary>
        public int PageNumber
        {
            set
            {
                m_PageNumber = value;
                m_QueryFlags |= QueryFlags.PageNumer;
            }
            get { return m_PageNumber; }
        }

        /// <summary>
        /// Indicates when to start.
        /// </summary>
        public DateTime StartTime
        {
            set
            {
                m_StartTime = value;
                m_QueryFlags |= QueryFlags.StartDate;
            }
            get { return m_StartTime; }
        }

        /// <summary>
        /// Indicates when to end.
        /// </summary>
        public DateTime EndTime
        {
            set
            {
                m_EndTime = value;
                m_QueryFlags |= QueryFlags.EndDate;
            }
            get { return m_EndTime; }
        }

        /// <summary>
        /// Indicates if the time sequence returned should be in ascends.
        /// If false, the default value that specified in database will be used.
        /// </summary>
        public bool AscendingTimeOrder
        {
            set
            {
                m_AscendingTimeOrder = value;
                // Once this is assigned, even false, the value is always sent to the helper.
                m_QueryFlags |= QueryFlags.AscendingTimeOrder;
            }
            get { return m_AscendingTimeOrder; }
        }

        /// <summary>
        /// Indicates who conducts the operation.
        /// </summary>
        public string OperatorSID
        {
            set
            {
                m_OperatorSID = value;
                m_QueryFlags |= QueryFlags.OperatorSID;
            }
            get { return m_OperatorSID; }
        }

        /// <summary>
        /// Determines if SA account is excluded.
        /// </summary>
        public bool IsSystemPrincipal
        {
            set
            {
                m_IsSystemPrincipal = value;
                m_QueryFlags |= QueryFlags.IsSystemPrincipal;
            }
            get { return m_IsSystemPrincipal; }
        }

        /// <summary>
        /// Determines if applicaiton account is excluded or not.
        /// </summary>
        public bool? IsApplicationAccount
        {
            set
            {
                m_IsApplicationAccount = value;
                m_QueryFlags |= QueryFlags.IsApplicationAccount;
            }
            get { return m_IsApplicationAccount; }
        }

        /// <summary>
        /// Determines whether to include failure events.
        /// </summary>
        public bool? IncludeFailureEvent
        {
            set
            {
                m_IncludeFailureEvent = value;
                m_QueryFlags |= QueryFlags.IncludeFailureEvent;
            }
            get { return m_IncludeFailureEvent; }
        }

        /// <summary>
        /// Specifies the set of Event Type.
        /// </summary>
        public HashSet<EventType> EventTypes
        {
            get { return m_EventTypes; }
            set
            {
                m_EventTypes = value;
                m_QueryFlags |= QueryFlags.EventTypes;
            }
        }
        /// <summary>
        /// Specifies the class of object that was audited.
        /// </summary>
        public AuditObject AuditObjectClass
        {
            set
            {
                m_AuditObjectClass = value;
                m_QueryFlags |= QueryFlags.ObjectClass;
            }
            get { return m_AuditObjectClass; }
        }

        /// <summary>
        /// Specifies the type of object that was audited.
        /// </summary>
        public AuditObject AuditObjectType
        {
            set
            {
                m_AuditObjectType = value;
                m_QueryFlags |= QueryFlags.ObjectType;
            }
            get { return m_AuditObjectType; }
        }

        /// <summary>
        /// Provides a set of queries to apply in the SQL query.
        /// </summary>
        public List<QueryCondition> QueryConditions
        {
            get
            {
                return m_QueryConditions;
            }
            set
            {
                m_QueryConditions = value;
                m_QueryFlags |= QueryFlags.QueryCondition;
            }
        }

        internal AuditQuery(Database database)
        {
            m_Database = database;
            // One helper is reused for every GetReport. Fields copied into it in an earlier call
            // stay there, because flags are never cleared.
            m_QueryHelper = new LicenseManagerService.AuditQueryHelper();
        }

        /// <summary>
        /// Create an audit query.
        /// </summary>
        /// <param name="database"></param>
        /// <returns></returns>
        public static AuditQuery CreateAuditQuery(Database database)
        {
            return new AuditQuery(database);
        }

        /// <summary>
        /// Copies only flagged properties into m_QueryHelper. Runs at the start of every GetReport,
        /// so changes made between calls take effect on the next request.
        /// </summary>
        private void SetQueryHelper()
        {
            // set default flags
            m_QueryHelper.PageNumber = this.defaultPageNumber;
            // The defaults must be written first. The PageNumber and PageSize flags below then
            // override them, and otherwise the reused helper keeps each default.
            m_QueryHelper.PageSize = this.defaultPageSize;

            if ((m_QueryFlags & QueryFlags.StartDate) != 0)
            {
                m_QueryHelper.StartTime = m_StartTime;
            }

            if ((m_QueryFlags & QueryFlags.EndDate) != 0)
            {
                m_QueryHelper.EndTime = m_EndTime;
            }

            if ((m_QueryFlags & QueryFlags.AscendingTimeOrder) != 0)
            {
                m_QueryHelper.AscendingTimeOrder = m_AscendingTimeOrder;
            }

            if ((m_QueryFlags & QueryFlags.OperatorSID) != 0)
            {
                m_QueryHelper.OperatorSID = m_OperatorSID;
            }

            if ((m_QueryFlags & QueryFlags.IsSystemPrincipal) != 0)
            {
                m_QueryHelper.IsSystemPrincipal = m_IsSystemPrincipal;
            }

            if ((m_QueryFlags & QueryFlags.IsApplicationAccount) != 0)
            {
                m_QueryHelper.IsApplicationAccount = (bool?)m_IsApplicationAccount;
            }

            if ((m_QueryFlags & QueryFlags.IncludeFailureEvent) != 0)
            {
                m_QueryHelper.IncludeFailureEvent = (bool?)m_IncludeFailureEvent;
            }

            if ((m_QueryFlags & QueryFlags.EventTypes) != 0)
            {
                // This snapshots the set at call time. Later changes to EventTypes are picked up
                // on the next GetReport.
                m_QueryHelper.EventTypes = m_EventTypes.Select(et => (LicenseManagerService.EventType)et).ToArray();
            }

            if ((m_QueryFlags & QueryFlags.ObjectClass) != 0)
            {
                // Enum values are cast by number into the nullable service type. The local and
                // service AuditObject must keep matching values.
                m_QueryHelper.ObjectClass = (LicenseManagerService.AuditObject?)m_AuditObjectClass;
            }

            if ((m_QueryFlags & QueryFlags.ObjectType) != 0)
            {
                m_QueryHelper.ObjectType = (LicenseManagerService.AuditObject?)m_AuditObjectType;
            }

            if ((m_QueryFlags & QueryFlags.PageNumer) != 0)
            {
                m_QueryHelper.PageNumber = m_PageNumber;
            }

            if ((m_QueryFlags & QueryFlags.PageSize) != 0)
            {
                m_QueryHelper.PageSize = m_PageSize;
            }

            if ((m_QueryFlags & QueryFlags.QueryCondition) != 0)
            {
                // Each condition is copied field by field into a new service object, so this copy
                // is not affected when the caller's list changes afterwards.
                m_QueryHelper.QueryConditions = m_QueryConditions.Select(qc => new LicenseManagerService.QueryCondition
                {
                    FieldName = qc.FieldName,
                    ReverseOperator = qc.ReverseOperator,
                    SearchValue = qc.SearchValue,
                    SearchValList = qc.SearchValList.ToArray(),
                    QueryOperator = (LicenseManagerService.SqlQueryOperator)qc.QueryOperator
                }).ToArray();
            }

        }

        /// <summary>
        /// Retrieve audit report, polling once per second until the report count exceeds the given count or the waiting time runs out.
        /// </summary>
        /// <param name="auditReportCount">Waits for the  report count to be greater than this.</param>
        /// <param name="waitingTimeInSec">The length of time in seconds that it will wait for before returning report.</param>
        /// <returns></returns>
        public AuditReporter GetReportWithWaiting(int auditReportCount, int waitingTimeInSec = 20)
        {
            // The expression multiplies by 1000 and then divides by 1000, so it equals
            // waitingTimeInSec. It works as an attempt count. For example, 20 gives up to 20
            // requests about 1 s apart.
            double waitingTimeInMilliSec = (waitingTimeInSec * 1000.0) / 1000.0;
            AuditReporter report;
            do
            {
                try
                {
                    // GetReport already converts failures. Any exception stops polling immediately
                    // instead of retrying.
                    report = GetReport();

                    // Strictly greater: passing the count already present waits for at least one
                    // new entry.
                    if (report.TotalSize > auditReportCount)
                    {
                        return report;
                    }
                }
                catch (Exception ex)
                {
                    throw Utils.ConvertLMException(ex);
                }

                // The sleep runs even after the final attempt, so the total wait is about one
                // second per attempt.
                System.Threading.Thread.Sleep(1000);
            }
            while ((waitingTimeInMilliSec -= 1) > 0);

            // When the time runs out, this returns the last report even though its TotalSize did
            // not exceed auditReportCount.
            return report;
        }

        /// <summary>
        /// Retrieve audit report.
        /// </summary>
        /// <returns></returns>
        public AuditReporter GetReport()
        {
            try
            {
                // The helper must be refreshed before the request is sent, or the properties set
                // since the previous call are not applied.
                SetQueryHelper();
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/audit/getauditreport");
                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, m_QueryHelper))
                {
                    var auditReport = WebUtils.DeserializeFromStream<LicenseManagerService.AuditReporter>(response.GetResponseStream());
                    return new AuditReporter(auditReport, m_Database);
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }
    }
}

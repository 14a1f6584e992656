using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Provides an indication of the state of all the Directory Services Scheduled Jobs 
    /// with Topic of Group License Reconciliation for all organizations.
    /// </summary>
    public sealed class ScimLicensingState
    {
        /// <summary>
        /// Gets or sets the date time of when the last reconciliation was attempted
        /// </summary>
        public DateTime? LastAttempted { get; set; }
        /// <summary>
        /// Gets or sets the current state of the last reconciliation.
        /// </summary>
        public ScheduleRunningState State { get; set; }
    }
}

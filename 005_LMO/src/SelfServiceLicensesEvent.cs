using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where assigned self-service licenses were updated.
    /// </summary>
    public class SelfServiceLicensesEvent : AuditEvent
    {
        /// <summary>
        /// The self-service licenses assigned after the event, filtered to include included only licenses that were updated.
        /// </summary>
        public HashSet<Guid> NewLicenses { get; set; }

        internal SelfServiceLicensesEvent(LicenseManagerService.SelfServiceLicensesEvent licenseEvent)
            : base(licenseEvent.AuditEvent)
        {
            // ToHashSet collapses duplicate GUIDs and does not keep order. A null NewLicenses
            // collection throws ArgumentNullException.
            this.NewLicenses = licenseEvent.NewLicenses.ToHashSet();
        }
    }
}

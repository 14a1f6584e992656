using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents the license validation result.
    /// </summary>
    public class LicenseValidateResult
    {
        /// <summary>
        /// License usage error list.
        /// </summary>
        public List<LicenseUsageErrorInfoFromMigration> LicenseUsageErrorList { get; set; }
    }
}

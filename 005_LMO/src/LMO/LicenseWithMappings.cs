using System;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Contains the definition for the output of BuildLicenseWithMappings service
    /// </summary>
    public sealed class LicenseWithMappings
    {
        /// <summary>
        /// Gets or sets the new license data.
        /// </summary>
        public byte[] LicenseData { get; set; }
        /// <summary>
        /// Gets or sets user licenses old=>new mappings.
        /// </summary>
        public Dictionary<Guid, Guid> UserLicenseMappings { get; set; }
        /// <summary>
        /// Gets or sets application licenses old=>new mappings.
        /// </summary>
        public Dictionary<Guid, Guid> ApplicationLicenseMappings { get; set; }
        /// <summary>
        /// Gets or sets user licenses that is not found in the old license.
        /// </summary>
        public Guid[] SkippedUserLicenses { get; set; }
        /// <summary>
        /// Gets or sets application licenses that are not found in the old license.
        /// </summary>
        public Guid[] SkippedApplicationLicenses { get; set; }
    }
}

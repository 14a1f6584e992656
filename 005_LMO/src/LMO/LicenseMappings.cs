using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Contains the definition for individual license mapping relationship, 
    /// to describe how license resources and license blocks should be mapped from one license data to be new license data.
    /// </summary>
    public sealed class LicenseMappings
    {
        /// <summary>
        /// Gets or sets the user licenses old=>new mappings.
        /// </summary>
        public List<LicenseMapping> UserLicenseMappings { get; set; }
        /// <summary>
        /// Gets or sets the application licenses old=>new mappings.
        /// </summary>
        public List<LicenseMapping> ApplicationLicenseMappings { get; set; }
        /// <summary>
        /// Gets or sets the new user licenses that does not exist before.
        /// </summary>
        public List<LicenseResource> NewUserLicenses { get; set; }
        /// <summary>
        /// Gets or sets the new application licenses that does not exist before.
        /// </summary>
        public List<LicenseResource> NewApplicationLicenses { get; set; }
    }
}

using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Contains the definition for a license resource returned in the License Mapping Result
    /// </summary>
    public sealed class LicenseResource
    {
        /// <summary>
        /// Gets or sets the name of the license block.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the GUID of the license block.
        /// </summary>
        public Guid Uuid { get; set; }
    }
}

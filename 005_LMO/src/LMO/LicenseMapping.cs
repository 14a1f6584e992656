using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Contains the definition of a license mapping entry to map license resource from one source to another. 
    /// This value is not to be interpreted as the actual permission resource name and guid.
    /// </summary>
    public sealed class LicenseMapping
    {
        /// <summary>
        /// Gets or sets the license resource before mapping.
        /// </summary>
        public LicenseResource CurrentResource { get; set; }
        /// <summary>
        /// Gets or sets the license resource after mapping.
        /// </summary>
        public LicenseResource NewResource { get; set; }
        /// <summary>
        /// Gets or sets whether this mapping is automatically mapped. If not mapped, manual mapping is required by the user.
        /// </summary>
        public bool AutoMapped { get; set; }
    }
}

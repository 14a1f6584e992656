using System;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents license usage error info from migration.
    /// </summary>
    public class LicenseUsageErrorInfoFromMigration
    {
        /// <summary>
        /// The amount licensed in the new license.
        /// </summary>
        public int AllocatedAmount { get; set; }

        /// <summary>
        /// The amount required to fit allocated users.
        /// </summary>
        public int LicensedAmount { get; set; }

        /// <summary>
        /// Hint about the product/user group this error is about.
        /// </summary>
        public string ContextHint { get; set; }

        /// <summary>
        /// Hint about the resource that is under-licensed.
        /// </summary>
        public string ResourceNameHint { get; set; }

        /// <summary>
        /// ID of the under-licensed resource.
        /// </summary>
        public Guid ResourceUuid { get; set; }

        /// <summary>
        /// ID of the license block which is associated with the under-licensed resource.
        /// </summary>
        public Guid LicenseBlockUuid { get; set; }

        /// <summary>
        /// Hint of the new product/user group this error is about.
        /// </summary>
        public string NewContextHint { get; set; }

        /// <summary>
        /// Hint about the new resource that is under-licensed.
        /// </summary>
        public string NewResourceNameHint { get; set; }

        /// <summary>
        /// ID of the new under-licensed resource.
        /// </summary>
        public Guid NewResourceUuid { get; set; }

        /// <summary>
        /// ID of the new license block which is associated with the under-licensed resource.
        /// </summary>
        public Guid NewLicenseBlockUuid { get; set; }
    }
}

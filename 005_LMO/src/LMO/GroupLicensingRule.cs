using System;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Contains the definition for a Group Licensing Rule when retrieving the rule from Directory Services 
    /// or when configuring group memership licensing.
    /// </summary>
    public sealed class GroupLicensingRule
    {
        /// <summary>
        /// Gets or sets whether the rule is disabled.
        /// </summary>
        public bool Disabled { get; set; }
        /// <summary>
        /// Gets or sets the SID of the group.
        /// </summary>
        public string GroupSid { get; set; }
        /// <summary>
        /// Gets or sets the name of the group.
        /// </summary>
        public string GroupName { get; set; }
        /// <summary>
        /// Gets or sets the organization id of the group.
        /// </summary>
        public int Organization { get; set; }
        /// <summary>
        /// Gets or sets the GUID of the license that group license rule will use for granting the license to group member.
        /// </summary>
        public Guid License { get; set; }
    }
}

using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// ScimSettings
    /// </summary>
    public class ScimSettings
    {
        /// <summary>
        /// ProviderID
        /// </summary>
        public int ProviderID { get; set; }

        /// <summary>
        /// ScimEnabled
        /// </summary>
        public bool ScimEnabled { get; set; }

        /// <summary>
        /// ScimType
        /// </summary>
        public ScimType ScimType { get; set; }

        /// <summary>
        /// OrganizationID
        /// </summary>
        public int OrganizationID { get; set; }

        /// <summary>
        /// LicenseTypeUuid
        /// </summary>
        public Guid LicenseTypeUuid { get; set; }

        /// <summary>
        /// ServiceAccountSid
        /// </summary>
        public string ServiceAccountSid { get; set; }

        /// <summary>
        /// BaseUrl
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Username
        /// </summary>
        public string Username { get; set; }


        /// <summary>
        /// Users won't get license assigned by default unless it's added to a 
        /// license assignment rule (group).
        /// </summary>
        public bool GroupBasedLicensing { get; set; }

        /// <summary>
        /// A list of licensing rules
        /// </summary>
        public GroupLicensingRule[] Rules { get; set; }

    }
}

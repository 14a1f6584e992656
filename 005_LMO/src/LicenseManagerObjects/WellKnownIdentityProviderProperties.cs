namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Collection of some well known key names in IdentityProvider/ScimProvider Properties.
    /// </summary>
    public class WellKnownIdentityProviderProperties
    {
        // IdentityProvider/ScimProvider properties
        /// <summary>
        /// Set to true to enable synchronization process.
        /// </summary>
        public const string EnableSync = "EnableSync";

        /// <summary>
        /// A comma-separated list of servers. Identity provider sync process will failover 
        /// to next available host for any failed calls.
        /// </summary>
        public const string FailoverHosts = "FailoverHosts";

        /// <summary>
        /// Authentication type used to bind.
        /// </summary>
        public const string LoginAuthType = "LoginAuthType";
        /// <summary>
        /// Domain of the login account.
        /// </summary>
        public const string LoginDomain = "LoginDomain";

        /// <summary>
        /// Login account used to bind. Two types of account format are supported: "domain\username", "username@domain".
        /// </summary>
        public const string LoginUser = "LoginUser";
        /// <summary>
        /// Password for the login user.
        /// </summary>
        public const string LoginPassword = "LoginPassword";

        // Ldap identity provider poperties
        /// <summary>
        /// Ldap schema type.
        /// </summary>
        public const string LdapSchemaType = "LdapSchemaType";
        /// <summary>
        /// Search root.
        /// </summary>
        public const string LdapSearchRoot = "LdapSearchRoot";
        /// <summary>
        /// First name attribute.
        /// </summary>
        public const string LdapFirstNameAttr = "LdapFirstNameAttr";
        /// <summary>
        /// Last name attribute.
        /// </summary>
        public const string LdapLastNameAttr = "LdapLastNameAttr";
        /// <summary>
        /// Department attribute.
        /// </summary>
        public const string LdapDepartmentAttr = "LdapDepartmentAttr";
        /// <summary>
        /// Display name attribute.
        /// </summary>
        public const string LdapDisplayNameAttr = "LdapDisplayNameAttr";
        /// <summary>
        /// Email name attribute.
        /// </summary>
        public const string LdapEmailAttr = "LdapEmailAttr";
        /// <summary>
        /// Manager attribute.
        /// </summary>
        public const string LdapManagerAttr = "LdapManagerAttr";
        /// <summary>
        /// Unique name attribute.
        /// </summary>
        public const string LdapUniqueNameAttr = "LdapUniqueNameAttr";

        /// <summary>
        /// attribute to load as BASE64 thumbnail
        /// </summary>
        public const string LdapThumbnailAttr = "LdapThumbnailAttr";

        /// <summary>
        /// Set to true to not generate SID for users/groups.
        /// </summary>
        public const string UseRealSid = "UseRealSid";

        /// <summary>
        /// Background color of the login button in hex format, e.g. #0d6efd.
        /// </summary>
        public const string FederationLoginButtonColor = "FederationLoginButtonColor";
        /// <summary>
        /// Set to true to hide the login page, automatically authenticate using a single configured identity provider.
        /// </summary>
        public const string HideFromLoginPage = "HideFromLoginPage";
    }
}

using System;
using Newtonsoft.Json;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Specifies queryable fields on the query conditions.
    /// </summary>
    public class SqlQueryField
    {
        /// <summary>
        /// Specify the name field.
        /// </summary>
        public const string Name = "name";

        /// <summary>
        /// Specify the id field.
        /// </summary>
        public const string ID = "id";

        /// <summary>
        /// Specify the sid field.
        /// </summary>
        public const string SID = "sid";

        /// <summary>
        /// Specify the uuid field.
        /// </summary>
        public const string Uuid = "uuid";

        /// <summary>
        /// Specify the host field.
        /// </summary>
        public const string Host = "host";

        /// <summary>
        /// Specify the user license field.
        /// </summary>
        public const string UserLicense = "user_license";

        /// <summary>
        /// Specify the object sid field.
        /// </summary>
        public const string ObjectSID = "object_sid";

        /// <summary>
        /// Specify the uri field.
        /// </summary>
        public const string URI = "uri";

        /// <summary>
        /// Specify the MAC address field.
        /// </summary>
        public const string MACAddress = "mac_address";

        /// <summary>
        /// Specify the config value field.
        /// </summary>
        public const string ConfigValue = "config_value";

        /// <summary>
        /// Specify the container ID field.
        /// </summary>
        public const string ContainerID = "container_id";

        /// <summary>
        /// Specify the provider ID field.
        /// </summary>
        public const string ProviderID = "provider_id";

        /// <summary>
        /// Specify the namespace ID field.
        /// </summary>
        public const string NamespaceID = "namespace_id";

        /// <summary>
        /// Specify the type field.
        /// </summary>
        public const string Type = "type";

        /// <summary>
        /// Specify the first name field.
        /// </summary>
        public const string FirstName = "first_name";

        /// <summary>
        /// Specify the last name field.
        /// </summary>
        public const string LastName = "last_name";

        /// <summary>
        /// Specify the display name field.
        /// </summary>
        public const string DisplayName = "display_name";

        /// <summary>
        /// Specify the email address field.
        /// </summary>
        public const string Email = "email_address";

        /// <summary>
        /// Specify the user field.
        /// </summary>
        public const string User = "user";
    }
}

/*
 * Holds LMO-side objects: a realm database specification, a token-parameter bag, and ServerObject
 * subclasses that keep every JSON field in their extension-data dictionary. ADUserInfo.Create is
 * the only method, and it returns its argument.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    // Plain objects the server returns as they are, and the specification of a new realm database.

    public class DatabaseSpec
    {
        public class Credential
        {
            public string UserName { get; set; }
            public string Password { get; set; }
        }

        public Server Server { get; set; }
        public string DatabaseName { get; set; }
        public string RealmName { get; set; }
        public string SQLServerName { get; set; }
        /// <summary>
        /// DBMSType here is the LMO enum, with SqlServer 0 and Oracle 1, while
        /// LicenseDatabase.DBMSType is an int, so moving between them is a cast.
        /// </summary>
        public DBMSType DBMSType { get; set; }
        public Credential DBMSCredential { get; set; }
        public bool Encrypt { get; set; }
        public bool TrustServerCertificate { get; set; }
    }

    /// <summary>
    /// Same members as LicenseManagerService.GetUnsignedTokenParameters but a separate type, so
    /// neither is assignable to the other.
    /// </summary>
    public class GetUnsignedTokenParameters
    {
        public Dictionary<string, string[]> Claims { get; set; }
        public string[] HostIDs { get; set; }
        public string IdentityProviderName { get; set; }
        public bool IsLocalPrincipal { get; set; }
        public string SidString { get; set; }
    }

    public class ActivityEvent : LicenseManagerService.ServerObject
    {
    }

    public class SamlRequestParameters : LicenseManagerService.ServerObject
    {
    }

    public class StsHost : LicenseManagerService.ServerObject
    {
    }

    public class MfaSecretPacket : LicenseManagerService.ServerObject
    {
    }

    public class ScimServiceConfig : LicenseManagerService.ServerObject
    {
    }

    public class ADUserInfo : LicenseManagerService.ServerObject
    {
        /// <summary>
        /// Returns info itself and never reads database, so a null info gives null back.
        /// </summary>
        public static ADUserInfo Create(Database database, ADUserInfo info)
        {
            return info;
        }
    }
}

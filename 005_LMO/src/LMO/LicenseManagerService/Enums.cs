/*
 * Declares the enums the LMWS data objects use. Several name no members and hold only numeric
 * values, while UserFlags is a bit set.
 */
using System;

namespace Obnevio.LicenseManager.LMO.LicenseManagerService
{
    [Flags]
    public enum UserFlags
    {
        None = 0, ObnevioUser = 0x1, LdapUser = 0x2, SamlUser = 0x4, UseOwnAudit = 0x8, Protected = 0x10, Disabled = 0x20, MfaRequired = 0x40,
        /// <summary>
        /// Each member is a distinct bit, so Protected | Disabled is 0x30 (48).
        /// </summary>
        UseOwnMfaSetting = 0x80, ApplicationAccount = 0x100, ManagedByScim = 0x200, IgnorePasswordExpiration = 0x400, LockPassword = 0x800
    }

    public enum EventType { }
    public enum AuditObject { }
    public enum SqlQueryOperator { Equal }
    public enum TimeUnitType { }
    public enum SamlContactType { }
    public enum IdentityProviderType { ActiveDirectory, ObnevioServer, ObnevioDirectoryServer, LDAP, SAML }
    public enum ADGSSTATETYPE { Success, Failure, Executing }
}

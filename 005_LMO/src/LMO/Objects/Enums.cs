/*
 * Declares the LMO enums, flag sets and fixed identifiers. Flag enums name single bits to combine
 * with |, and plain enums number their members from 0 in declaration order. Several enums share a
 * name with LicenseManagerService ones but are separate types, so values cross between them only
 * by cast.
 */
using System;

namespace Obnevio.LicenseManager.LMO
{
    [Flags]
    public enum LicenseDatabaseFlags { kLicenseInvalid = 0x1, kLockedDown = 0x2 }

    /// <summary>
    /// Success is 0 and Failure is -1. Any other int cast to this enum is kept as an unnamed value.
    /// </summary>
    public enum LicenseManagerServiceResult { Success = 0, Failure = -1 }

    public enum ADGSResult { Success, Fail, Running, Unknown }

    /// <summary>Kind of licence asked for by GetLicense; travels as its int value.</summary>
    public enum LicenseType { LT_STANDARD = 0, LT_MAINTENANCE = 1 }

    public enum AttributeValueType { String, Binary }

    public enum LicenseRenewalStatus { Success, Failure, Pending, Declined }

    public enum AuditObject { }

    public enum EventType { }

    public enum TimeUnitType { Day, Week, Month, Year }

    /// <summary>
    /// Members number 0 to 7 in order, so Like is 6 and In is 7. Only Equal has a named counterpart
    /// in the LicenseManagerService copy.
    /// </summary>
    public enum SqlQueryOperator { Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual, Like, In }

    public enum SamlContactType { Technical, Support, Administrative, Billing, Other }

    public enum IdentityProviderType { ActiveDirectory, ObnevioServer, ObnevioDirectoryServer, LDAP, SAML }

    public enum NameFormatType { }

    [Flags]
    public enum NameFormats { LFDS = 0x1, SID = 0x2 }

    public enum ScimType { }

    public enum ScheduleRunningState { }

    public enum SubscriptionProtocolType { }

    public enum ObnevioProduct { }

    public enum DBMSType { SqlServer, Oracle }

    public enum AccountType { User, Group }

    [Flags]
    public enum MemberFlags { Disabled = 0x1, AppAccount = 0x2 }

    [Flags]
    public enum MailServerFlags { kUseDefaultCredentials = 0x1, kUseSsl = 0x2 }

    /// <summary>
    /// User is 0 and Group is 1, the same values AccountType gets implicitly.
    /// </summary>
    public enum TrusteeType { User = 0, Group = 1 }

    [Flags]
    public enum TrusteeListingFlags { kSystemUser = 0x1 }

    public enum UserListingQuirks { kDefaultQuirks = 0 }

    public static class Constants
    {
        /// <summary>
        /// Being a const, this requires Database.kRootContainerID to be a compile-time constant as
        /// well.
        /// </summary>
        public const int ROOT_CONTAINER_ID = Database.kRootContainerID;
    }

    public static class WellKnownResourceType
    {
        /// <summary>
        /// These are static readonly because a Guid cannot be a const. Guid compares by value, so
        /// == against a Guid read elsewhere matches when the digits match.
        /// </summary>
        public static readonly Guid Databases = new Guid("6f6d1c1a-2d6b-4f0e-9a43-0d1f6e1b0001");
        public static readonly Guid FullConcurrentUsers = new Guid("6f6d1c1a-2d6b-4f0e-9a43-0d1f6e1b0002");
        public static readonly Guid RetrievalConcurrentUsers = new Guid("6f6d1c1a-2d6b-4f0e-9a43-0d1f6e1b0003");
        public static readonly Guid PublicPortalUsers = new Guid("6f6d1c1a-2d6b-4f0e-9a43-0d1f6e1b0004");
        public static readonly Guid PublicPortalCpus = new Guid("6f6d1c1a-2d6b-4f0e-9a43-0d1f6e1b0005");
        public static readonly Guid PublicPortalDualCpus = new Guid("6f6d1c1a-2d6b-4f0e-9a43-0d1f6e1b0006");
        public static readonly Guid PublicPortalMultiCpus = new Guid("6f6d1c1a-2d6b-4f0e-9a43-0d1f6e1b0007");
        public static readonly Guid SecurityProfiles = new Guid("6f6d1c1a-2d6b-4f0e-9a43-0d1f6e1b0008");
        public static readonly Guid AgendaManagerProfiles = new Guid("6f6d1c1a-2d6b-4f0e-9a43-0d1f6e1b0009");
    }

    public interface ITrustee { }

    public interface IHasPasswordPolicy { }

    public interface IRegistryHelper { object GetHKLMRegistryValue(string registryPath, string valueName); }

    public interface IIssueTokenGenerator { string HttpIssueToken(Database database, string xmlRST, string sourceIP); }
}

namespace Obnevio.LicenseManager.LMO
{
    public abstract class AdGroupManagementBase
    {
        /// <summary>
        /// SamAccountName is 0 and UPN is 1.
        /// </summary>
        public enum GroupNameFormat { SamAccountName, UPN }
    }
}

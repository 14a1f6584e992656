/*
 * Declares the request and response shapes that Newtonsoft.Json reads and writes through their
 * public properties. Most classes only hold data. Types derived from ServerObject keep any JSON
 * property that matches no member in an extension-data dictionary, so the property survives
 * reading and writing back. MasterLicense nests ApplicationLimit, KeyedConcurrentLicense and
 * UserLicense arrays, and listing helpers carry SortCondition and QueryCondition arrays.
 * Enum-typed members here resolve to this namespace's enums, not to the like-named enums of the
 * enclosing LMO namespace.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obnevio.LicenseManager.LMO.LicenseManagerService
{
    // The JSON data objects the license manager web service (LMWS) exchanges.

    /// <summary>An object the client only passes through: every field the server sends is kept and sent back.</summary>
    public abstract class ServerObject
    {
        /// <summary>
        /// JsonExtensionData makes Json.NET put every incoming property that matches no other
        /// member of the concrete class into this dictionary, keyed by its JSON name, and write
        /// each entry back as a top-level property on serialization. For the empty subclasses that
        /// is every property, and for AuditReporter every property but TotalSize. Values stay
        /// JToken trees, so nested objects and arrays are kept without being mapped to types.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Properties { get; set; }
    }

    /// <summary>
    /// Both members are strings. DetachLicenseDatabaseArgs embeds this whole object rather than
    /// just the Token text.
    /// </summary>
    public class SessionToken { public string Token { get; set; } public string ApiVersion { get; set; } }

    public class LicenseDatabase
    {
        public string Name { get; set; } public string RealmName { get; set; } public string LegacyName { get; set; } public string SQLServer { get; set; }
        /// <summary>
        /// DBMSType and Flags are plain ints. The LMO enums DBMSType and LicenseDatabaseFlags can
        /// be cast to and from them: Oracle is 1, and kLicenseInvalid | kLockedDown is 3.
        /// </summary>
        public int DBMSType { get; set; } public int Flags { get; set; }
    }

    public class MasterLicense
    {
        /// <summary>
        /// Expiration is nullable, so a JSON null or a missing property leaves it null rather than
        /// DateTime.MinValue.
        /// </summary>
        public Guid SiteGuid { get; set; } public DateTime? Expiration { get; set; } public int LicenseFeaturesMask { get; set; }
        public string HostID { get; set; } public string HostFingerprint { get; set; } public string EncryptedKey { get; set; } public string User { get; set; } public string Company { get; set; }
        /// <summary>
        /// DomainNames starts as an empty array, so a license read from JSON without that property
        /// still gives a non-null array. A JSON array replaces it, and an explicit null sets it to
        /// null. The other arrays and dictionaries have no initializer and are null when absent.
        /// </summary>
        public Guid[] LicenseTypeOrder { get; set; } public string[] DomainNames { get; set; } = new string[0]; public int MaximumDomainCount { get; set; }
        public Dictionary<Guid, int> NamedUserLicenses { get; set; } public Dictionary<Guid, string> UserLicenseNames { get; set; }
        public Dictionary<Guid, string[]> Restrictions { get; set; } public string[] Features { get; set; }
        /// <summary>
        /// JSON object keys are strings, so Json.NET converts each key to the dictionary's key
        /// type. An inner key "8" becomes the int 8, and outer keys are parsed as GUID text.
        /// </summary>
        public Dictionary<Guid, Dictionary<int, Guid>> PublicPortalBlockSizeToGuidMap { get; set; }
        /// <summary>
        /// The name-to-Guid and Guid-to-name maps have their key and value types swapped. Nothing
        /// in these classes keeps the two in step.
        /// </summary>
        public Dictionary<Guid, Dictionary<string, Guid>> TalliedFeatureNameToGuidMap { get; set; }
        public Dictionary<Guid, Dictionary<Guid, string>> TalliedFeatureGuidToNameMap { get; set; }
        /// <summary>
        /// Each ApplicationLimit also carries its own Uuid. The dictionary key is a separate value
        /// and is not checked against it here.
        /// </summary>
        public Dictionary<Guid, ApplicationLimit> ApplicationLimits { get; set; }
        public KeyedConcurrentLicense[] KeyedConcurrentLicenses { get; set; } public UserLicense[] UserLicenses { get; set; }
    }

    public class ApplicationLimit
    {
        public Guid Uuid { get; set; } public int ProductID { get; set; }
        public string Name { get; set; } public string Serial { get; set; } public string Version { get; set; } public string MinimumVersion { get; set; } public string MaximumVersion { get; set; }
        /// <summary>
        /// Instances is int? while PageLimit is int. So only Instances can tell a null or missing
        /// value apart from 0.
        /// </summary>
        public DateTime? Expiration { get; set; } public int PageLimit { get; set; } public int? Instances { get; set; }
        public Dictionary<Guid, int> PooledResources { get; set; } public Dictionary<int, int> PublicPortalBlocks { get; set; }
        public bool RequiresConn { get; set; } public bool AcceptConns { get; set; } public bool RequiresFingerprint { get; set; } public bool RequiresUniqueSerial { get; set; }
        public bool NoRegistration { get; set; } public bool TallyFeatures { get; set; } public bool NoNamedUsers { get; set; } public bool AllowSubmitterUsers { get; set; }
        public bool AllowRepositoryNamedUsers { get; set; } public bool AllowMultiplePublicPortalBlocks { get; set; } public bool AllowKeyedConcurrentLicenses { get; set; }
        public bool AllowLfLic { get; set; } public bool AllowLfLicx { get; set; }
        /// <summary>
        /// Features maps names to int?, so an entry can exist with a null count.
        /// </summary>
        public Dictionary<string, int?> Features { get; set; } public Dictionary<string, string[]> Bundles { get; set; }
        public string[] AddOns { get; set; } public string[] Modules { get; set; } public Guid[] LicenseLinks { get; set; }
        /// <summary>
        /// Starts as an empty array, so an absent property leaves a non-null, empty list, as with
        /// DomainNames.
        /// </summary>
        public SubscriptionProtocol[] SubscriptionProtocols { get; set; } = new SubscriptionProtocol[0];
    }

    public class SubscriptionProtocol { public int ProtocolType { get; set; } public int DefaultPort { get; set; } }

    public class KeyedConcurrentLicense
    {
        public string Key { get; set; } public int FullLicenseCount { get; set; } public Guid FullLicenseUuid { get; set; }
        public int RetrievalLicenseCount { get; set; } public Guid RetrievalLicenseUuid { get; set; } public string[] Restrictions { get; set; }
    }

    public class UserLicense { public Guid Guid { get; set; } public string Name { get; set; } public int Instances { get; set; } public DateTime? Expiration { get; set; } public string[] Restrictions { get; set; } }

    public class Application
    {
        public Guid ApplicationUuid { get; set; } public Guid LicenseBlockUuid { get; set; }
        /// <summary>
        /// HostID here is an int, unlike the string MasterLicense.HostID, so neither can be
        /// assigned to the other directly.
        /// </summary>
        public int HostID { get; set; } public int ListeningPort { get; set; } public int NotificationMask { get; set; } public int NotificationProtocol { get; set; }
        public int NotificationDeliveryType { get; set; } public int LicensingType { get; set; }
        public string Comments { get; set; } public string NotificationEndpoint { get; set; }
        public bool EnableSubscription { get; set; } public bool NotificationCustomConfigEnabled { get; set; }
        public Version Version { get; set; } public string[] InstanceFeatures { get; set; }
        public Dictionary<Guid, int> PooledResources { get; set; } public Dictionary<Guid, int> NamedUserLicenses { get; set; } public Dictionary<Guid, int> KeyedConcurrentLicenses { get; set; }
        public Dictionary<int, int> PublicPortalBlocks { get; set; }
    }

    public class Host
    {
        public int ID { get; set; } public int ContainerID { get; set; }
        public string Name { get; set; } public string MACAddress { get; set; } public string Fingerprint1 { get; set; } public string Fingerprint2 { get; set; } public string Comments { get; set; }
    }

    public class Device
    {
        public int ID { get; set; } public int ContainerID { get; set; } public int Flags { get; set; }
        public string Name { get; set; } public string MACAddress { get; set; } public string Comments { get; set; } public Guid[] Licenses { get; set; }
    }

    public class User
    {
        public int ID { get; set; } public int ContainerID { get; set; } public int ProviderID { get; set; } public int PasswordUsesLeft { get; set; }
        public string SIDString { get; set; } public string Name { get; set; } public string SamlNameID { get; set; } public string DisplayName { get; set; } public string UPN { get; set; }
        public string Comments { get; set; } public string ContainerName { get; set; } public string Namespace { get; set; }
        /// <summary>
        /// FlagsEnum is a bit set. SamlUser plus Disabled is 0x24 (36), and (FlagsEnum &amp;
        /// UserFlags.Disabled) != 0 tests a single bit. Without a StringEnumConverter, Json.NET
        /// writes it as the number.
        /// </summary>
        public UserFlags FlagsEnum { get; set; } public Guid[] Licenses { get; set; } public bool HasMfaSecret { get; set; } public bool Locked { get; set; }
        public DateTime? LastLoginSuccessTime { get; set; } public DateTime? UnlockTime { get; set; }
    }

    public class UserUpdateHelper
    {
        /// <summary>
        /// ID has no null form, so it always holds a value, 0 if never set.
        /// </summary>
        public int ID { get; set; } public string Name { get; set; } public string Comments { get; set; } public string Password { get; set; } public string OldPassword { get; set; } public string SamlNameID { get; set; }
        /// <summary>
        /// These are nullable so a helper can leave them null, which is distinct from 0 or
        /// UserFlags.None.
        /// </summary>
        public int? ContainerID { get; set; } public int? ProviderID { get; set; } public int? PasswordUsesLeft { get; set; } public UserFlags? FlagsEnum { get; set; }
        public Guid[] Licenses { get; set; } public bool? OverwriteSamlMapping { get; set; }
    }

    public class Group
    {
        /// <summary>
        /// ProviderId is nullable and spelled with a lower-case d, unlike User.ProviderID. Json.NET
        /// falls back to case-insensitive matching when reading, but writes this one as
        /// "ProviderId".
        /// </summary>
        public int ID { get; set; } public int ContainerID { get; set; } public int? ProviderId { get; set; }
        public string SIDString { get; set; } public string Name { get; set; } public string Comments { get; set; } public string EffectiveNamespace { get; set; } public UserFlags FlagsEnum { get; set; }
    }

    public class MemberAttributes
    {
        public int ID { get; set; } public int OrganizationID { get; set; } public int AccountType { get; set; } public int Flags { get; set; }
        public string SIDString { get; set; } public string Name { get; set; } public string DisplayName { get; set; } public string OrganizationName { get; set; }
        public Guid[] Licenses { get; set; } public DateTime? LastLoginSuccessTime { get; set; }
    }

    public class MemberPaginationResult { public int PageSize { get; set; } public int PageNumber { get; set; } public int TotalNumber { get; set; } public Guid QueryKey { get; set; } public MemberAttributes[] Members { get; set; } }

    public class UserPaginationResult { public int TotalNumber { get; set; } public bool IsPartialResult { get; set; } public User[] Users { get; set; } }

    public class UserListingParameters
    {
        public int PageSize { get; set; } public int PageNumber { get; set; } public int NameMatchType { get; set; } public int PosFlag { get; set; } public int NegFlag { get; set; } public int Quirks { get; set; }
        /// <summary>
        /// These filters are nullable, so a filter set to 0 is a real value to match while null is
        /// no filter.
        /// </summary>
        public int? ID { get; set; } public int? ContainerID { get; set; } public int? NamespaceID { get; set; } public int? ProviderID { get; set; }
        public string SID { get; set; } public string Name { get; set; } public string DisplayName { get; set; } public string Email { get; set; } public string FirstName { get; set; }
        public string LastName { get; set; } public string User { get; set; } public string Namespace { get; set; } public Guid[] Licenses { get; set; }
    }

    public class TrusteeListingHelper
    {
        public int PageSize { get; set; } public int PageNumber { get; set; } public int InclusiveFlags { get; set; } public int ExclusiveFlags { get; set; } public Guid QueryKey { get; set; }
        /// <summary>
        /// OrderByList is an array, so the sort conditions are serialized in array order.
        /// </summary>
        public SortCondition[] OrderByList { get; set; } public QueryCondition[] QueryConditions { get; set; }
    }

    public class SortCondition { public string FieldName { get; set; } public bool Reverse { get; set; } }

    public class QueryCondition
    {
        /// <summary>
        /// SearchValue and SearchValList are typed object, so Json.NET writes whatever runtime type
        /// they hold. On reading it yields primitives or JToken trees: a JSON integer such as 5
        /// comes back as long 5, not int.
        /// </summary>
        public string FieldName { get; set; } public bool ReverseOperator { get; set; } public object SearchValue { get; set; } public object[] SearchValList { get; set; }
        /// <summary>
        /// This namespace's SqlQueryOperator names only Equal (0). The LMO enum of the same name
        /// also has Equal as 0, so a cast keeps the number: LMO Like becomes the unnamed value 6
        /// here.
        /// </summary>
        public SqlQueryOperator QueryOperator { get; set; } public int MatchType { get; set; }
    }

    /// <summary>
    /// Json.NET writes byte arrays as base64 strings, so each binary claim travels as an array of
    /// base64 strings. Each string claim likewise holds several values under one name.
    /// </summary>
    public class TrusteeClaims { public Dictionary<string, string[]> StringClaims { get; set; } public Dictionary<string, byte[][]> BinaryClaims { get; set; } }

    /// <summary>
    /// Unlike TrusteeClaims, each attribute name maps to a single value.
    /// </summary>
    public class TrusteeAttributes { public Dictionary<string, string> StringAttributes { get; set; } public Dictionary<string, byte[]> BinaryAttributes { get; set; } }

    public class SidAndName { public string SID { get; set; } public string Name { get; set; } public string Namespace { get; set; } }

    public class UserImportResult { public string SID { get; set; } public string Name { get; set; } public string Error { get; set; } }

    public class LicenseUsageErrorInfo
    {
        public Guid ResourceUuid { get; set; } public Guid LicenseBlockUuid { get; set; } public int AllocatedAmount { get; set; } public int LicensedAmount { get; set; }
        /// <summary>
        /// Each entry names a resource and a license block by Guid, with the allocated and licensed
        /// counts side by side. This class does not compare them.
        /// </summary>
        public string ContextHint { get; set; } public string ResourceNameHint { get; set; }
    }

    public class LicenseUpdateResult { public MasterLicense NewMasterLicense { get; set; } public LicenseUsageErrorInfo[] LicenseUsageErrorList { get; set; } }

    /// <summary>
    /// MasterLicense is raw bytes (base64 on the wire), not a MasterLicense object. RenewalTime is
    /// non-nullable, so a missing value reads as DateTime.MinValue. Status is an int that LMO's
    /// LicenseRenewalStatus can be cast to, with Success as 0.
    /// </summary>
    public class MasterLicenseRenewalInfo { public byte[] MasterLicense { get; set; } public DateTime RenewalTime { get; set; } public int Status { get; set; } }

    public class IdentityProvider
    {
        /// <summary>
        /// IdentityProviderType is an int here, while IdentityProviderListingHelper.Types uses the
        /// enum. Both enum copies number ActiveDirectory 0 through SAML 4, so SAML casts to 4.
        /// </summary>
        public int ID { get; set; } public int IdentityProviderType { get; set; } public string Name { get; set; } public string Host { get; set; } public bool AuthenticationEnabled { get; set; }
        public Dictionary<string, string> Configurations { get; set; } public TokenSigningCertificate[] Certificates { get; set; }
    }

    public class IdentityProviderListingHelper { public bool FederationEnabled { get; set; } public bool IncludeCertificates { get; set; } public bool IncludeConfigurations { get; set; } public IdentityProviderType[] Types { get; set; } }

    public class TokenSigningCertificate
    {
        /// <summary>
        /// RawBase64 stays a string, unlike the byte[] members elsewhere, so it is not decoded when
        /// read.
        /// </summary>
        public int ProviderID { get; set; } public string Thumbprint { get; set; } public string Subject { get; set; } public string Notes { get; set; } public string RawBase64 { get; set; } public DateTime? Expiration { get; set; }
    }

    public class TokenSigningCertificateUpdateHelper { public int ProviderID { get; set; } public string Thumbprint { get; set; } public string Notes { get; set; } }

    public class SamlOrganization { public string Name { get; set; } public string DisplayName { get; set; } public string Url { get; set; } }

    public class SamlContact
    {
        public string GivenName { get; set; } public string SurName { get; set; } public string EmailAddress { get; set; } public string TelephoneNumber { get; set; } public string Company { get; set; }
        /// <summary>
        /// This namespace's SamlContactType names no members, so a value cast from LMO's enum, such
        /// as Administrative as 2, is held as an unnamed number.
        /// </summary>
        public SamlContactType ContactType { get; set; }
    }

    public class ClaimMapping { public string Target { get; set; } public string Source { get; set; } public string Format { get; set; } }

    public class ProxyFederatedProvider { public int ProviderID { get; set; } public string IdentifyingAttributeSource { get; set; } public string IdentifyingAttributeFormat { get; set; } }

    public class SamlMetadata { public string Certificate { get; set; } public SamlSettings SamlSettings { get; set; } }

    public class SamlMetadataParameters { public DateTime? ExpirationDate { get; set; } }

    public class FederationMetadata { public string XmlMetadata { get; set; } public string Issuer { get; set; } public string Endpoint { get; set; } public string[] Certificates { get; set; } }

    /// <summary>
    /// Has no members of its own, so every property of its JSON lands in Properties.
    /// </summary>
    public class FederationLoginOption : ServerObject { }

    public class STSSettings
    {
        public int ID { get; set; } public string DisplayName { get; set; } public string SamlEndpoint { get; set; } public string SamlIdpDiscoveryEndpoint { get; set; } public string SamlSingleLogoutEndpoint { get; set; }
        public string[] HostAliases { get; set; }
    }

    public class AttributeDefinition { public int ID { get; set; } public int DataType { get; set; } public string URI { get; set; } }

    /// <summary>
    /// Same members as AttributeDefinition, but a separate type, so one is not assignable to the
    /// other.
    /// </summary>
    public class ClaimDefinition { public int ID { get; set; } public int DataType { get; set; } public string URI { get; set; } }

    public class MailServer
    {
        public int ID { get; set; } public int Port { get; set; } public int Flags { get; set; }
        /// <summary>
        /// MailServer has no Password member, so a password sent by the server is not kept on read.
        /// Of the two mail-server classes, only MailServerUpdateHelper carries one.
        /// </summary>
        public string Name { get; set; } public string Host { get; set; } public string Sender { get; set; } public string Username { get; set; }
    }

    public class MailServerUpdateHelper
    {
        /// <summary>
        /// Port and Flags are nullable so they can be left unset instead of 0.
        /// </summary>
        public int ID { get; set; } public int? Port { get; set; } public int? Flags { get; set; }
        public string Name { get; set; } public string Host { get; set; } public string Sender { get; set; } public string Username { get; set; } public string Password { get; set; }
    }

    public class MailNotificationTemplate { public int ID { get; set; } public string Name { get; set; } public string Subject { get; set; } public string Text { get; set; } }

    public class MailNotificationTemplateUpdateHelper { public int ID { get; set; } public string Name { get; set; } public string Subject { get; set; } public string Text { get; set; } }

    public class AuditConfig
    {
        public int AuditType { get; set; } public int ExpirationPeriod { get; set; } public int FrequencyPeriod { get; set; } public int ScheduleHour { get; set; }
        /// <summary>
        /// Both units use this namespace's empty TimeUnitType, so they hold LMO's Day to Year (0 to
        /// 3) only as unnamed numbers. LastTrimTime is non-nullable and reads as DateTime.MinValue
        /// when missing.
        /// </summary>
        public TimeUnitType ExpirationUnit { get; set; } public TimeUnitType FrequencyUnit { get; set; } public bool EnableRecording { get; set; } public bool EnableTrim { get; set; } public DateTime LastTrimTime { get; set; }
    }

    public class AuditQueryHelper
    {
        /// <summary>
        /// StartTime and EndTime have no null form, so an unset query carries DateTime.MinValue for
        /// both.
        /// </summary>
        public int PageNumber { get; set; } public int PageSize { get; set; } public DateTime StartTime { get; set; } public DateTime EndTime { get; set; }
        public bool AscendingTimeOrder { get; set; } public bool IsSystemPrincipal { get; set; } public bool? IsApplicationAccount { get; set; } public bool? IncludeFailureEvent { get; set; }
        /// <summary>
        /// ObjectClass and ObjectType are nullable, so null is distinct from the value 0 of the
        /// empty AuditObject enum.
        /// </summary>
        public string OperatorSID { get; set; } public EventType[] EventTypes { get; set; } public AuditObject? ObjectClass { get; set; } public AuditObject? ObjectType { get; set; }
        public QueryCondition[] QueryConditions { get; set; }
    }

    /// <summary>
    /// Limits nests two Guid keys over a count: JSON {"A": {"B": 5}} gives Limits[A][B] == 5.
    /// </summary>
    public class ContainerLimits { public int ContainerID { get; set; } public Dictionary<Guid, Dictionary<Guid, int>> Limits { get; set; } }

    public class EventTypeSetting { public bool SuccessEnabled { get; set; } public bool FailureEnabled { get; set; } }

    /// <summary>
    /// ADGSSTATETYPE numbers Success 0, Failure 1, Executing 2, matching the first three of LMO's
    /// ADGSResult. ADGSResult.Unknown (3) has no named counterpart here.
    /// </summary>
    public class ADGSState { public DateTime? LastAttempted { get; set; } public ADGSSTATETYPE State { get; set; } }

    public class GetUnsignedTokenParameters
    {
        /// <summary>
        /// Same members as LMO.GetUnsignedTokenParameters but a different type, so values must be
        /// copied property by property.
        /// </summary>
        public Dictionary<string, string[]> Claims { get; set; } public string[] HostIDs { get; set; } public string IdentityProviderName { get; set; }
        public bool IsLocalPrincipal { get; set; } public string SidString { get; set; }
    }

    /// <summary>
    /// Container, AccessControlEntry, ADGSRule and MailNotificationConfiguration declare nothing,
    /// so their fields are read by JSON name from Properties.
    /// </summary>
    public class Container : ServerObject { }

    public class AccessControlEntry : ServerObject { }

    public class ADGSRule : ServerObject { }

    /// <summary>
    /// TotalSize binds to its own property and so is not in Properties; every other field lands
    /// there.
    /// </summary>
    public class AuditReporter : ServerObject { public int TotalSize { get; set; } }

    public class MailNotificationConfiguration : ServerObject { }
}

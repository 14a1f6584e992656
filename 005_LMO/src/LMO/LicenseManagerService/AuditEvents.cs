/*
 * Defines plain data classes for the records an audit report carries, plus the SAML and SCIM
 * settings some of them embed. Every record class derives from AuditEventRecord and so carries the
 * shared AuditEvent header; each subclass adds the object or values the event concerns. The types
 * hold only auto-properties and no logic, so any rule about valid values is kept by whoever fills
 * them.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO.LicenseManagerService
{
    // The audit-event records the audit report carries, and the SAML/SCIM settings they name.

    public class SamlSettings
    {
        /// <summary>
        /// ProviderID ties these settings to an identity provider, as in ScimSettings; the
        /// certificate fields come in two sets of store name, thumbprint and UseMachineStore flag,
        /// one for decryption and one for the service provider.
        /// </summary>
        public int ProviderID { get; set; } public bool DecryptionCertificateUseMachineStore { get; set; } public bool EnableEncryptedAssertions { get; set; } public bool EnableFederation { get; set; } public bool EnableForceAuthn { get; set; }
        public bool EnableSingleLogout { get; set; } public bool IgnoreAudienceRestriction { get; set; } public bool IgnoreCertChainValidation { get; set; } public bool ServiceProviderCertUseMachineStore { get; set; } public bool SignAuthnrequest { get; set; }
        public bool SignSingleLogoutRequests { get; set; } public bool SignSingleLogoutResponses { get; set; } public string AuthnContext { get; set; } public string DecryptionCertificateStore { get; set; } public string DecryptionCertificateThumbprint { get; set; }
        public string Endpoint { get; set; } public string EndpointBindingType { get; set; } public string Issuer { get; set; } public string NameIdFormat { get; set; } public string SamlMessageDigestMethod { get; set; }
        public string SamlMessageSignatureMethod { get; set; } public string ServiceProviderCertificateStore { get; set; } public string ServiceProviderCertificateThumbprint { get; set; } public string SingleLogoutEndpoint { get; set; } public string SingleLogoutEndpointBindingType { get; set; }
        /// <summary>
        /// Organization and the three arrays stay null when unset, since nothing here initializes
        /// them.
        /// </summary>
        public string UserLoginIdentifyingAttribute { get; set; } public SamlOrganization Organization { get; set; } public SamlContact[] Contacts { get; set; } public ClaimMapping[] ClaimMappings { get; set; } public ProxyFederatedProvider[] ProxiedProviders { get; set; }
    }

    public class ScimSettings
    {
        /// <summary>
        /// ScimType is a raw int, and LicenseTypeUuid stays Guid.Empty until set.
        /// </summary>
        public int ProviderID { get; set; } public bool ScimEnabled { get; set; } public int ScimType { get; set; } public int OrganizationID { get; set; } public Guid LicenseTypeUuid { get; set; }
        /// <summary>
        /// Only a user name is kept here, with no password property.
        /// </summary>
        public string ServiceAccountSid { get; set; } public string BaseUrl { get; set; } public string Username { get; set; } public bool GroupBasedLicensing { get; set; } public GroupLicensingRule[] Rules { get; set; }
    }

    public class AuditEvent
    {
        /// <summary>
        /// EventUuid and EventTime default to Guid.Empty and DateTime.MinValue when not set.
        /// </summary>
        public Guid EventUuid { get; set; } public DateTime EventTime { get; set; } public string SID { get; set; } public string Name { get; set; }
        /// <summary>
        /// AuditObject and AuditClass are numeric codes, and EventTypes holds several, so one event
        /// can carry more than one type.
        /// </summary>
        public bool IsProcessPrincipal { get; set; } public bool IsFailureEvent { get; set; } public int AuditObject { get; set; } public int AuditClass { get; set; } public int[] EventTypes { get; set; }
    }

    /// <summary>
    /// Abstract, so a report holds instances of the subclasses below; a reader checks the runtime
    /// type to reach the event-specific fields.
    /// </summary>
    public abstract class AuditEventRecord { public AuditEvent AuditEvent { get; set; } }

    public class ADGSRuleEvent : AuditEventRecord { public ADGSRule Rule { get; set; } public string ProviderName { get; set; } }
    /// <summary>
    /// Each ACEs record pairs one object's key with its whole access control list; this one keys by
    /// application UUID, most others by an int ID.
    /// </summary>
    public class ApplicationACEsEvent : AuditEventRecord { public Guid ApplicationUuid { get; set; } public AccessControlEntry[] ACEs { get; set; } }
    /// <summary>
    /// The host is recorded by name only, not as a Host object.
    /// </summary>
    public class ApplicationEvent : AuditEventRecord { public Application Application { get; set; } public string HostName { get; set; } }
    public class AttributeDefinitionEvent : AuditEventRecord { public AttributeDefinition AttributeDefinition { get; set; } }
    public class AttributeDefinitionACEsEvent : AuditEventRecord { public int AttrDefinitionID { get; set; } public AccessControlEntry[] ACEs { get; set; } }
    public class ClaimDefinitionEvent : AuditEventRecord { public ClaimDefinition ClaimDefinition { get; set; } }
    public class ClaimDefinitionACEsEvent : AuditEventRecord { public int ClaimDefinitionID { get; set; } public AccessControlEntry[] ACEs { get; set; } }
    public class ClaimMappingsEvent : AuditEventRecord { public IdentityProvider IdentityProvider { get; set; } public ClaimMapping[] ClaimMappings { get; set; } }
    public class ContainerEvent : AuditEventRecord { public Container Container { get; set; } public string ContainerPath { get; set; } }
    public class ContainerACEsEvent : AuditEventRecord { public int ContainerID { get; set; } public AccessControlEntry[] ACEs { get; set; } }
    public class ContainerConfigurationsEvent : AuditEventRecord { public int ContainerID { get; set; } public string ContainerName { get; set; } public Dictionary<int, MailNotificationConfiguration> MailNotificationConfig { get; set; } }
    public class ContainerLimitsEvent : AuditEventRecord { public ContainerLimits ContainerLimits { get; set; } public string ContainerName { get; set; } }
    /// <summary>
    /// Concerns the database itself, so unlike the other ACEs records it names no object key.
    /// </summary>
    public class DatabaseACEsEvent : AuditEventRecord { public AccessControlEntry[] ACEs { get; set; } }
    /// <summary>
    /// Old and new values are whole setting dictionaries; a changed setting appears under the same
    /// key in both with different values.
    /// </summary>
    public class DatabaseSettingEvent : AuditEventRecord { public Dictionary<string, string> OldValue { get; set; } public Dictionary<string, string> NewValue { get; set; } }
    public class DeviceEvent : AuditEventRecord { public Device Device { get; set; } }
    /// <summary>
    /// Holds one event-type code with its setting before and after the change.
    /// </summary>
    public class EventTypeSettingEvent : AuditEventRecord { public int EventType { get; set; } public EventTypeSetting OldSetting { get; set; } public EventTypeSetting NewSetting { get; set; } }
    public class GroupEvent : AuditEventRecord { public Group Group { get; set; } }
    /// <summary>
    /// The group is named by SID and display name rather than by a Group object, and its members
    /// are listed with their attributes.
    /// </summary>
    public class GroupMembersEvent : AuditEventRecord { public string GroupSID { get; set; } public string GroupName { get; set; } public MemberAttributes[] Members { get; set; } }
    public class HostEvent : AuditEventRecord { public Host Host { get; set; } }
    public class HostACEsEvent : AuditEventRecord { public int HostID { get; set; } public AccessControlEntry[] ACEs { get; set; } }
    public class IdentityProviderEvent : AuditEventRecord { public IdentityProvider IdentityProvider { get; set; } }
    public class IdentityProviderACEsEvent : AuditEventRecord { public int IdentityProviderID { get; set; } public AccessControlEntry[] ACEs { get; set; } }
    public class MailNotificationTemplateEvent : AuditEventRecord { public MailNotificationTemplate MailNotificationTemplate { get; set; } }
    public class MailNotificationTemplateACEsEvent : AuditEventRecord { public int TemplateID { get; set; } public AccessControlEntry[] ACEs { get; set; } }
    public class MailServerEvent : AuditEventRecord { public MailServer MailServer { get; set; } }
    public class MailServerACEsEvent : AuditEventRecord { public int ServerID { get; set; } public AccessControlEntry[] ACEs { get; set; } }
    /// <summary>
    /// Holds only the master licence GUIDs before and after the change, not the licence itself.
    /// </summary>
    public class MasterLicenseEvent : AuditEventRecord { public Guid OldGuid { get; set; } public Guid NewGuid { get; set; } }
    public class MasterLicenseAutoRenewEvent : AuditEventRecord { public int Status { get; set; } }
    /// <summary>
    /// Names the SAML provider, the provider it proxies and the ProxyFederatedProvider entry.
    /// </summary>
    public class ProxyFederatedProviderEvent : AuditEventRecord { public IdentityProvider SamlProvider { get; set; } public IdentityProvider ProxiedProvider { get; set; } public ProxyFederatedProvider ProxyFederatedProvider { get; set; } }
    public class STSEvent : AuditEventRecord { public STSSettings STSSettings { get; set; } }
    public class SamlSettingsEvent : AuditEventRecord { public IdentityProvider IdentityProvider { get; set; } public SamlSettings SamlSettings { get; set; } }
    /// <summary>
    /// Holds the SCIM user name only, with no password property.
    /// </summary>
    public class ScimCredentialsEvent : AuditEventRecord { public IdentityProvider IdentityProvider { get; set; } public string Username { get; set; } }
    public class ScimSettingsEvent : AuditEventRecord { public IdentityProvider IdentityProvider { get; set; } public ScimSettings ScimSettings { get; set; } }
    /// <summary>
    /// Lists the new licence GUIDs only, with no previous set to compare.
    /// </summary>
    public class SelfServiceLicensesEvent : AuditEventRecord { public Guid[] NewLicenses { get; set; } }
    public class TokenEvent : AuditEventRecord { public User User { get; set; } public string IPAddress { get; set; } }
    public class TokenSigningCertificateEvent : AuditEventRecord { public TokenSigningCertificate Certificate { get; set; } }
    public class TrusteeACEsEvent : AuditEventRecord { public string TrusteeSID { get; set; } public AccessControlEntry[] ACEs { get; set; } }
    /// <summary>
    /// IsGroup and IsUser are separate flags that nothing here keeps exclusive, so a reader checks
    /// both.
    /// </summary>
    public class TrusteeAttributesEvent : AuditEventRecord { public TrusteeAttributes Attributes { get; set; } public bool IsGroup { get; set; } public bool IsUser { get; set; } public string TrusteeName { get; set; } public string TrusteeSID { get; set; } }
    public class TrusteeClaimsEvent : AuditEventRecord { public TrusteeClaims Claims { get; set; } public bool IsGroup { get; set; } public bool IsUser { get; set; } public string TrusteeName { get; set; } public string TrusteeSID { get; set; } }
    /// <summary>
    /// The provider is given by name, as in ADGSRuleEvent, not as an IdentityProvider object.
    /// </summary>
    public class UserEvent : AuditEventRecord { public User User { get; set; } public string ProviderName { get; set; } }
}

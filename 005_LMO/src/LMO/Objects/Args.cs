/*
 * Defines the request bodies for the LMWS as plain property bags. Update helpers use nullable
 * members so a caller can leave a field null instead of sending 0 or false. Several classes embed
 * LicenseManagerService types such as LicenseDatabase and SessionToken. Inheritance shares fields:
 * AttachLicenseDatabaseArgs adds Paths to the create arguments, and the three MigrationMapArgs
 * subclasses each add one license source to a common feature map.
 */
using System;
using System.Collections.Generic;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    // Bodies of the LMWS requests (siblings of CompletePasswordResetArgs).

    public class GroupUpdateHelper
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Comments { get; set; }
        public int? ContainerID { get; set; }
        /// <summary>
        /// FlagsEnum reuses LicenseManagerService.UserFlags through the using directive. ID has no
        /// null form, so it always carries a value.
        /// </summary>
        public UserFlags? FlagsEnum { get; set; }
    }

    public class GetLicenseArgs
    {
        /// <summary>
        /// Holds a LicenseType as its int, so LT_MAINTENANCE is sent as 1. An int outside the enum
        /// is not rejected here.
        /// </summary>
        public int LicenseType { get; set; }
        public Dictionary<Guid, Version> Instances { get; set; }
        public Dictionary<Guid, Version> NonInstances { get; set; }
    }

    public class CreateLicenseDatabaseArgs
    {
        public LicenseDatabase LicenseDB { get; set; }
        public string NegoToken { get; set; }
        public string EncodedUsername { get; set; }
        public string EncodedPassword { get; set; }
        /// <summary>
        /// Plain bools, so an instance left unset sends false for both.
        /// </summary>
        public bool Encrypt { get; set; }
        public bool TrustServerCertificate { get; set; }
    }

    public class AttachLicenseDatabaseArgs : CreateLicenseDatabaseArgs
    {
        /// <summary>
        /// Inherits every create member, so an attach body holds the database, credentials and both
        /// bools plus Paths.
        /// </summary>
        public string[] Paths { get; set; }
    }

    public class DetachLicenseDatabaseArgs
    {
        /// <summary>
        /// SessionToken here is a nested object, so Token and ApiVersion travel inside it rather
        /// than as a bare string.
        /// </summary>
        public LicenseManagerService.SessionToken SessionToken { get; set; }
        public LicenseDatabase LicenseDB { get; set; }
        public string NegoToken { get; set; }
        public int Flags { get; set; }
    }

    public class ImportMasterLicenseArgs
    {
        public byte[] LicenseData { get; set; }
        public int Flags { get; set; }
    }

    public class ActivateMasterLicenseArgs
    {
        public string Key { get; set; }
        public int Flags { get; set; }
    }

    public class ActivateMasterLicenseWithFeatureMaskArgs : ActivateMasterLicenseArgs
    {
        /// <summary>
        /// Adds FeatureMask to the inherited Key and Flags.
        /// </summary>
        public int FeatureMask { get; set; }
    }

    public class ReactivateMasterLicenseArgs
    {
        public int Flags { get; set; }
        public int FeatureMask { get; set; }
    }

    /// <summary>
    /// Abstract, so only subclasses are created. Each subclass supplies the license as bytes, a
    /// feature mask, or an activation key with a mask.
    /// </summary>
    public abstract class MigrationMapArgs
    {
        /// <summary>
        /// FeatureMap maps each Guid to a list of names. A Guid mapped to an empty list differs
        /// from one left out.
        /// </summary>
        public Dictionary<Guid, List<string>> FeatureMap { get; set; }
        public List<Guid> AffectAppLimitUuids { get; set; }
        public Guid TargetAppLimit { get; set; }
        public bool ForceApp { get; set; }
        public bool ForceOrg { get; set; }
    }

    public class ImportMasterLicenseWithMapArgs : MigrationMapArgs
    {
        /// <summary>
        /// A byte array, written by Json.NET as a base64 string.
        /// </summary>
        public byte[] LicenseData { get; set; }
    }

    public class ReactivateMasterWithMapArgs : MigrationMapArgs
    {
        public int FeatureMask { get; set; }
    }

    public class UseActicationKeyWithMapArgs : MigrationMapArgs
    {
        public string ActivationKey { get; set; }
        public int FeatureMask { get; set; }
    }

    public class BeginPasswordResetArgs
    {
        public string OrganizationName { get; set; }
        public string Username { get; set; }
        public string URL { get; set; }
    }

    public class ApplicationUpdateHelper
    {
        public Guid ApplicationUuid { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Every member except ApplicationUuid is nullable or a reference type, so each can be left
        /// null. ApplicationUuid is the only one with no null form.
        /// </summary>
        public int? HostID { get; set; }
        public string[] InstanceFeatures { get; set; }
        public int? ListeningPort { get; set; }
        public Dictionary<Guid, int> KeyedConcurrentLicenses { get; set; }
        public Dictionary<Guid, int> NamedUserLicenses { get; set; }
        public Dictionary<Guid, int> PooledResources { get; set; }
        public Dictionary<int, int> PublicPortalBlocks { get; set; }
        public Version Version { get; set; }
        public int? NotificationMask { get; set; }
        public bool? EnableSubscription { get; set; }
        public int? NotificationProtocol { get; set; }
        public string NotificationEndpoint { get; set; }
        public bool? NotificationCustomConfigEnabled { get; set; }
        public int? NotificationDeliveryType { get; set; }
        public int? LicensingType { get; set; }
    }

    public class HostUpdateHelper
    {
        /// <summary>
        /// Apart from ID, every member is a string, so null is the only unset form they have.
        /// </summary>
        public int ID { get; set; }
        public string Name { get; set; }
        public string MACAddress { get; set; }
        public string Fingerprint1 { get; set; }
        public string Fingerprint2 { get; set; }
        public string Comments { get; set; }
    }

    public class DeviceUpdateHelper
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Comments { get; set; }
        public int? ContainerID { get; set; }
        /// <summary>
        /// Flags is int?, so it can be left unset rather than cleared to 0.
        /// </summary>
        public int? Flags { get; set; }
        public Guid[] Licenses { get; set; }
    }

    public class IdentityProviderUpdateHelper
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// AuthenticationEnabled is bool?, so null is distinct from false.
        /// </summary>
        public bool? AuthenticationEnabled { get; set; }
        public Dictionary<string, string> Configurations { get; set; }
    }
}

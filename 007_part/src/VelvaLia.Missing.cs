#region Using directives

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#endregion

[assembly: InternalsVisibleTo("Obnevio.VelvaLia.Tests")]

// The members below were lost with the native half of the mixed-mode assembly (Module1.cs, not built).
// The licence format, its parser and the verification key were native and are not in this repository,
// so the reader refuses every licence; the managed query rules are kept.
namespace Obnevio.VelvaLia
{
    /// <summary>
    /// Application validation failure codes (the names of Module1.ToPublicValidationError).
    /// </summary>
    public enum ValidationErrorCode
    {
        ValidationSuccess,
        UnknownException,
        UnknownWebException,
        MismatchedFingerprint,
        MismatchedHostID,
        ApplicationExpired,
        LicenseManagerNotFound,
        ConnectionFailed,
        Timeout,
        ApplicationNotRegistered,
        MismatchedApplicationStats,
        BadResponse,
        ExceededCPUCount,
        InvalidSignature,
        MismatchedDomainName
    }

    /// <summary>
    /// Type of version comparison between a requested version and an application entry.
    /// </summary>
    public enum VersionCheckType
    {
        /// <summary>The entry's major and minor version equal the requested ones.</summary>
        ExactMatch,
        /// <summary>The entry's version is the requested one or later (a later major included).</summary>
        AllowFutureMajor
    }

    /// <summary>
    /// Reads license files.
    /// </summary>
    public static class VelvaLiaReader
    {
        /// <summary>
        /// Reads and verifies a signed license payload. Throws if the license is invalid.
        /// </summary>
        /// <param name="licBuf">The signed license payload.</param>
        public static ApplicationLicense ReadApplicationLicense(byte[] licBuf)
        {
            return new ApplicationLicense(licBuf, false);
        }
    }

    public partial class WellKnownApplicationAttributes
    {
        static WellKnownApplicationAttributes()
        {
            Name = "Name"; Version = "Version"; User = "User"; Company = "Company"; Support = "Support";
            Serial = "Serial"; HostID = "HostID"; HardwareFingerprint = "HardwareFingerprint"; Guid = "Guid";
            SharedSecret = "SharedSecret"; Expiration = "Expiration"; ProductID = "ProductID"; LFDSNamespace = "LFDSNamespace";
            SecurityProfiles = "SecurityProfiles"; NoRegistration = "NoRegistration"; Databases = "Databases";
            RetrievalConcurrentUsers = "RetrievalConcurrentUsers"; FullConcurrentUsers = "FullConcurrentUsers";
            RetrievalNamedUsers = "RetrievalNamedUsers"; FullNamedUsers = "FullNamedUsers";
            RetrievalRepositoryNamedUsers = "RetrievalRepositoryNamedUsers"; FullRepositoryNamedUsers = "FullRepositoryNamedUsers";
            PageLimit = "PageLimit"; PageRate = "PageRate"; RestrictedNamedUsers = "RestrictedNamedUsers";
            RestrictedRepositoryNamedUsers = "RestrictedRepositoryNamedUsers"; SubmitterUsers = "SubmitterUsers";
            PublicPortalCpus = "PublicPortalCpus"; PublicPortalDualCpus = "PublicPortalDualCpus";
            PublicPortalMultiCpus = "PublicPortalMultiCpus"; PublicPortalUsers = "PublicPortalUsers";
            AgendaManagerProfiles = "AgendaManagerProfiles";
        }
    }

    public partial class WellKnownGuids
    {
        static WellKnownGuids()
        {
            // Full, Retrieval, Restricted and SubmitterUser are the license types of LMO's WellKnownLicenseType
            // (SubmitterUser = AuthenticatedSubmitter); the others are this library's own.
            Full = new Guid("{9BBA0D89-9A13-455F-ADA9-83CF071D46B9}");
            Retrieval = new Guid("{6E858768-CD5C-4E50-8FBE-ACED7F67E25F}");
            Restricted = new Guid("{2B6C61F1-2D42-4FD5-BF7E-06453895092F}");
            SubmitterUser = new Guid("{DDE75261-70E3-49F5-84BC-D8EF36F1AA56}");
            FormsPortal = new Guid("{CE3AE0B0-5AF1-4A28-9FC9-19A92B32167B}");
            PublicPortalBlock10 = new Guid("{54380709-C1AE-41F5-9CFA-2A1F0AE55C75}");
            PublicPortalBlock25 = new Guid("{79125C46-0345-4D82-B715-DA83F7C646F8}");
            PublicPortalBlock50 = new Guid("{D91BD803-6958-44A6-9126-2640DEF3075E}");
            Databases = new Guid("{0F716AC1-BEE1-4837-8605-3A2963E64B24}");
            FullConcurrentUsers = new Guid("{4191BCA3-2816-4B99-9741-6698757C5818}");
            RetrievalConcurrentUsers = new Guid("{3DD65914-2DAB-4105-8AFB-DBC897E2F616}");
            PublicPortalUsers = new Guid("{2DADEFF2-E814-45CC-9694-C4FA200FFC65}");
            PublicPortalCpus = new Guid("{5808E4FA-8FD2-42FA-A4A2-4FDB0DCBD945}");
            PublicPortalDualCpus = new Guid("{0AB2A278-0BED-42B5-B7AA-F054744263F3}");
            PublicPortalMultiCpus = new Guid("{E121CD58-2FA5-4860-8F6E-2785B5F1D7D6}");
            AgendaManagerProfiles = new Guid("{624CE537-B140-4AB8-9ADB-4557E216C96C}");
            SecurityProfiles = new Guid("{8D741DBE-4FD7-4EE6-9CAD-CA31DAB5A844}");
        }
    }

    public sealed partial class Application
    {
        internal Application(Guid uuid, Dictionary<string, string> attributes)
        {
            m_uuid = uuid;
            m_attributes = attributes;
            m_conns = new List<string>();
            m_features = new List<string>();
            m_addOns = new List<string>();
            m_modules = new Dictionary<string, Dictionary<string, string>>();
            m_keyedConcurrentLicenses = new List<KeyedConcurrentLicense>();
            m_domainNames = new List<string>();
        }

        /// <summary>
        /// Tests the application's version ("major.minor...") against the requested version.
        /// </summary>
        public Boolean IsMatchingVersion(int majorVer, int minorVer, VersionCheckType type)
        {
            string[] parts = Version.Split('.');
            int major, minor = 0;
            if (!Int32.TryParse(parts[0], out major) || (parts.Length > 1 && !Int32.TryParse(parts[1], out minor)))
                return false;
            switch (type)
            {
                case VersionCheckType.ExactMatch:
                    return major == majorVer && minor == minorVer;
                case VersionCheckType.AllowFutureMajor:
                    return major > majorVer || (major == majorVer && minor >= minorVer);
                default:
                    return false;
            }
        }

        private void ReleaseUnmanagedData()
        {
            m_unmanagedData = IntPtr.Zero;
        }
    }

    public sealed partial class ApplicationLicense
    {
        internal ApplicationLicense(Guid uuid, List<Application> applications, List<string> restrictions)
        {
            m_uuid = uuid;
            m_applications = applications;
            m_restrictions = restrictions;
        }

        /// <summary>
        /// Parses and verifies the payload. The license format and the verification key belong to the
        /// native reader, which is not part of this build, so no payload can be verified: every one is refused.
        /// </summary>
        private void ReadLicense(byte[] payload, Boolean suppressSignatureError)
        {
            if (payload.Length == 0)
                throw new InvalidLicenseException("The license is empty.");
            throw new LicenseReaderException("The license cannot be verified: the license reader and its verification key are not available.");
        }

        private void ReleaseUnmanagedData()
        {
            m_unmanagedData = IntPtr.Zero;
        }
    }

    public sealed partial class ApplicationLimit
    {
        internal ApplicationLimit(int flags)
        {
            m_flags = flags;
        }
    }
}

/// <summary>
/// The one member of the assembly's module class that the msclr marshalling code calls.
/// </summary>
internal partial class Module1
{
    internal static unsafe void Free(sbyte* p)
    {
        if (p != null)
            Marshal.FreeHGlobal((IntPtr)p);
    }
}

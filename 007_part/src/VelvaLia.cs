#define TRACE
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using msclr.interop;

#endregion

namespace Obnevio.VelvaLia
{
    /// <summary>
    /// Wrapper for all exceptions thrown by the license reader.
    /// </summary>
    [Serializable()]
    public class LicenseReaderException: Exception
    {
        /// <summary>
        /// Creates a new instance of LicenseReaderException
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected LicenseReaderException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        { }

        /// <summary>
        /// Creates a new instance of LicenseReaderException
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Parent exception.</param>
        public LicenseReaderException(string message, Exception innerException)
          : base (message, innerException)
        {}

        /// <summary>
        /// Creates a new instance of LicenseReaderException
        /// </summary>
        /// <param name="message">Exception message.</param>
        public LicenseReaderException(string message)
          : base (message)
        {}

        /// <summary>
        /// Creates a new instance of LicenseReaderException
        /// </summary>
        public LicenseReaderException()
        {
        }
    }

    /// <summary>
    /// InvalidLicenseException is thrown when a license file is invalid.
    /// </summary>
    [Serializable()]
    public class InvalidLicenseException: Exception
    {
        /// <summary>
        /// Creates a new instance of InvalidLicenseException.
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        protected InvalidLicenseException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        { }

        /// <summary>
        /// Creates a new instance of InvalidLicenseException
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Parent exception.</param>
        public InvalidLicenseException(string message, Exception innerException)
          : base (message, innerException)
        {}

        /// <summary>
        /// Creates a new instance of InvalidLicenseException
        /// </summary>
        /// <param name="message">Exception message.</param>
        public InvalidLicenseException(string message)
          : base (message)
        {}

        /// <summary>
        /// Creates a new instance of InvalidLicenseException
        /// </summary>
        public InvalidLicenseException()
        {
        }
    }

    /// <summary>
    /// ApplicationValidationException exception is thrown when an error occurs
    /// in application validation.
    /// </summary>
    [Serializable()]
    public class ApplicationValidationException: Exception
    {
        /// <summary>Private ValidationErrorCode member.</summary>
        protected ValidationErrorCode m_err;

        /// <summary>
        /// Creates a new instance of ApplicationValidationException
        /// </summary>
        /// <param name="info">SerializationInfo</param>
        /// <param name="context">StreamingContext</param>
        /// <param name="err">The failure ValidationErrorCode.</param>
        protected ApplicationValidationException(ValidationErrorCode err, SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
            // The error code is supplied by the caller rather than read from info, because no
            // override here writes ErrorCode into the SerializationInfo.
            m_err = err;
        }

        /// <summary>
        /// Creates a new instance of ApplicationValidationException
        /// </summary>
        /// <param name="err">The failure ValidationErrorCode.</param>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Parent exception.</param>
        public ApplicationValidationException(ValidationErrorCode err, string message, Exception innerException)
          : base (message, innerException)
        {
            m_err = err;
        }

        /// <summary>
        /// Creates a new instance of ApplicationValidationException
        /// </summary>
        /// <param name="err">The failure ValidationErrorCode.</param>
        /// <param name="message">Exception message.</param>
        public ApplicationValidationException(ValidationErrorCode err, string message)
          : base (message)
        {
            m_err = err;
        }

        /// <summary>
        /// Creates a new instance of ApplicationValidationException
        /// </summary>
        /// <param name="err">The failure ValidationErrorCode.</param>
        public ApplicationValidationException(ValidationErrorCode err)
        {
            // Base message and inner exception keep the Exception defaults. Only the error code is
            // set.
            m_err = err;
        }

        /// <summary>
        /// Gets the failure ValidationErrorCode.
        /// </summary>
        public ValidationErrorCode ErrorCode
        {
            get
            {
                // Returns whatever code the constructor received. Nothing changes it after
                // construction.
                return m_err;
            }
        }
    }

    /// <summary>
    /// Encapsulates constants for well-known custom application attributes.
    /// </summary>
    public partial class WellKnownApplicationAttributes : MarshalByRefObject
    {
        #region Standard attributes

        /// <summary>
        /// <para>
        /// An attribute name for an application's custom name. This is used to distinguish custom applications that are based off
        /// a single product ID.
        /// </para>
        /// </summary>
        public static readonly string Name;
        /// <summary>
        /// <para>
        /// An attribute name for an application's version string. For product-based applications, this defines the product
        /// version against which to check license constraints.
        /// </para>
        /// </summary>
        public static readonly string Version;
        /// <summary>
        /// <para>
        /// An attribute name for an application's user.
        /// </para>
        /// </summary>
        public static readonly string User;
        /// <summary>
        /// <para>
        /// An attribute name for an application's company.
        /// </para>
        /// </summary>
        public static readonly string Company;
        /// <summary>
        /// <para>
        /// An attribute name for an application's support contact.
        /// </para>
        /// </summary>
        public static readonly string Support;
        /// <summary>
        /// <para>
        /// An attribute name for an application's software serial number.
        /// </para>
        /// </summary>
        public static readonly string Serial;
        /// <summary>
        /// <para>
        /// An attribute name for an application's host ID. This specifies the MAC address of the adapter to which
        /// the license is tied. Most application validation APIs will ignore this attribute in favor of hardware
        /// status checks.
        /// </para>
        /// </summary>
        public static readonly string HostID;
        /// <summary>
        /// <para>
        /// An attribute name for an application's hardware fingerprint.
        /// </para>
        /// </summary>
        public static readonly string HardwareFingerprint;
        /// <summary>
        /// <para>
        /// An attribute name for the guid of the application.
        /// </para>
        /// </summary>
        public static readonly string Guid;
        /// <summary>
        /// <para>
        /// An attribute name for the license server shared secret, used for peer signing and validating
        /// of activation tokens.
        /// </para>
        /// </summary>
        public static readonly string SharedSecret;
        /// <summary>
        /// <para>
        /// An attribute name for an application's expiration date. It is a string in the format "yyyyMMdd",
        /// and the application's expiration date may be reliably obtained from Application.Expiration
        /// </para>
        /// </summary>
        public static readonly string Expiration;
        /// <summary>
        /// <para>
        /// An attribute name for an application's product ID.
        /// </para>
        /// </summary>
        public static readonly string ProductID;
        /// <summary>
        /// <para>
        /// An attribute name for namespace specification of the license server's directory network.
        /// </para>
        /// </summary>
        public static readonly string LFDSNamespace;
        /// <summary>
        /// <para>
        /// An attribute name for an application's security profile limit - AKA, WorkFoce IQ(R)
        /// </para>
        /// </summary>
        public static readonly string SecurityProfiles;
        /// <summary>
        /// <para>
        /// An attribute name indicating that the application always uses zero authentication credentials
        /// with its name, and never needs to register.
        /// </para>
        /// </summary>
        public static readonly string NoRegistration;
        /// <summary>
        /// <para>
        /// An attribute name for an application's maximum number of registerable volume databases.
        /// </para>
        /// </summary>
        public static readonly string Databases;
        /// <summary>
        /// <para>
        /// An attribute name for an application's maximum number of retrieval concurrent users.
        /// </para>
        /// </summary>
        public static readonly string RetrievalConcurrentUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's maximum number of full concurrent users.
        /// </para>
        /// </summary>
        public static readonly string FullConcurrentUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's maximum number of retrieval named users.
        /// </para>
        /// </summary>
        public static readonly string RetrievalNamedUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's maximum number of full named users.
        /// </para>
        /// </summary>
        public static readonly string FullNamedUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's maximum number of registerable retrieval named users
        /// for a particular repository.
        /// </para>
        /// </summary>
        public static readonly string RetrievalRepositoryNamedUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's maximum number of registerable full named users
        /// for a particular repository.
        /// </para>
        /// </summary>
        public static readonly string FullRepositoryNamedUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's page per month limit.
        /// </para>
        /// </summary>
        public static readonly string PageLimit;
        /// <summary>
        /// <para>
        /// An attribute name for an application's maximum number of pages per minute.
        /// </para>
        /// </summary>
        public static readonly string PageRate;
        /// <summary>
        /// <para>
        /// An attribute name for an application's Restricted Named Users.
        /// </para>
        /// </summary>
        public static readonly string RestrictedNamedUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's Obnevio Restricted Named Users.
        /// </para>
        /// </summary>
        public static readonly string RestrictedRepositoryNamedUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's Submitter Users.
        /// </para>
        /// </summary>
        public static readonly string SubmitterUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's Public Portal Allowed cpus.
        /// </para>
        /// </summary>
        public static readonly string PublicPortalCpus;
        /// <summary>
        /// <para>
        /// An attribute name for an application's Public Portal Allowed Dual Core cpus.
        /// </para>
        /// </summary>
        public static readonly string PublicPortalDualCpus;
        /// <summary>
        /// <para>
        /// An attribute name for an application's Max number of Public Portal Multi Core cpus
        /// </para>
        /// </summary>
        public static readonly string PublicPortalMultiCpus;
        /// <summary>
        /// <para>
        /// An attribute name for an application's Public Portal Named Users.
        /// </para>
        /// </summary>
        public static readonly string PublicPortalUsers;
        /// <summary>
        /// <para>
        /// An attribute name for an application's maximum number of simultaneous Agenda Manager profiles
        /// per database.
        /// </para>
        /// </summary>
        public static readonly string AgendaManagerProfiles;
        #endregion

    }

    /// <summary>
    /// The KeyedConcurrentLicense class represents a set of concurrent licenses for a particular
    /// key (such as a Workflow participant list). Keyed concurrent licenses can be
    /// used like named user licensing by product version, except that consuming users aren't indiviudally
    /// tracked by user name or machine. Instead, each license key has an independent set of concurrent licenses.
    /// You can also configure different sets of keyed concurrent licenses for multiple product versions; e.g.,
    /// 40 full and 20 read-only user e-Forms licenses and 20 full and 80 read-only Snapshot licenses consumed by
    /// workflow participants.
    /// </summary>
    public sealed class KeyedConcurrentLicense : MarshalByRefObject
    {
        /// <summary>
        /// As a MarshalByRefObject, an instance can be reached across application domain boundaries
        /// through a proxy instead of being copied.
        /// </summary>
        private string m_Key;
        private int m_nFull;
        private int m_nReadOnly;
        private List<string> m_restrictions;

        /// <summary>
        /// The key to which the license applies.
        /// </summary>
        public string Key
        {
            get
            {
                return m_Key;
            }
        }

        /// <summary>
        /// The number of full licenses allocated to the key.
        /// </summary>
        public int FullLicenses
        {
            get
            {
                return m_nFull;
            }
        }

        /// <summary>
        /// The number of read-only (retrieval) licenses allocated to the key.
        /// </summary>
        public int RetrievalLicenses
        {
            get
            {
                return m_nReadOnly;
            }
        }

        /// <summary>
        /// The application restrictions which this keyed license was bound to.
        /// </summary>
        public List<string> Restrictions
        {
            get
            {
                // Returns the stored list itself, so changes a caller makes are visible to every
                // other reader of this license.
                return m_restrictions;
            }
        }
    }

    /// <summary>
    /// The Application class represents the top most element in a Obnevio license file.
    /// </summary>
    public sealed partial class Application: MarshalByRefObject, IDisposable
    {
        #region Private Members

        /// <summary>
        /// Pointer into unmanaged memory owned by this Application. It must only be released
        /// through ReleaseUnmanagedData.
        /// </summary>
        internal IntPtr m_unmanagedData;

        Guid m_uuid;

        List<string> m_conns;
        List<string> m_features;
        List<string> m_addOns;
        Dictionary<string, string> m_attributes;
        Dictionary<string, Dictionary<string, string>> m_modules;
        List<KeyedConcurrentLicense> m_keyedConcurrentLicenses;

        List<string> m_domainNames;

        DateTime? m_expiration;

        private void Destruct()
        {
            // This is the disposing-path release. Any cleanup of managed fields added later
            // belongs here, not in the finalizer path.
            ReleaseUnmanagedData();
        }

        #endregion // Private Members

        /// <summary>
        /// A list of live connections to the license server. Entries are valid for online licensing;
        /// offline licenses have an empty connection list.
        /// </summary>
        public List<string> Connections
        {
            get
            {
                // The getter hands out the live list. The internal setter replaces the reference,
                // and later readers see the new list.
                return m_conns;
            }
            internal set
            {
                m_conns = value;
            }
        }

        /// <summary>
        /// A list of features included with the application, for currently licensed hardware or hosts.
        /// </summary>
        public List<string> Features
        {
            get
            {
                return m_features;
            }
            internal set
            {
                m_features = value;
            }
        }

        /// <summary>
        /// A list of third-party add-ons included with the application.
        /// </summary>
        public List<string> AddOns
        {
            get
            {
                return m_addOns;
            }
            internal set
            {
                m_addOns = value;
            }
        }

        /// <summary>
        /// A dictionary of application-specific attributes that are included in the license file signature.
        /// The keys available depend totally on the licensed application's requirements.
        /// </summary>
        public Dictionary<string, string> Attributes
        {
            get
            {
                // The same dictionary that GetAttribute and GetNumericAttribute read. Edits
                // through this property change what the typed properties return.
                return m_attributes;
            }
            internal set
            {
                m_attributes = value;
            }
        }

        /// <summary>
        /// A dictionary containing a module name and a querystring with module attributes.
        /// These modules are available for licensed applications.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Modules
        {
            get
            {
                return m_modules;
            }
            internal set
            {
                m_modules = value;
            }
        }

        /// <summary>
        /// An application's expiration date.
        /// </summary>
        /// <remarks>
        /// This is preferrable to the "Expiration" string attribute, because this returns
        /// a DateTime. If the internal license has not expiration date, this will return null.
        /// </remarks>
        public DateTime? Expiration
        {
            get
            {
                // Null when the license carries no expiration. A value is present only when one
                // was set on this object.
                return m_expiration;
            }
        }

        /// <summary>
        /// Returns an application's UUID. Useful for correctly evaluating relationships between
        /// application entries in co-lateral licenses or editions.
        /// </summary>
        public Guid Guid
        {
            get
            {
                return m_uuid;
            }
        }

        /// <summary>
        /// Returns an application's name.
        /// </summary>
        public string Name
        {
            get
            {
                // Returns "" when the Name attribute is missing, following GetAttribute. The same
                // holds for every string property below that reads an attribute.
                return GetAttribute(WellKnownApplicationAttributes.Name);
            }
        }

        /// <summary>
        /// Returns an application's version, as a string.
        /// </summary>
        public string Version
        {
            get
            {
                return GetAttribute(WellKnownApplicationAttributes.Version);
            }
        }

        /// <summary>
        /// Returns the licensed end user that consumes an application's license.
        /// </summary>
        public string User
        {
            get
            {
                return GetAttribute(WellKnownApplicationAttributes.User);
            }
        }

        /// <summary>
        /// Returns the licensing company.
        /// </summary>
        public string Company
        {
            get
            {
                return GetAttribute(WellKnownApplicationAttributes.Company);
            }
        }

        /// <summary>
        /// Returns a support contact for the application.
        /// </summary>
        public string Support
        {
            get
            {
                return GetAttribute(WellKnownApplicationAttributes.Support);
            }
        }

        /// <summary>
        /// Returns the serial number of the application's license.
        /// </summary>
        public string Serial
        {
            get
            {
                return GetAttribute(WellKnownApplicationAttributes.Serial);
            }
        }

        /// <summary>
        /// Returns the host ID (i.e., network adapter MAC address) to which the application
        /// is tied.
        /// </summary>
        /// <remarks>
        /// Client tools should use <see cref="VelvaLiaValidation.ValidateHostInterface"/> if
        /// they need to check licensing against the application's host ID, or their feature
        /// validation function will automatically check the hardware state against the application's
        /// computer ID.
        /// </remarks>
        public string HostID
        {
            get
            {
                return GetAttribute(WellKnownApplicationAttributes.HostID);
            }
        }

        /// <summary>
        /// Returns the application's hardware fingerprint.
        /// </summary>
        public string Fingerprint
        {
            get
            {
                return GetAttribute(WellKnownApplicationAttributes.HardwareFingerprint);
            }
        }

        /// <summary>
        /// Returns the shared secret on an application entry. This is mandatory on pooled resource auth entries as long
        /// as Obnevio product version 10.1 or later is in use - otherwise client tools may indiscriminately connect to the first server,
        /// rather than the authoratative license server for the organization
        /// </summary>
        public string SharedSecret
        {
            get
            {
                return GetAttribute(WellKnownApplicationAttributes.SharedSecret);
            }
        }

        /// <summary>
        /// Returns an LFDS namespace. Used for DACO installation mechanisms.
        /// </summary>
        public string LFDSNamespace
        {
            get
            {
                return GetAttribute(WellKnownApplicationAttributes.LFDSNamespace);
            }
        }

        /// <summary>
        /// Returns an application's product guid.
        /// </summary>
        public int ProductID
        {
            get
            {
                // Both a missing ProductID and a non-numeric one end up as -1. A stored "-1" gives
                // the same result, so -1 cannot tell these cases apart.
                int? ret = GetNumericAttribute(WellKnownApplicationAttributes.ProductID);
                if (ret.HasValue)
                    return ret.Value;
                return -1;
            }
        }

        /// <summary>
        /// Returns the maximum number of Obnevio databases licensed on the client.
        /// </summary>
        public Int32? Databases
        {
            get
            {
                // Null when the attribute is missing or not an Int32, so 0 means an explicit limit
                // of zero, not an absent one. The same holds for every int? property below that
                // reads an attribute.
                return GetNumericAttribute(WellKnownApplicationAttributes.Databases);
            }
        }

        /// <summary>
        /// Returns the maximum number of concurrent read-only (retrievale) users licensed on a given server.
        /// </summary>
        public int? ReadOnlyUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.RetrievalConcurrentUsers);
            }
        }

        /// <summary>
        /// Returns the maximum number of concurrent read/write (full) users licensed on a given server.
        /// </summary>
        public int? ReadWriteUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.FullConcurrentUsers);
            }
        }

        /// <summary>
        /// Returns the maximum number of named read-only (retrieval) users licensed on a given server.
        /// </summary>
        /// <remarks>
        /// This is used only for user-named licensing.
        /// </remarks>
        public int? ReadOnlyNamedUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.RetrievalNamedUsers);
            }
        }

        /// <summary>
        /// Returns the maximum number of named read/write (full) users licensed on a given server.
        /// </summary>
        /// <remarks>
        /// This is used only for user-named licensing.
        /// </remarks>
        public int? ReadWriteNamedUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.FullNamedUsers);
            }
        }

        /// <summary>
        /// Returns the maximum number of named read-only (retrieval) users licensed on a given server.
        /// </summary>
        /// <remarks>
        /// This is used only for Obnevio repository-named licensing.
        /// </remarks>
        public int? ReadOnlyObnevioNamedUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.RetrievalRepositoryNamedUsers);
            }
        }

        /// <summary>
        /// Returns the maximum number of named read/write (full) users licensed on a given server.
        /// </summary>
        /// <remarks>
        /// This is used only for Obnevio repository-named licensing.
        /// </remarks>
        public int? ReadWriteObnevioNamedUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.FullRepositoryNamedUsers);
            }
        }

        /// <summary>
        /// Returns the maximum number of Obnevio Security Profiles available under repository security
        /// </summary>
        public int? SecurityProfiles
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.SecurityProfiles);
            }
        }

        /// <summary>
        /// Returns the maximum number of five or less core CPUs licensed for Public Portal
        /// running on a given server.
        /// </summary>
        public int? PublicPortalCpus
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.PublicPortalCpus);
            }
        }

        /// <summary>
        /// Returns the maximum number of dual core CPUs licensed for Public Portal
        /// running on a given server.
        /// </summary>
        public int? PublicPortalDualCpus
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.PublicPortalDualCpus);
            }
        }

        /// <summary>
        /// Returns the maximum number of multi core CPUs licensed for Public Portal
        /// running on a given server.
        /// </summary>
        public int? PublicPortalMultiCpus
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.PublicPortalMultiCpus);
            }
        }

        /// <summary>
        /// Returns the maximum number of Public Portal named users.
        /// </summary>
        public int? PublicPortalUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.PublicPortalUsers);
            }
        }

        /// <summary>
        /// Returns the max number of pages per minute for the server application.
        /// </summary>
        /// <remarks>
        /// This is relevant only on volume database licensing.
        /// </remarks>
        public int? PageRate
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.PageRate);
            }
        }


        /// <summary>
        /// Returns the max number of page-per-time-interval (month) pages for the server application.
        /// </summary>
        /// <remarks>
        /// This is relevant only on volume database licensing.
        /// </remarks>
        public int? PageLimit
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.PageLimit);
            }
        }


        /// <summary>
        /// Return the max number of Agenda Manager profiles in use at the same time for this application
        /// </summary>
        /// <remarks>
        /// This is relevant only on volume database licensing.
        /// </remarks>
        public int? AgendaManagerProfiles
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.AgendaManagerProfiles);
            }
        }

        /// <summary>
        /// Return the max number of Submitter Users in use at the same time for this application
        /// </summary>
        /// <remarks>
        /// This is relevant only on volume database licensing.
        /// </remarks>
        public int? SubmitterUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.SubmitterUsers);
            }
        }

        /// <summary>
        /// Returns the maximum number of restricted named users licensed on a given server.
        /// </summary>
        public int? RestrictedNamedUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.RestrictedNamedUsers);
            }
        }

        /// <summary>
        /// Returns the maximum number of restricted Obnevio repository named users licensed on a given server.
        /// </summary>
        public int? RestrictedObnevioNamedUsers
        {
            get
            {
                return GetNumericAttribute(WellKnownApplicationAttributes.RestrictedRepositoryNamedUsers);
            }
        }

        /// <summary>
        /// Returns a list of concurrent user licenses which are shared between a particular role or application,
        /// identified by a GUID key.
        /// </summary>
        public List<KeyedConcurrentLicense> KeyedConcurrentLicenses
        {
            get
            {
                return m_keyedConcurrentLicenses;
            }
        }

        /// <summary>
        /// Returns a list of SSO domain names to which the license is tied
        /// </summary>
        public List<string> DomainNames
        {
            get
            {
                return m_domainNames;
            }
        }

        /// <summary>
        /// Gets the application attribute for the specified key.
        /// </summary>
        /// <param name="attrName">Attribute key to look up.</param>
        /// <returns>If attrName exists in the Attributes member, return that attribute value;
        /// otherwise an empty string.</returns>
        public string GetAttribute(string attrName)
        {
            // A missing key gives an empty string, never KeyNotFoundException. Callers therefore
            // cannot tell a missing attribute from one stored as "". A null attrName makes
            // ContainsKey throw ArgumentNullException.
            if (m_attributes.ContainsKey(attrName))
                return m_attributes[attrName];
            return "";
        }

        /// <summary>
        /// Gets the application attribute for the specified key as a numeric value.
        /// </summary>
        /// <param name="attrName">Attribute key to look up.</param>
        /// <returns>If attrName exists in the Attributes member, return the numeric value;
        /// otherwise null.</returns>
        public Int32? GetNumericAttribute(string attrName)
        {
            // TryParse sets attrVal to 0 when it fails. That value is never returned, because the
            // null branch is taken instead.
            Int32 attrVal;
            // The && short-circuits, so TryParse only runs when the key exists and the indexer
            // cannot throw KeyNotFoundException. Text that is not an Int32 gives null rather than
            // an exception. For example, "12a", "" and "3000000000" all give null, while " 42 "
            // and "-5" parse to 42 and -5. A null attrName makes ContainsKey throw
            // ArgumentNullException.
            if (m_attributes.ContainsKey(attrName) && Int32.TryParse(m_attributes[attrName], out attrVal))
                return attrVal;
            return null;
        }

        /// <summary>
        /// Tests if Obnevio feature is active for the application
        /// </summary>
        /// <param name="featureName">Name of feature to check for.</param>
        /// <returns>True if the feature is present; otherwise false</returns>
        public Boolean IsFeaturePresent(string featureName)
        {
            // Linear, ordinal, case-sensitive match against the first equal entry. Duplicates in
            // m_features do not change the result.
            foreach (string s in m_features)
            {
                if (s == featureName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests if Obnevio add-on is active for the application
        /// </summary>
        /// <param name="addOnText">Name of add-on to check for.</param>
        /// <returns>True if the add-on is present; otherwise false</returns>
        public Boolean IsAddOnPresent(string addOnText)
        {
            // Same exact, case-sensitive scan as IsFeaturePresent, here over m_addOns.
            foreach (string s in m_addOns)
            {
                if (s == addOnText)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lets this method handle corrupted-state exceptions such as access violations, which the
        /// runtime otherwise does not deliver to managed handlers.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected void Dispose(Boolean A_0)
        {
            // Both branches end in ReleaseUnmanagedData. The disposing path goes through Destruct,
            // which currently does nothing else.
            if (A_0)
                Destruct();
            else
                ReleaseUnmanagedData();
        }

        public void Dispose()
        {
            // Dispose(true) runs first so that unmanaged data is released before the object is
            // marked as needing no finalization.
            Dispose(true);
            // Tells the runtime not to run this object's finalizer, because the release has
            // already happened on the explicit path.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Licensing connection subscription protocols
    /// </summary>
    public enum SubscriptionProtocolType
    {
        /// <summary>
        /// MSS type
        /// </summary>
        ProtocolMSS = 1,
        /// <summary>
        /// HTTPS type
        /// </summary>
        ProtocolHTTPS = 2,
        /// <summary>
        /// Unknown - not specified
        /// </summary>
        ProtocolUnknown = 0,
    }

    /// <summary>
    /// This class represents an allowed subscription protocol from a license file
    /// </summary>
    public sealed class SubscriptionProtocol: MarshalByRefObject
    {
        #region Private Members

        private SubscriptionProtocolType m_type;
        private int m_defaultPort;
        #endregion // Private Members

        /// <summary>
        /// Returns the protocol type for this entry
        /// </summary>
        public SubscriptionProtocolType ProtocolType
        {
            get
            {
                // Zero maps to ProtocolUnknown, which is also the default of an unassigned enum
                // field.
                return m_type;
            }
        }

        /// <summary>
        /// Returns the default port used for this protocol type
        /// </summary>
        public int DefaultPort
        {
            get
            {
                return m_defaultPort;
            }
        }
    }

    /// <summary>
    /// This class represents a feature
    /// </summary>
    public sealed class Feature: MarshalByRefObject
    {
        #region Private Members
        private string m_name;
        private int? m_instances;
        private Guid m_uuid;
        #endregion // Private Members

        /// <summary>
        /// Returns the name of this feature
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Returns the maximum instances of this feature
        /// </summary>
        public int? Instances
        {
            get
            {
                return m_instances;
            }
        }

        /// <summary>
        /// Returns the UUID for this feature
        /// </summary>
        public Guid Uuid
        {
            get
            {
                return m_uuid;
            }
        }
    }

    /// <summary>
    /// This class represents a bundle
    /// </summary>
    public sealed class Bundle: MarshalByRefObject
    {
        #region Private Members

        private string m_name;
        private int? m_instances;
        private Guid m_uuid;
        private List<Feature> m_features;

        #endregion // Private Members

        /// <summary>
        /// Returns the name of this bundle
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Returns the maximum instances of this bundle
        /// </summary>
        public int? Instances
        {
            get
            {
                return m_instances;
            }
        }

        /// <summary>
        /// Returns the UUID for this bundle
        /// </summary>
        public Guid Uuid
        {
            get
            {
                return m_uuid;
            }
        }

        /// <summary>
        /// Returns the list of features for this bundle
        /// </summary>
        public List<Feature> Features
        {
            get
            {
                return m_features;
            }
        }
    }

    /// <summary>
    /// This class represents public portal blocks for licensing
    /// </summary>
    public class PublicPortalBlock
    {
        #region Private Members

        private int m_blockSize;
        private int m_instances;
        private Guid m_uuid;

        #endregion // Private Members

        /// <summary>
        /// Returns the size of this block
        /// </summary>
        public int BlockSize
        {
            get
            {
                return m_blockSize;
            }
        }

        /// <summary>
        /// Returns the maximum instances of this block
        /// </summary>
        public int Instances
        {
            get
            {
                return m_instances;
            }
        }

        /// <summary>
        /// Returns the UUID for this block
        /// </summary>
        public Guid Uuid
        {
            get
            {
                return m_uuid;
            }
        }
    }

    /// <summary>
    /// Plain class, not a MarshalByRefObject, so it is not accessed through a cross-domain proxy
    /// the way most types here are.
    /// </summary>
    public class PooledResource
    {
        #region private members
        private int m_instances;
        private string m_label;
        private Guid m_uuid;
        #endregion

        /// <summary>
        /// Resource type by string
        /// </summary>
        public string Label
        {
            get
            {
                return m_label;
            }
        }

        /// <summary>
        /// Resource count
        /// </summary>
        public int Instances
        {
            get
            {
                return m_instances;
            }
        }

        /// <summary>
        /// Block UUID
        /// </summary>
        public Guid Uuid
        {
            get
            {
                return m_uuid;
            }
        }
    }

    /// <summary>
    /// The ApplicationLimit class represents an application entry
    /// in an online license file. It contains flags and constraints that
    /// define usage limitations for an application, and lets all client tools
    /// reject an attempt to validate an invalid product
    /// combination.
    /// </summary>
    public sealed partial class ApplicationLimit: MarshalByRefObject
    {
        #region Private Members

        /// <summary>
        /// Bit layout of m_flags as the properties below read it: bit 0 RequiresConn, 1
        /// AcceptConns, 2 RequiresFingerprint, 3 RequiresUniqueSerial, 4 NoRegistration, 5
        /// TallyFeatures, 6 NoNamedUsers, 7 AllowLfNamed, 8 AllowMultiplePublicPortalBlocks, 9
        /// AllowLic, 10 AllowLicx, 11 AllowSubmitterUsers, 12 QueriesObnevioDirectory, 13
        /// AllowKeyedConcurrentLicenses. The bit order does not follow the order the properties are
        /// declared in, and no property reads bits 14 and up.
        /// </summary>
        int m_flags;
        int m_productId;

        Guid m_uuid;
        int? m_pageLimit;
        int? m_pageRate;
        int? m_maxInstances;
        DateTime? m_expiration;

        string m_name;
        string m_version;
        string m_minVersion;
        string m_maxVersion;
        string m_serial;

        List<string> m_addOns;
        List<string> m_modules;
        List<Feature> m_features;
        List<Bundle> m_bundles;
        List<SubscriptionProtocol> m_subscriptionProtocols;
        List<Guid> m_licenseLinks;

        List<PublicPortalBlock> m_publicPortalBlocks;
        List<PooledResource> m_pooledResources;

        #endregion // Private Members

        /// <summary>
        /// The licensed product ID for this application. If the application entry's "strings"
        /// member is hosting a custom application, this will return -1.
        /// </summary>
        /// <remarks>
        /// To determine whether an application is specialized, or whether it aligns with
        /// a standard, use the application's Attributes collection rather than product ID.
        /// </remarks>
        public int ProductID
        {
            get
            {
                // Returned as stored. Unlike Application.ProductID, no -1 substitution happens
                // here.
                return m_productId;
            }
        }

        /// <summary>
        /// A UUID identifying this particular application. UUIDs can be cross-referenced by
        /// GuidLinks on the Application class.
        /// </summary>
        public Guid Uuid
        {
            get
            {
                return m_uuid;
            }
        }

        /// <summary>
        /// If the application is limited on usage, this will track the monthly
        /// application usage allowance. If the license is not performing
        /// usage tracking, this value will be null.
        /// </summary>
        public int? PageLimit
        {
            get
            {
                return m_pageLimit;
            }
        }

        /// <summary>
        /// If the application is rate limited, this will track the application
        /// rate at which consuming applications are limited.
        /// </summary>
        public int? PageRate
        {
            get
            {
                return m_pageRate;
            }
        }

        /// <summary>
        /// If the application is limited on instances, it tracks the maximum number
        /// of included instances for that application.
        /// </summary>
        /// <remarks>
        /// This has various meanings for various applications - for a database, it is the
        /// duplication limit, while for a user license it is the maximum concurrency. To
        /// check concurrency, test the RequiresConn field first.
        /// </remarks>
        public int? Instances
        {
            get
            {
                // Null means no instance limit is recorded, which differs from a limit of 0.
                return m_maxInstances;
            }
        }

        /// <summary>
        /// If the application has an expiration, this is the UTC DateTime under which the
        /// application is valid.
        /// </summary>
        public DateTime? Expiration
        {
            get
            {
                // Null when no expiration is recorded.
                return m_expiration;
            }
        }

        /// <summary>
        /// If the application has restricted version, defines the maximum
        /// product version under which the application is valid. This can also
        /// simply be the same as MinimumVersion, to support one application per year.
        /// </summary>
        /// <remarks>
        /// Minimum and maximum version fields are used to validate an arbitrary application
        /// against a well-known, reliable range. Client tools should not use the version
        /// to verify whether they work or do not work with a particular entry.
        /// </remarks>
        public string MaximumVersion
        {
            get
            {
                return m_maxVersion;
            }
        }

        /// <summary>
        /// If the application has a restricted version, defines the minimum
        /// version under which the application is valid, when MaximumVersion
        /// is non-null.
        /// </summary>
        /// <remarks>
        /// Minimum and maximum version fields are used to validate an arbitrary application
        /// against a well-known, reliable range. Client tools should not use the version
        /// to verify whether they work or do not work with a particular entry.
        /// </remarks>
        public string MinimumVersion
        {
            get
            {
                return m_minVersion;
            }
        }

        /// <summary>
        /// If the application entry is a custom application, this will return the custom
        /// name; otherwise, it will return an null pointer, and the licensed application is a
        /// specialized license..
        /// </summary>
        /// <remarks>
        /// If the product entry is a custom application, to address that application using the
        /// client tools API, you should still pass the string or integer to the constructor.
        /// PackageGuid allows multiple custom applications to utilize a single license type, but
        /// the concept of "offering types" persists in the guise of product version.
        /// </remarks>
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// If the license has a unique serial number (e.g., a serial number to prevent license file
        /// sharing), this will return the serial code. These serials can be
        /// verified by a login code to provide an additional layer of security, with a partner serial.
        /// </summary>
        /// <remarks>
        /// Licensing by unique serial is reserved for use by customers with high security licensing
        /// policies.
        /// </remarks>
        public string Serial
        {
            get
            {
                return m_serial;
            }
        }

        /// <summary>
        /// If the license has a version associated with it, this will return version constraint.
        /// When validating against MinimumVersion and MaximumVersion, those version constraints
        /// have priority over this member.
        /// </summary>
        /// <remarks>
        /// The only time version information is ever reliable is when ProductID has a nonzero
        /// value.
        /// </remarks>
        public string Version
        {
            get
            {
                return m_version;
            }
        }

        /// <summary>
        /// Returns whether a license computes usage according to concurrency. Consuming client tools
        /// must maintain concurrent connections to the server if this is true.
        /// </summary>
        public bool RequiresConn
        {
            get
            {
                // Tests bit 0 alone. For example, m_flags = 0x2005 (bits 0, 2 and 13 set) makes
                // RequiresConn, RequiresFingerprint and AllowKeyedConcurrentLicenses true and
                // every other flag false.
                return (m_flags & 1) != 0;
            }
        }

        /// <summary>
        /// Returns whether or not the license accepts concurrent connections. Since connectivity is only checked via parity between clients
        /// and servers, there is no need to redundantly check this on server tools. In most cases, the server tools will set this flag
        /// to false and client tools will be the only ones who set it to true.
        /// </summary>
        public bool AcceptConns
        {
            get
            {
                // Shifting right and masking with 1 isolates a single bit. For example, m_flags =
                // 6 (binary 110) gives AcceptConns true while RequiresConn stays false.
                return ((m_flags >> 1) & 1) != 0;
            }
        }

        /// <summary>
        /// Returns whether or not the license restricts to one or more hardware IDs.
        /// </summary>
        public bool RequiresFingerprint
        {
            get
            {
                return ((m_flags >> 2) & 1) != 0;
            }
        }

        /// <summary>
        /// Returns whether the license entry uses a unique serial number.
        /// </summary>
        public bool RequiresUniqueSerial
        {
            get
            {
                return ((m_flags >> 3) & 1) != 0;
            }
        }

        /// <summary>
        /// Returns whether the application denies all registration tests and does not accept
        /// any user credentials.
        /// </summary>
        public bool NoRegistration
        {
            get
            {
                return ((m_flags >> 4) & 1) != 0;
            }
        }

        /// <summary>
        /// Returns whether the application should tally up its user consumption by feature, rather than
        /// by some static template value. This is only relevant for features that can be instanced
        /// multiple times at the same time on a license server.
        /// </summary>
        public bool TallyFeatures
        {
            get
            {
                return ((m_flags >> 5) & 1) != 0;
            }
        }

        /// <summary>
        /// Controls fixed-concurrency application support. The default is true - specifying true enables
        /// user-named licensing for all fixed-concurrency applications.
        /// </summary>
        public bool NoNamedUsers
        {
            get
            {
                return ((m_flags >> 6) & 1) != 0;
            }
        }

        /// <summary>
        /// Controls legacy Obnevio restricted user name support. The default is false - specifying
        /// true enables an application to reserve user names from other applications.
        /// </summary>
        public bool AllowLfNamed
        {
            get
            {
                return ((m_flags >> 7) & 1) != 0;
            }
        }

        /// <summary>
        /// Controls whether an application hosts a custom submitter model, which requires submitter users be unbound from
        /// machine names.
        /// </summary>
        public bool AllowSubmitterUsers
        {
            get
            {
                // Bit 11, not the next bit after AllowLfNamed. Bits 8 to 10 belong to the three
                // properties that follow.
                return ((m_flags >> 11) & 1) != 0;
            }
        }

        /// <summary>
        /// Controls if Public Portal Max CPU's using Block licensing is used - this is used per product version
        /// </summary>
        public bool AllowMultiplePublicPortalBlocks
        {
            get
            {
                // Bit 8. With m_flags = 0x100 this returns true and AllowSubmitterUsers (bit 11)
                // stays false.
                return ((m_flags >> 8) & 1) != 0;
            }
        }

        /// <summary>
        /// Controls whether an application entry is a valid .lic format license, and not filtered
        /// out by the tool for allocation purposes. In virtually all cases, this should be
        /// compatible with LFLicDetails.cfg handling.
        /// </summary>
        public bool AllowLic
        {
            get
            {
                return ((m_flags >> 9) & 1) != 0;
            }
        }

        /// <summary>
        /// Controls whether an application entry is a valid .licx format license, and not filtered
        /// out by the tool for allocation purposes. In virtually all cases, this should be
        /// compatible with LFLicDetails.cfg handling.
        /// </summary>
        public bool AllowLicx
        {
            get
            {
                return ((m_flags >> 10) & 1) != 0;
            }
        }

        /// <summary>
        /// Controls whether keyed concurrent licenses are enabled for this application entry.
        /// </summary>
        public bool AllowKeyedConcurrentLicenses
        {
            get
            {
                // Bit 13 is the highest flag read here. QueriesObnevioDirectory, declared after
                // this property, uses bit 12.
                return ((m_flags >> 13) & 1) != 0;
            }
        }

        /// <summary>
        /// Controls whether this application should synchronize its allocations with the LFDS
        /// service.
        /// </summary>
        public bool QueriesObnevioDirectory
        {
            get
            {
                // Bit 12. For example, m_flags = 0x3000 makes both this property and
                // AllowKeyedConcurrentLicenses true.
                return ((m_flags >> 12) & 1) != 0;
            }
        }

        /// <summary>
        /// If the application is limited on availability of particular add-ons, this will return the list of
        /// available add-ons.
        /// </summary>
        public List<string> AddOns { get { return m_addOns; } }

        /// <summary>
        /// If the application is limited on availability of particular modules, this will return the list of
        /// available modules.
        /// </summary>
        public List<string> Modules { get { return m_modules; } }

        /// <summary>
        /// Collection that has the features for this application
        /// </summary>
        public List<Feature> Features { get { return m_features; } }

        /// <summary>
        /// Collection that has the bundles for this application
        /// </summary>
        public List<Bundle> Bundles { get { return m_bundles; } }

        /// <summary>
        /// Collection of SubscriptionProtocols
        /// </summary>
        public List<SubscriptionProtocol> SubscriptionProtocols { get { return m_subscriptionProtocols; } }

        /// <summary>
        /// Collection of GuidLinks
        /// </summary>
        public List<Guid> LicenseLinks { get { return m_licenseLinks; } }

        /// <summary>
        /// Returns a list of public portal blocks.
        /// </summary>
        public List<PublicPortalBlock> PublicPortalBlocks
        {
            get
            {
                return m_publicPortalBlocks;
            }
        }

        /// <summary> Returns a list of pooled resources
        /// </summary>
        public List<PooledResource> PooledResources
        {
            get
            {
                return m_pooledResources;
            }
        }
    }

    /// <summary>
    /// This class exposes an application definition for an LFM license, which controls access
    /// rights based on allocation of nameless licenses.
    /// </summary>
    public sealed class NamedLicenseConfiguration : MarshalByRefObject
    {
        #region Private Members

        int m_maxInstances;
        Guid m_uuid;
        string m_name;
        List<string> m_restrictions;

        #endregion Private Members

        /// <summary>
        /// Returns the number of nameless user licenses consumed by a particular named license.
        /// </summary>
        public int Instances
        {
            get
            {
                return m_maxInstances;
            }
        }

        /// <summary>
        /// This is for internal purposes only and should not be used by consuming clients. It is
        /// the guid in the body of the license file which corresponds to an
        /// application entry statement in the license entitlements. The entry represents the particular
        /// tools which consume this licensed slot.
        /// </summary>
        public Guid Guid
        {
            get
            {
                return m_uuid;
            }
        }

        /// <summary>
        /// Returns the typed name for a named user consumption license.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Named licensing can be restricted to particular Obnevio repositories or Web Services
        /// pages. This is a list of the allowed repositories or restricted paths, and is not
        /// an exhaustive list. It may be empty.
        /// </summary>
        public List<string> Restrictions { get { return m_restrictions; } }
    }

    /// <summary>
    /// ApplicationLicense is the highest level container for Obnevio license files.
    /// </summary>
    public sealed partial class ApplicationLicense: MarshalByRefObject, IDisposable
    {

        #region Private Members

        Guid m_uuid;
        string m_licenseServer;
        string m_licenseDatabase;
        string m_LFDSRealm;
        string m_fingerprintOverride;
        List<Application> m_applications;
        List<string> m_restrictions;
        /// <summary>
        /// Unmanaged memory owned by this ApplicationLicense and released through
        /// ReleaseUnmanagedData when the object is disposed.
        /// </summary>
        IntPtr m_unmanagedData;
        byte[] m_tokenSigningKey;

        private void Destruct()
        {
            // Disposing-path release. It currently does the same as the finalizer path.
            ReleaseUnmanagedData();
        }

        #endregion // Private Members

        /// <summary>
        /// The guid which uniquely identifies the license. This guid is included in named license
        /// token statements for verification of a named license's origin.
        /// </summary>
        public Guid Guid
        {
            get
            {
                return m_uuid;
            }
        }

        /// <summary>
        /// Returns the host name of the originating license server. All online license files
        /// are single-server only; they are valid on the licensing server or on the direct clients of that
        /// license server.
        /// </summary>
        public string LicenseServer
        {
            get
            {
                return m_licenseServer;
            }
        }

        /// <summary>
        /// Returns the name of the Obnevio volume database which licensed the product. This is
        /// specified for ease-of-use on platforms that use the licensing model.
        /// </summary>
        public string LicenseDatabase
        {
            get
            {
                return m_licenseDatabase;
            }
        }

        /// <summary>
        /// Returns the LFM license's realm, in .LIC form ("NULL\SOMENAMESPACE").
        /// </summary>
        public string LFDSRealm
        {
            get
            {
                return m_LFDSRealm;
            }
        }

        /// <summary>
        /// This is for internal use only and should not be used by consuming clients. It is the
        /// private key clients use to asymmetrically sign a token, usually for the fingerprint
        /// or restrictions in this license package.
        /// </summary>
        public byte[] TokenSigningKey
        {
            get
            {
                // Returns the stored array itself, so writes into the returned bytes change the
                // key held by this license.
                return m_tokenSigningKey;
            }
        }

        /// <summary>
        /// Returns a list of restrictions to be applied on named users.
        /// </summary>
        public List<string> RestrictedNamedUserRestrictions
        {
            get
            {
                return m_restrictions;
            }
        }

        /// <summary>
        /// Returns if the named user restriction is contained in the list of named user restrictions.
        /// </summary>
        /// <param name="restriction">The restriction to compare.</param>
        /// <returns>True if the restriction is contained in the list of named user restrictions,
        /// false otherwise.</returns>
        public Boolean HasRestriction(string restriction)
        {
            // Exact, case-sensitive comparison. A null restriction matches only a null entry in
            // the list.
            foreach (string s in m_restrictions)
            {
                if (s == restriction)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the list of application entries in the package.
        /// </summary>
        public List<Application> Applications
        {
            get
            {
                return m_applications;
            }
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified name and compatible
        /// version. This is only applicable to custom application licenses.
        /// </summary>
        /// <param name="appName">Application name for which to search.</param>
        /// <param name="version">Application version for which to compare.</param>
        /// <param name="type">Type of version comparison.</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithName(string appName, Version version, VersionCheckType type)
        {
            return GetApplicationsWithName(appName, version.Major, version.Minor, type);
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified name and exactly matching
        /// version. This is only applicable to custom application licenses.
        /// </summary>
        /// <param name="appName">Application name for which to search.</param>
        /// <param name="version">Application version for which to compare.</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithName(string appName, Version version)
        {
            // Defaults to VersionCheckType.ExactMatch. The call goes through the Version overload,
            // which keeps only Major and Minor.
            return GetApplicationsWithName(appName, version, VersionCheckType.ExactMatch);
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified name and compatible
        /// version. This is only applicable to custom application licenses.
        /// </summary>
        /// <param name="appName">Application name for which to search.</param>
        /// <param name="majorVer">Primary version to compare.</param>
        /// <param name="minorVer">Secondary version to compare-</param>
        /// <param name="type">Type of version comparison.</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithName(string appName, int majorVer, int minorVer, VersionCheckType type)
        {
            // A new list is built on every call. When nothing matches, the result is an empty
            // list, not null.
            List<Application> v = new List<Application>();
            // The match uses Application.Name, which is "" when the Name attribute is missing.
            // Passing "" as appName therefore matches entries that have no name. String ==
            // compares ordinally and is case sensitive, so "App" does not match "app".
            foreach (Application app in m_applications)
                if (app.Name == appName && app.IsMatchingVersion(majorVer, minorVer, type))
                    v.Add(app);
            return v;
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified name and exactly the
        /// same version. This is only applicable to custom application licenses.
        /// </summary>
        /// <param name="appName">Application name for which to search.</param>
        /// <param name="majorVer">Primary version to compare.</param>
        /// <param name="minorVer">Secondary version to compare-</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithName(string appName, int majorVer, int minorVer)
        {
            // Same as the four-argument overload with VersionCheckType.ExactMatch.
            return GetApplicationsWithName(appName, majorVer, minorVer, VersionCheckType.ExactMatch);
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified name, compatible with
        /// version 1.0. This is only applicable to custom application licenses.
        /// </summary>
        /// <param name="appName">Application name for which to search.</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithName(string appName)
        {
            // Fixed baseline of 1.0 with VersionCheckType.AllowFutureMajor.
            return GetApplicationsWithName(appName, 1, 0, VersionCheckType.AllowFutureMajor);
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified product ID and compatible
        /// version. This search also excludes custom application licenses.
        /// </summary>
        /// <param name="productID">ID of the product for which to search.</param>
        /// <param name="version">Application version for which to compare.</param>
        /// <param name="type">Type of version comparison.</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithProductID(int productID, Version version, VersionCheckType type)
        {
            return GetApplicationsWithProductID(productID, version.Major, version.Minor, type);
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified product ID and exactly matching
        /// version. This search also excludes custom application licenses.
        /// </summary>
        /// <param name="productID">ID of the product for which to search.</param>
        /// <param name="version">Application version for which to compare.</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithProductID(int productID, Version version)
        {
            return GetApplicationsWithProductID(productID, version, VersionCheckType.ExactMatch);
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified product ID and compatible
        /// version. This search also excludes custom application licenses.
        /// </summary>
        /// <param name="productID">ID of the product for which to search.</param>
        /// <param name="majorVer">Primary version to compare.</param>
        /// <param name="minorVer">Secondary version to compare-</param>
        /// <param name="type">Type of version comparison.</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithProductID(int productID, int majorVer, int minorVer, VersionCheckType type)
        {
            // A fresh list each call, so callers may modify it without touching m_applications.
            // When nothing matches, the list is empty.
            List<Application> v = new List<Application>();
            // The match uses Application.ProductID, which reports -1 for a missing or non-numeric
            // attribute. A productID of -1 therefore also matches entries that have no numeric
            // ProductID attribute. The comparison only calls IsMatchingVersion when the IDs are
            // equal.
            foreach (Application app in m_applications)
                if (app.ProductID == productID && app.IsMatchingVersion(majorVer, minorVer, type))
                    v.Add(app);
            return v;
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified product ID and exactly matching
        /// version. This search also excludes custom application licenses.
        /// </summary>
        /// <param name="productID">ID of the product for which to search.</param>
        /// <param name="majorVer">Primary version to compare.</param>
        /// <param name="minorVer">Secondary version to compare-</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithProductID(int productID, int majorVer, int minorVer)
        {
            return GetApplicationsWithProductID(productID, majorVer, minorVer, VersionCheckType.ExactMatch);
        }

        /// <summary>
        /// Returns a list of all application entries that have the specified product ID and are compatible
        /// with version 1.0. This excludes custom application licenses.
        /// </summary>
        /// <param name="productID">ID of the product for which to search.</param>
        /// <returns>List of application records in the license file that match the given criteria.</returns>
        public List<Application> GetApplicationsWithProductID(int productID)
        {
            // Same baseline as the name-based search: version 1.0 with
            // VersionCheckType.AllowFutureMajor.
            return GetApplicationsWithProductID(productID, 1, 0, VersionCheckType.AllowFutureMajor);
        }

        /// <summary>
        /// Returns the hardware fingerprint override for the license package, if defined.
        /// </summary>
        public string HardwareFingerprintOverride
        {
            get
            {
                // May be null when the package defines no override.
                return m_fingerprintOverride;
            }
        }

        /// <summary>
        /// Loads an existing license. Details of the license file are available through the
        /// properties list. Client programs use VelvaLiaValidation.ValidateApplication to
        /// verify additional application-specific information.
        /// </summary>
        /// <param name="licStream">A stream containing the signed license payload.</param>
        /// <param name="suppressSignatureError">If true, load the payload even if the license's
        /// signature doesn't match its contents.</param>
        internal ApplicationLicense(Stream licStream, Boolean suppressSignatureError)
        {
            // Checked before Length is read, so a null stream gives ArgumentNullException naming
            // the parameter instead of a NullReferenceException.
            if (licStream == null)
                throw new ArgumentNullException("licStream");

            // The buffer is sized from Length, so the stream must support Length. A stream that
            // does not throws NotSupportedException. Reading starts at the stream's current
            // Position, not necessarily at the start.
            byte[] payload = new byte[licStream.Length];
            // The stream is not closed or disposed here, so the caller keeps ownership and must
            // release it.
            licStream.Read(payload, 0, (int) licStream.Length);

            // suppressSignatureError is passed through unchanged. Whether a signature mismatch is
            // tolerated is decided in ReadLicense.
            ReadLicense(payload, suppressSignatureError);
        }

        /// <summary>
        /// Loads an existing license. Details of the license file are available through the
        /// properties list. Client programs use VelvaLiaValidation.ValidateApplication to
        /// verify additional application-specific information.
        /// </summary>
        /// <param name="filePath">A file path containing the signed license payload.</param>
        /// <param name="suppressSignatureError">If true, load the payload even if the license's
        /// signature doesn't match its contents.</param>
        internal ApplicationLicense(string filePath, Boolean suppressSignatureError)
        {
            // The null check comes first because File.OpenRead would otherwise throw its own
            // ArgumentNullException with a different parameter name.
            if (filePath == null)
                throw new ArgumentNullException("filePath");

            // File.OpenRead throws FileNotFoundException, DirectoryNotFoundException or
            // UnauthorizedAccessException for a bad path. In those cases ReadLicense is never
            // reached.
            FileStream licStream = File.OpenRead(filePath);

            byte[] payload = new byte[licStream.Length];
            licStream.Read(payload, 0, (int) licStream.Length);

            // Closed before ReadLicense, so the file handle is not held while the payload is
            // parsed.
            licStream.Close();

            ReadLicense(payload, suppressSignatureError);
        }

        /// <summary>
        /// Loads an existing license. Details of the license file are available through the
        /// properties list. Client programs use VelvaLiaValidation.ValidateApplication to
        /// verify additional application-specific information.
        /// </summary>
        /// <param name="licBuf">A stream containing the signed license payload.</param>
        /// <param name="suppressSignatureError">If true, load the payload even if the license's
        /// signature doesn't match its contents.</param>
        internal ApplicationLicense(byte[] licBuf, Boolean suppressSignatureError)
        {
            // Only null is rejected here. An empty array is passed on to ReadLicense.
            if (licBuf == null)
                throw new ArgumentNullException("licBuf");

            // The caller's array is handed over directly, without a copy being made here.
            ReadLicense(licBuf, suppressSignatureError);
        }

        /// <summary>
        /// Same attribute as on Application.Dispose(Boolean). It applies to unmanaged release done
        /// from this method.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected void Dispose(Boolean A_0)
        {
            // Same shape as Application.Dispose(Boolean): either branch reaches
            // ReleaseUnmanagedData, and disposing code goes through Destruct.
            if (A_0)
                Destruct();
            else
                ReleaseUnmanagedData();
        }

        public void Dispose()
        {
            // Releases unmanaged data before finalization is suppressed. Swapping these two calls
            // would let the finalizer be skipped even if the release threw.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Encapsulates well-known license entry guids.
    /// </summary>
    public partial class WellKnownGuids : MarshalByRefObject
    {
        /// <summary>Guid for full user licenses.</summary>
        public static readonly ValueType Full;
        /// <summary>Guid for retrieval user licenses.</summary>
        public static readonly ValueType Retrieval;
        /// <summary>Guid for restricted user licenses.</summary>
        public static readonly ValueType Restricted;
        /// <summary>Guid for submitter user licenses.</summary>
        public static readonly ValueType SubmitterUser;
        /// <summary>Guid for Forms Portal licenses.</summary>
        public static readonly ValueType FormsPortal;
        /// <summary>Guid for Public Portal blocks of 10.</summary>
        public static readonly ValueType PublicPortalBlock10;
        /// <summary>Guid for Public Portal blocks of 25.</summary>
        public static readonly ValueType PublicPortalBlock25;
        /// <summary>Guid for Public Portal blocks of 50.</summary>
        public static readonly ValueType PublicPortalBlock50;
        /// <summary>Guid for database licenses.</summary>
        public static readonly ValueType Databases;
        /// <summary>Guid for full concurrent user licenses.</summary>
        public static readonly ValueType FullConcurrentUsers;
        /// <summary>Guid for retrieval concurrent user licenses.</summary>
        public static readonly ValueType RetrievalConcurrentUsers;
        /// <summary>Guid for Public Portal user licenses.</summary>
        public static readonly ValueType PublicPortalUsers;
        /// <summary>Guid for Public Portal cpu licenses.</summary>
        public static readonly ValueType PublicPortalCpus;
        /// <summary>Guid for Public Portal dual core cpu licenses.</summary>
        public static readonly ValueType PublicPortalDualCpus;
        /// <summary>Guid for Public Portal multi core cpu licenses.</summary>
        public static readonly ValueType PublicPortalMultiCpus;
        /// <summary>Guid for Agenda Manager profile licenses.</summary>
        public static readonly ValueType AgendaManagerProfiles;
        /// <summary>Guid for security profile licenses.</summary>
        public static readonly ValueType SecurityProfiles;
    }

    /// <summary>
    /// A keyed concurrent license that also carries the guids of its full and read-only license entries.
    /// </summary>
    public sealed class KeyedConcurrentLicenseEx : MarshalByRefObject
    {
        private string m_Key;
        private int m_nFull;
        private int m_nReadOnly;
        private Guid m_fullGuid;
        private Guid m_readonlyGuid;
        private List<string> m_restrictions;

        /// <summary>
        /// The key to which the license applies.
        /// </summary>
        public string Key
        {
            get
            {
                return m_Key;
            }
        }

        /// <summary>
        /// The number of full licenses allocated to the key.
        /// </summary>
        public int FullLicenses
        {
            get
            {
                return m_nFull;
            }
        }

        /// <summary>
        /// The number of read-only (retrieval) licenses allocated to the key.
        /// </summary>
        public int RetrievalLicenses
        {
            get
            {
                return m_nReadOnly;
            }
        }

        /// <summary>
        /// The application restrictions which this keyed license was bound to.
        /// </summary>
        public List<string> Restrictions
        {
            get
            {
                return m_restrictions;
            }
        }

        /// <summary>
        /// The guid of the full license entry.
        /// </summary>
        public Guid FullLicenseUuid
        {
            get
            {
                // Holds the guid of the full entry. RetrievalLicenseUuid holds the read-only
                // counterpart.
                return m_fullGuid;
            }
        }

        /// <summary>
        /// The guid of the read-only (retrieval) license entry.
        /// </summary>
        public Guid RetrievalLicenseUuid
        {
            get
            {
                return m_readonlyGuid;
            }
        }
    }
}

namespace msclr.interop
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.ExceptionServices;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Silences the CA2002 code-analysis rule for this type. It has no effect at run time.
    /// </summary>
    [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
    internal class context_node_base {
        public context_node_base () {}
        /// <summary>
        /// Static, so the value is shared by every context_node_base subclass, and a change to it
        /// affects all of them.
        /// </summary>
        public static bool _Needs_Context = true;
    }

    internal class marshal_context : IDisposable {
        /// <summary>
        /// Readonly only fixes the list reference. Entries can still be added or removed through
        /// it.
        /// </summary>
        internal readonly LinkedList<Object> _clean_up_list = new LinkedList<Object>();

        public marshal_context() {}
        /// <summary>
        /// Disposes entries front to back, so the first entry added is disposed first. Entries that
        /// are not IDisposable are skipped silently.
        /// </summary>
        void _DoCleanup() {
            IDisposable entry;
            // A LinkedList enumerator throws InvalidOperationException if the list changes during
            // the walk. An entry's Dispose must therefore not add to or remove from
            // _clean_up_list.
            LinkedList<Object>.Enumerator enumerator
                = _clean_up_list.GetEnumerator();

            while (enumerator.MoveNext())
            {
                entry = enumerator.Current as IDisposable;
                if (entry != null)
                {
                    entry.Dispose();
                }
            }
        }

        protected virtual void Dispose( [MarshalAs(UnmanagedType.U1)] Boolean A_0)
        {
            // With A_0 false, as on a finalizer path, nothing is touched. The entries are managed
            // objects that may already have been finalized.
            if (A_0)
                _DoCleanup();
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppresses finalization after cleanup, so the entries are not walked a second time
            // by a finalizer.
            GC.SuppressFinalize(this);
        }
    }

    internal class NativeBufferHandle : context_node_base, IDisposable {
        unsafe System.SByte* _ptr;

        unsafe void FreeBuffer()
        {
            Module1.Free(_ptr);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose( [MarshalAs(UnmanagedType.U1)] Boolean A_0)
        {
            // Both branches end up passing _ptr to Module1.Free, one directly and one through
            // FreeBuffer.
            if (A_0)
                Module1.Free(_ptr);
            else
                FreeBuffer();
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed only after the buffer has been handed to Module1.Free.
            GC.SuppressFinalize(this);
        }
    }

    /// <remarks>
    ///     Context class to copy System::String content to a char *.
    ///     The context class allocates the memory needed for the char *.
    /// </remarks>
    internal class NativeUnicodeString : context_node_base, IDisposable {
        IntPtr _ip;
        /// <summary>
        /// The char pointer written to *_to_object stays valid only until this object is disposed.
        /// The memory is owned here, not by the caller.
        /// </summary>
        public unsafe NativeUnicodeString(
            char ** _to_object,
            System.String _from_object) {
                // StringToHGlobalUni copies the UTF-16 text plus a terminating null character into
                // newly allocated unmanaged memory. A null _from_object yields IntPtr.Zero, so
                // *_to_object becomes a null pointer.
                _ip = Marshal.StringToHGlobalUni(_from_object);
                *_to_object = (char *) _ip.ToPointer();
        }

        void _CleanupPointer() {
            // Skips the free when the source string was null and nothing was allocated.
            if (_ip != IntPtr.Zero) {
                Marshal.FreeHGlobal(_ip);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose( [MarshalAs(UnmanagedType.U1)] Boolean A_0)
        {
            // Both branches free the block. HGlobal memory is not a managed object, so releasing
            // it is valid on both the disposing and the finalizer path.
            if (A_0)
                this._CleanupPointer();
            else
                this._CleanupPointer();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Obnevio.LicenseManager.LMO.LicenseManagerService;
using System.ServiceModel;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents the SAML Service Provider Settings.
    /// </summary>
    public class SamlSettings
    {

        /// <summary>
        /// Only Organization is pushed into the wrapped object on each read, and a null
        /// Organization clears it there. This getter does not write the contact, claim mapping or
        /// proxied provider lists back.
        /// </summary>
        internal LicenseManagerService.SamlSettings Settings
        {
            get
            {
                if (m_Organization == null)
                {
                    m_SamlSettings.Organization = null;
                }
                else
                {
                    m_SamlSettings.Organization = m_Organization.Organization;
                }
                return m_SamlSettings;
            }
        }

        /// <summary>
        /// The internal constructor stores the caller's service object here, so edits made through
        /// these properties change that object directly.
        /// </summary>
        protected LicenseManagerService.SamlSettings m_SamlSettings;

        /// <summary>
        /// Local wrappers built from the service object. They start null when the service sent
        /// none, or when the parameterless constructor is used.
        /// </summary>
        private SamlOrganization m_Organization;
        private List<SamlContact> m_SamlContacts;
        private List<ClaimMapping> m_ClaimMappings;
        private List<ProxyFederatedProvider> m_ProxiedProviders;

        public int ProviderID
        {
            get
            {
                // Read and written straight through the wrapped object, like the other scalar
                // settings here.
                return m_SamlSettings.ProviderID;
            }
            set
            {
                m_SamlSettings.ProviderID = value;
            }
        }

        public bool EnableFederation
        {
            get
            {
                return m_SamlSettings.EnableFederation;
            }
            set
            {
                m_SamlSettings.EnableFederation = value;
            }
        }

        public string AuthnContext
        {
            get
            {
                return m_SamlSettings.AuthnContext;
            }
            set
            {
                m_SamlSettings.AuthnContext = value;
            }
        }

        /// <summary>
        /// DEPRECATED: Use SamlMessageSignatureMethod.
        /// The SAML authn request's signature method.
        /// </summary>
        public string AuthnRequestSignatureMethod
        {
            get
            {
                // Reads and writes the same field as SamlMessageSignatureMethod, so setting either
                // one changes both.
                return m_SamlSettings.SamlMessageSignatureMethod;
            }
            set
            {
                m_SamlSettings.SamlMessageSignatureMethod = value;
            }
        }

        /// <summary>
        /// DEPRECATED: Use SamlMessageDigestMethod.
        /// The SAML authn request's digest method.
        /// </summary>
        public string AuthnRequestDigestMethod
        {
            get
            {
                // Alias of SamlMessageDigestMethod; both names share one field.
                return m_SamlSettings.SamlMessageDigestMethod;
            }
            set
            {
                m_SamlSettings.SamlMessageDigestMethod = value;
            }
        }

        /// <summary>
        /// The location of the certificate that Obnevio will use to decrypt SAML assertions.  
        /// Could be blank (for no decryption), LocalMachine, or CurrentUser.
        /// </summary>
        public string DecryptionCertificateStore
        {
            get
            {
                return m_SamlSettings.DecryptionCertificateStore;
            }
            set
            {
                m_SamlSettings.DecryptionCertificateStore = value;
            }
        }

        /// <summary>
        /// The thumbprint of the certificate that Obnevio will use to decrypt SAML assertions.
        /// </summary>
        public string DecryptionCertificateThumbprint
        {
            get
            {
                return m_SamlSettings.DecryptionCertificateThumbprint;
            }
            set
            {
                m_SamlSettings.DecryptionCertificateThumbprint = value;
            }
        }

        /// <summary>
        /// Indicates whether the certificate Obnevio will use to decrypt SAML assertions is in the local machine or current user store.
        /// </summary>
        public bool DecryptionCertificateUseMachineStore
        {
            get
            {
                return m_SamlSettings.DecryptionCertificateUseMachineStore;
            }
            set
            {
                m_SamlSettings.DecryptionCertificateUseMachineStore = value;
            }
        }

        /// <summary>
        /// SAML message's signature method. 
        /// </summary>
        public string SamlMessageSignatureMethod
        {
            get
            {
                // Shares its field with AuthnRequestSignatureMethod.
                return m_SamlSettings.SamlMessageSignatureMethod;
            }
            set
            {
                m_SamlSettings.SamlMessageSignatureMethod = value;
            }
        }

        /// <summary>
        /// SAML message's digest method.
        /// </summary>
        public string SamlMessageDigestMethod
        {
            get
            {
                // Shares its field with AuthnRequestDigestMethod.
                return m_SamlSettings.SamlMessageDigestMethod;
            }
            set
            {
                m_SamlSettings.SamlMessageDigestMethod = value;
            }
        }

        /// <summary>
        /// SAML assertions can include encrypted attributes, which the IDP encrypts using our Service Provider 
        /// certificate.  This setting indicates whether we want to enable the use of such encrypted assertions.
        /// </summary>
        public bool EnableEncryptedAssertions
        {
            get
            {
                return m_SamlSettings.EnableEncryptedAssertions;
            }
            set
            {
                m_SamlSettings.EnableEncryptedAssertions = value;
            }
        }

        /// <summary>
        /// The IDP URL to redirect to for a SAML login request.
        /// </summary>
        public string Endpoint
        {
            get
            {
                return m_SamlSettings.Endpoint;
            }
            set
            {
                m_SamlSettings.Endpoint = value;
            }
        }

        /// <summary>
        /// The SAML binding type of the SAML login request.
        /// </summary>
        public string EndpointBindingType
        {
            get
            {
                return m_SamlSettings.EndpointBindingType;
            }
            set
            {
                m_SamlSettings.EndpointBindingType = value;
            }
        }

        /// <summary>
        /// The IDP URL to redirect to for a SAML single logout request.
        /// </summary>
        public string SingleLogoutEndpoint
        {
            get
            {
                return m_SamlSettings.SingleLogoutEndpoint;
            }
            set
            {
                m_SamlSettings.SingleLogoutEndpoint = value;
            }
        }

        /// <summary>
        /// The SAML binding type of the SAML logout request.
        /// </summary>
        public string SingleLogoutEndpointBindingType
        {
            get
            {
                return m_SamlSettings.SingleLogoutEndpointBindingType;
            }
            set
            {
                m_SamlSettings.SingleLogoutEndpointBindingType = value;
            }
        }

        public string Issuer
        {
            get
            {
                return m_SamlSettings.Issuer;
            }
            set
            {
                m_SamlSettings.Issuer = value;
            }
        }

        /// <summary>
        /// The name ID attribute is an optional part of a SingleSignOnService request. A name ID format describes how
        /// the subject of the SAML token should be identified. To omit the optional name ID attribute from the service
        /// provider's request, leave this value blank.
        /// </summary>
        public string NameIdFormat
        {
            get
            {
                return m_SamlSettings.NameIdFormat;
            }
            set
            {
                m_SamlSettings.NameIdFormat = value;
            }
        }

        public string UserLoginIdentifyingAttribute
        {
            get
            {
                return m_SamlSettings.UserLoginIdentifyingAttribute;
            }
            set
            {
                m_SamlSettings.UserLoginIdentifyingAttribute = value;
            }
        }

        public bool IgnoreCertChainValidation
        {
            get
            {
                return m_SamlSettings.IgnoreCertChainValidation;
            }
            set
            {
                m_SamlSettings.IgnoreCertChainValidation = value;
            }
        }

        /// <summary>
        /// Indicates whether or not to skip validation of the audience of the SAML assertion.
        /// </summary>
        public bool IgnoreAudienceRestriction
        {
            get
            {
                return m_SamlSettings.IgnoreAudienceRestriction;
            }
            set
            {
                m_SamlSettings.IgnoreAudienceRestriction = value;
            }
        }

        public bool ServiceProviderCertUseMachineStore
        {
            get
            {
                return m_SamlSettings.ServiceProviderCertUseMachineStore;
            }
            set
            {
                m_SamlSettings.ServiceProviderCertUseMachineStore = value;
            }
        }

        public string ServiceProviderCertificateStore
        {
            get
            {
                return m_SamlSettings.ServiceProviderCertificateStore;
            }
            set
            {
                m_SamlSettings.ServiceProviderCertificateStore = value;
            }
        }

        public string ServiceProviderCertificateThumbprint
        {
            get
            {
                return m_SamlSettings.ServiceProviderCertificateThumbprint;
            }
            set
            {
                m_SamlSettings.ServiceProviderCertificateThumbprint = value;
            }
        }

        /// <summary>
        /// Causes Obnevio to sign authn requests.
        /// </summary>
        public bool SignAuthnrequest
        {
            get
            {
                return m_SamlSettings.SignAuthnrequest;
            }
            set
            {
                m_SamlSettings.SignAuthnrequest = value;
            }
        }

        public SamlOrganization Organization
        {
            get
            {
                return m_Organization;
            }
            set
            {
                // Stored here only. It reaches the wrapped object the next time Settings is read.
                m_Organization = value;
            }
        }

        public List<SamlContact> SamlContacts 
        {
            get
            {
                return m_SamlContacts;
            }
            set
            {
                // Held only in this wrapper. The Settings getter does not copy it into the wrapped
                // object.
                m_SamlContacts = value;
            }
        }

        public List<ClaimMapping> ClaimMappings
        {
            get
            {
                return m_ClaimMappings;
            }
            set
            {
                m_ClaimMappings = value;
            }
        }

        public List<ProxyFederatedProvider> ProxiedProviders
        {
            get
            {
                return m_ProxiedProviders;
            }
            set
            {
                m_ProxiedProviders = value;
            }
        }

        public bool EnableSingleLogout
        {
            get
            {
                return m_SamlSettings.EnableSingleLogout;
            }
            set
            {
                m_SamlSettings.EnableSingleLogout = value;
            }
        }

        public bool SignSingleLogoutRequests
        {
            get
            {
                return m_SamlSettings.SignSingleLogoutRequests;
            }
            set
            {
                m_SamlSettings.SignSingleLogoutRequests = value;
            }
        }

        public bool SignSingleLogoutResponses
        {
            get
            {
                return m_SamlSettings.SignSingleLogoutResponses;
            }
            set
            {
                m_SamlSettings.SignSingleLogoutResponses = value;
            }
        }

        public bool EnableForceAuthn
        {
            get
            {
                return m_SamlSettings.EnableForceAuthn;
            }
            set
            {
                m_SamlSettings.EnableForceAuthn = value;
            }
        }

        /// <summary>
        /// Wraps the given service object without copying it. Each nested list is rebuilt from the
        /// service arrays, so later edits to these lists do not touch the arrays.
        /// </summary>
        internal SamlSettings(LicenseManagerService.SamlSettings settings)
        {
            m_SamlSettings = settings;
            
            // Each section is wrapped only when present, because Select on a null array would
            // throw. A missing section leaves its field null.
            if (settings.Organization != null)
            {
                m_Organization = new SamlOrganization(settings.Organization);
            }
            if (settings.Contacts != null)
            {
                m_SamlContacts = settings.Contacts.Select(
                    c =>
                    {
                        return new SamlContact(c);
                    }).ToList();
            }
            if (settings.ClaimMappings != null)
            {
                m_ClaimMappings = settings.ClaimMappings.Select(
                    cm =>
                    {
                        return new ClaimMapping(cm);
                    }).ToList();
            }
            if (settings.ProxiedProviders != null)
            {
                m_ProxiedProviders = settings.ProxiedProviders.Select(
                    p =>
                    {
                        return new ProxyFederatedProvider(p);
                    }).ToList();
            }
        }

        /// <summary>
        /// Creates a new SamlSettings object.
        /// </summary>
        public SamlSettings()
        {
            // Only the wrapped object is created here. Organization and the three lists stay null
            // until they are assigned.
            m_SamlSettings = new LicenseManagerService.SamlSettings();
        }
    }
}

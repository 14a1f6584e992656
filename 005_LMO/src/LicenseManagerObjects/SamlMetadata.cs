using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents Service Provider metadata which can be published to an
    /// Identity Provider.
    /// </summary>
    public class SamlMetadata
    {
        private readonly LicenseManagerService.SamlMetadata m_SamlMetadata;
        private readonly SamlSettings m_SamlSettings;

        /// <summary>
        /// An serialized XML of the Service Provider metadata document.
        /// </summary>
        public String Certificate
        {
            get
            {
                return m_SamlMetadata.Certificate;
            }
        }

        /// <summary>
        /// An encapsulation of SAML settings, to include at least the Service Provider certificate.
        /// </summary>
        public SamlSettings SamlSettings
        {
            get
            {
                return m_SamlSettings;
            }
        }

        /// <summary>
        /// Keeps the service object by reference, and Certificate reads through to it.
        /// </summary>
        internal SamlMetadata(LicenseManagerService.SamlMetadata metadata)
        {
            m_SamlMetadata = metadata;
            // Settings stay null when the service returns none, so callers must check SamlSettings
            // before use.
            if (metadata.SamlSettings != null)
            {
                m_SamlSettings = new SamlSettings(metadata.SamlSettings);
            }
        }
    }

    public class SamlMetadataParameters
    {
        private readonly LicenseManagerService.SamlMetadataParameters m_parameters;

        public DateTime? ExpirationDate
        {
            get
            {
                return m_parameters.ExpirationDate;
            }
            set
            {
                m_parameters.ExpirationDate = value;
            }
        }

        /// <summary>
        /// Exposes the same wrapped object that ExpirationDate writes to, so the two always agree.
        /// </summary>
        public LicenseManagerService.SamlMetadataParameters LicenseManagerParams
        {
            get
            {
                return m_parameters;
            }
        }

        public SamlMetadataParameters()
        {
            m_parameters = new LicenseManagerService.SamlMetadataParameters();
        }
    }
}

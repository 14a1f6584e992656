using System.ServiceModel;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Provide authentication configuration data points.
    /// </summary>
    public sealed class LfdsAuthenticationContext
    {
        /// <summary>
        /// Gets or sets the list of organizations configured to the realm.
        /// </summary>
        public string[] Organizations { get; set; }

        /// <summary>
        /// Gets or sets the list of federations configured to the realm.
        /// </summary>
        public LicenseManagerService.FederationLoginOption[] Federations { get; set; }

        /// <summary>
        /// Gets or sets whether multi-factor authentication is configured for the realm.
        /// </summary>
        public bool MfaEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether Windows Authentication is configured for the realm.
        /// </summary>
        public bool WinAuthEnabled { get; set; }
    }
}

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a SAML 2.0 single logout response.
    /// </summary>
    public sealed class LfSaml2SloResponse
    {
        /// <summary>
        /// Gets or sets the saml status code definitions for the response.
        /// </summary>
        public string SamlStatusCode { get; set; }

        /// <summary>
        /// Gets or sets the payload to send to IdP for SLO.
        /// </summary>
        public string IdPSloPayload { get; set; }

        /// <summary>
        /// Gets or sets IdP endpoint for SLO.
        /// </summary>
        public string IdPSloEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the URL type to perform the request to idp. Possible values for the property are HTTP-POST or HTTP-Redirect.
        /// </summary>
        public string IdpSloBindingType { get; set; }
    }
}

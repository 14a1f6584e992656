namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where token signing certificates were created or deleted
    /// </summary>
    public class TokenSigningCertificateEvent : AuditEvent
    {
        private readonly TokenSigningCertificate m_IssuerCertificate;

        /// <summary>
        /// The certificate that was created or deleted
        /// </summary>
        public TokenSigningCertificate IssuerCertificate
        {
            get
            {
                return this.m_IssuerCertificate;
            }
        }

        internal TokenSigningCertificateEvent(LicenseManagerService.TokenSigningCertificateEvent certificateEvent)
            : base(certificateEvent.AuditEvent)
        {
            // The service field Certificate is exposed as IssuerCertificate. It is bound to a new
            // Database for this event.
            this.m_IssuerCertificate = new TokenSigningCertificate(new Database(), certificateEvent.Certificate);
        }
    }
}

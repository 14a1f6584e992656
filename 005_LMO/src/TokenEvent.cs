namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents an event where a user signed in via access token.
    /// </summary>
    public class TokenEvent : AuditEvent
    {
        private User m_User;
        private string m_IPAddress;
        /// <summary>
        /// The user who signed in via access token.
        /// </summary>
        public User User
        {
            get
            {
                return m_User;
            }
            set
            {
                m_User = value;
            }
        }

        /// <summary>
        /// The IP address from which the user signed in via access token.
        /// </summary>
        public string IPAddress
        {
            get
            {
                return m_IPAddress;
            }
            set
            {
                m_IPAddress = value;
            }
        }

        /// <summary>
        /// Both properties have public setters, so the user and IP address can be replaced after
        /// construction.
        /// </summary>
        internal TokenEvent(LicenseManagerService.TokenEvent tokenEvent)
            : base(tokenEvent.AuditEvent)
        {
            // The user is built through the User.Create factory with a new Database, not through a
            // constructor.
            this.m_User = User.Create(new Database(), tokenEvent.User);
            this.m_IPAddress = tokenEvent.IPAddress;
        }
    }
}

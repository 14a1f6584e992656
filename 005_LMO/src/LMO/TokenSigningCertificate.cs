using Newtonsoft.Json;
using System;
using System.Collections.Specialized;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a certificate for Identity Provider
    /// </summary>
    public class TokenSigningCertificate
    {
        /// <summary>
        /// Only Notes is tracked. Changes to other properties never cause Update to send a request.
        /// </summary>
        [Flags]
        private enum ChangeFlags
        {
            Notes = 0x0001
        }

        /// <summary>
        /// Protected so that derived types can reach the database and the wrapped service object.
        /// </summary>
        protected Database m_Database;
        protected LicenseManagerService.TokenSigningCertificate m_TokenSigningCertificate;
        private ChangeFlags m_Dirty;

        /// <summary>
        /// Gets the associated database.
        /// </summary>
        [JsonIgnore]
        public Database Database { get { return m_Database; } }

        /// <summary>
        /// A unique ID of an identity provider to which this token signing certificate is associated.
        /// </summary>
        public int ProviderID
        {
            get
            {
                return m_TokenSigningCertificate.ProviderID;
            }
            set
            {
                m_TokenSigningCertificate.ProviderID = value;
            }
        }

        /// <summary>
        /// Specifies thumbprint of the certificate
        /// </summary>
        public string Thumbprint
        {
            get
            {
                return m_TokenSigningCertificate.Thumbprint;
            }
            set
            {
                m_TokenSigningCertificate.Thumbprint = value;
            }
        }

        /// <summary>
        /// Specifies the subject of the certificate
        /// </summary>
        public string Subject
        {
            get
            {
                return m_TokenSigningCertificate.Subject;
            }
            set
            {
                m_TokenSigningCertificate.Subject = value;
            }
        }

        /// <summary>
        /// Specifies notes to append to the certificate on the License Server
        /// </summary>
        public string Notes
        {
            get
            {
                return m_TokenSigningCertificate.Notes;
            }
            set
            {
                m_TokenSigningCertificate.Notes = value;
                // Marks the object so that Update sends the new notes. The flag is set even when
                // the value did not change.
                m_Dirty |= ChangeFlags.Notes;
            }
        }

        /// <summary>
        /// Specify an expiration date for this certificate. If specified, issuing a token with this certificate will always set an expiration date less than or equal to this expiration date.
        /// </summary>
        public DateTime? Expiration
        {
            get
            {
                return m_TokenSigningCertificate.Expiration;
            }
            set
            {
                m_TokenSigningCertificate.Expiration = value;
            }
        }

        /// <summary>
        /// Specifies the raw certificate in a Base64 encoded string.
        /// </summary>
        public string RawBase64
        {
            get
            {
                return m_TokenSigningCertificate.RawBase64;
            }
            set
            {
                m_TokenSigningCertificate.RawBase64 = value;
            }
        }

        internal TokenSigningCertificate(Database database)
        {
            m_Database = database;
            m_TokenSigningCertificate = new LicenseManagerService.TokenSigningCertificate();
        }

        internal TokenSigningCertificate(Database database, LicenseManagerService.TokenSigningCertificate certificate)
        {
            m_Database = database;
            m_TokenSigningCertificate = certificate;
        }

        /// <summary>
        /// Create an instance of a TokenSigningCertificate
        /// </summary>
        /// <param name="database"></param>
        /// <returns></returns>
        public static TokenSigningCertificate Create(Database database)
        {
            return new TokenSigningCertificate(database);
        }

        /// <summary>
        /// Register the certificate and create it in the database.
        /// </summary>
        /// <returns></returns>
        public int Register()
        {
            try
            {
                var uriBulider = m_Database.GetUriBuilder("/lflicmgr/identityprovider/registercertificate");
                using (var response = WebUtils.SendRequest("POST", uriBulider.Uri, m_TokenSigningCertificate))
                {
                    var id = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    // Registration saves the current notes, so the pending change is cleared. The
                    // returned ID is not stored on this object.
                    m_Dirty = 0;
                    return id;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Unregister a certificate with its thumbprint.
        /// </summary>
        /// <returns></returns>
        public int Unregister()
        {
            try
            {
                // The certificate is identified by thumbprint together with provider ID, so both
                // must match the registered values.
                var nvc = new NameValueCollection
                {
                    {"thumbprint",  m_TokenSigningCertificate.Thumbprint},
                    {"providerid",  m_TokenSigningCertificate.ProviderID.ToString()}
                };
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/unregistercertificate", nvc);
                using (var response = WebUtils.SendRequest("DELETE", uriBuilder.Uri, null))
                {
                    // A status that is not a success code gives -1 instead of an exception.
                    return (!WebUtils.IsSuccessStatusCode(response.StatusCode)) ? -1 : 0;
                    
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Update the changed field.
        /// </summary>
        /// <returns></returns>
        public int Update()
        {
            // If Notes has not changed since the last Register or Update, this returns 0 without a
            // request.
            if ((m_Dirty & ChangeFlags.Notes) == 0) return 0;

            // Only the thumbprint, the provider ID and the notes are sent.
            var helper = new LicenseManagerService.TokenSigningCertificateUpdateHelper
            {
                ProviderID = m_TokenSigningCertificate.ProviderID,
                Thumbprint = m_TokenSigningCertificate.Thumbprint,
                Notes = m_TokenSigningCertificate.Notes
            };

            var nvc = new NameValueCollection
            {
                {"thumbprint",  m_TokenSigningCertificate.Thumbprint},
                {"providerid",  m_TokenSigningCertificate.ProviderID.ToString()}
            };

            // Unlike the other calls in this class, failures here are not passed through
            // ConvertLMException.
            var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/identityprovider/updatecertificate", nvc);
            using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, helper))
            {
                var returned = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                // The flag is cleared only after the response is read, so a failed request leaves
                // Notes marked and a retry sends it again.
                m_Dirty = 0;
                return returned;
            }
        }
    }
}

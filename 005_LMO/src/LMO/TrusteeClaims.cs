using System;
using System.Collections.Generic;
using Obnevio.LicenseManager.LMO.LicenseManagerService;
using LSTrustee = Obnevio.LicenseManager.LMO.LicenseManagerService.TrusteeClaims;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a collection of <see cref="Trustee"/> claims on the Obnevio Directory server.
    /// </summary>
    /// <remarks>
    /// This class wraps the <see cref="Obnevio.LicenseManager.LMO.LicenseManagerService.TrusteeClaims"/> class.
    /// It can be initially loaded from the Directory server with 
    /// the <see cref="Obnevio.LicenseManager.LMO.DirectoryEntry.GetClaims(Database, Guid)"/> method or it can be difined locally. To set the claims on a Trustee record, call
    /// <see cref="Obnevio.LicenseManager.LMO.User.SetClaims(Database, Guid, TrusteeClaims)"/> method.
    /// </remarks>
    /// <example>
    /// The following example omits all error handling. See the <b>Code Samples</b> section for sample projects.
    /// <code lang="CS">
    ///   using Obnevio.LicenseManager.LMO;
    /// 
    ///   Database db = new Database("MyServer");
    ///   DatabaseConnection conn = db.Connect("admin", "addadmin", "123456");
    ///
    ///   User user = User.GetUser(db, "SampleUser");
    /// 
    ///   TrusteeClaims claims = new TrusteeClaims();
    ///   claims.SetClaim("IntAttr", new string[] { "100" } );
    ///   claims.SetClaim("StrAttr", new string[] { "Some Value" } );
    ///   claims.SetClaim("ByteAttr", new byte[][] { Encoding.ASCII.GetBytes("This is byte data") } );
    ///   claims.SetClaim("DateAttr", new string[] { DateTime.Now.ToString() });
    ///   User.SetClaims(db, user.ID, claims);
    /// </code>
    /// </example>
    public class TrusteeClaims
    {
        /// <summary>
        /// A null value marks a claim removed locally, so that ToLMSTrusteeClaims can send the
        /// removal to the server.
        /// </summary>
        private Dictionary<string, ClaimValue> m_Claims;

        /// <summary>
        /// Initializes an empty  <see cref="TrusteeClaims"/> collection.
        /// </summary>
        public TrusteeClaims()
        {
            m_Claims = new Dictionary<string, ClaimValue>();
        }

        /// <summary>
        /// Binary claims load before string claims, so a key present in both dictionaries ends up
        /// as a string claim. Neither dictionary may be null, or the foreach throws.
        /// </summary>
        internal TrusteeClaims (LSTrustee claims)
            : this ()
        {
            foreach (KeyValuePair<string, byte[][]> kv in claims.BinaryClaims)
            {
                m_Claims[kv.Key] = new BinaryClaimValue(kv.Value);
            }
            foreach (KeyValuePair<string, string[]> kv in claims.StringClaims)
            {
                m_Claims[kv.Key] = new StringClaimValue(kv.Value);
            }
        }

        /// <summary>
        /// Enumerates the all the claims defined for this Trustee.
        /// </summary>
        public IEnumerable<KeyValuePair<string, ClaimValue>> Claims
        {
            // Returns the live dictionary, so removed keys appear here with a null value.
            get { return m_Claims; }
        }

        /// <summary>
        /// Gets the value of a claim by key.
        /// </summary>
        /// <param name="key">Indicates which value in the claim values to return.</param>
        /// <returns>A <see cref="ClaimValue"/> object containing the value of the claim, or a null value if there is no record matching the key.</returns>
        public ClaimValue this[string key]
        {
            get
            {
                ClaimValue value;
                // A missing key and a removed key both give null.
                m_Claims.TryGetValue(key, out value);
                return value;
            }
        }

        /// <summary>
        /// Set the claim values scoped to the defined top-level domain.
        /// </summary>
        /// <param name="key">The Claim "name"</param>
        /// <param name="values">Values of claim.</param>
        public void SetClaim(string key, string[] values)
        {
            // The array is kept by reference, not copied.
            m_Claims[key] = new StringClaimValue(values);
        }

        /// <summary>
        /// Set the claim values scoped to the defined top-level domain.
        /// </summary>
        /// <param name="key">The Claim "name"</param>
        /// <param name="values">Values of claim. Each array item is a new values of claim.(only one element in first dimension is allowed)</param>
        public void SetClaim(string key, byte[][] values)
        {
            m_Claims[key] = new BinaryClaimValue(values);
        }

        /// <summary>
        /// Removes the specified claim.
        /// </summary>
        /// <param name="key">The Claim "name"</param>
        /// <returns>
        /// true if the claim value existed and has been removed; otherwise, false. 
        /// This method also returns false if key was not found in the claims.
        /// </returns>
        public bool RemoveClaim(string key)
        {
            if (HasClaim(key))
            {
                // The key stays with a null value, so HasClaim remains true and repeating the call
                // returns true again.
                m_Claims[key] = null;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether the claims contains the specific claim key.
        /// </summary>
        /// <param name="key">The Claim "name"</param>
        /// <returns>true if the TrusteeClaims contains a claim with the specified key; otherwise, false.</returns>
        public bool HasClaim(string key)
        {
            return m_Claims.ContainsKey(key);
        }

        /// <summary>
        /// Builds a new service object on every call. Removed claims go out as null entries in
        /// StringClaims, and values of other ClaimValue subclasses are skipped.
        /// </summary>
        internal LSTrustee ToLMSTrusteeClaims()
        {
            LSTrustee lstrustee =
                new LSTrustee()
                {
                    BinaryClaims = new Dictionary<string, byte[][]>(),
                    StringClaims = new Dictionary<string, string[]>(),
                };

            foreach (KeyValuePair<string, ClaimValue> kv in m_Claims)
            {
                if (kv.Value is StringClaimValue)
                {
                    lstrustee.StringClaims[kv.Key] = (string[])kv.Value.Value;
                }
                else if (kv.Value is BinaryClaimValue)
                {
                    lstrustee.BinaryClaims[kv.Key] = (byte[][])kv.Value.Value;
                }
                else if (kv.Value == null)
                {
                    //value is null, remove on server
                    lstrustee.StringClaims[kv.Key] = null;
                }
            }

            return lstrustee;
        }
    }
}

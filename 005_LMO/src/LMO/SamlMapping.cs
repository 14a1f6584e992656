using System;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a saml mapping.
    /// </summary>
    public class SamlMapping
    {
        /// <summary>
        /// Internal, so only this assembly creates mappings.
        /// </summary>
        internal SamlMapping() { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="mapping">The saml mapping</param>
        internal SamlMapping(SamlMapping mapping)
        {
            // A null source yields a mapping with ProviderID 0 and null strings, rather than
            // throwing.
            if (mapping == null)
            {
                return;
            }
            // All four properties are copied. A property added to this class must also be copied
            // here, or copies silently lose it.
            this.ProviderID = mapping.ProviderID;
            this.ID = mapping.ID;
            this.SID = mapping.SID;
            this.TrusteeSID = mapping.TrusteeSID;
        }

        /// <summary>
        /// Gets or sets service ID
        /// </summary>
        public int ProviderID { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier in the SAML nameid attribute.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets the Id that is mapped to on successful authorization. This is the SID representation of a user account.
        /// </summary>
        public string SID { get; set; }

        /// <summary>
        /// Gets or sets the Id that is mapped to on successful authorization. This is the Guid representation of a user account in 
        /// Entra ID, if it exists.
        /// </summary>
        public string TrusteeSID { get; set; }
    }
}

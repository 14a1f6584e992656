using LSTrustee = Obnevio.LicenseManager.LMO.LicenseManagerService.TrusteeClaims;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a single claim value on the SourceCloud login server.
    /// </summary>
    public abstract class ClaimValue
    {
        /// <summary>
        /// Gets the <see cref="AttributeValueType"/> of the value. To set the value of the claim, use the
        /// <see cref="TrusteeClaims"/> SetClaim methods.
        /// </summary>
        /// <value>The <see cref="AttributeValueType"/> enum.</value>
        public abstract AttributeValueType Type { get; }

        /// <summary>
        /// Gets the value of the claim. The type of the returned object can be determined through the
        /// <see cref="Type"/> property.
        /// </summary>
        /// <value>The value of the claim.</value>
        public object Value { get; protected set; }

        /// <summary>
        /// Initializes a new <see cref="ClaimValue"/>.
        /// </summary>
        protected ClaimValue() { }
    }

    /// <summary>
    /// Represents a single string claim on the SourceCloud login server.
    /// </summary>
    internal class StringClaimValue : ClaimValue 
    {
        /// <summary>
        /// A string claim holds an array, so one key can carry several values. The array is stored
        /// by reference, not copied.
        /// </summary>
        internal StringClaimValue(string[] value)
        {
            Value = value;
        }

        public override AttributeValueType Type
        {
            get { return AttributeValueType.String; }
        }
    }

    /// <summary>
    /// Represents a single binary claim on the SourceCloud login server.
    /// </summary>
    internal class BinaryClaimValue : ClaimValue
    {
        /// <summary>
        /// Each inner byte array is one value of the claim. The outer array is stored by reference,
        /// not copied.
        /// </summary>
        internal BinaryClaimValue(byte[][] value)
        {
            Value = value;
        }

        public override AttributeValueType Type
        {
            get { return AttributeValueType.Binary; }
        }
    }
}

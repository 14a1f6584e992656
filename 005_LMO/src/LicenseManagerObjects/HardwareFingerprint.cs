using System;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a Obnevio product hardware fingerprint.
    /// </summary>
    public class HardwareFingerprint
    {
        /// <summary>
        /// Every member delegates to Fingerprint; this type only holds the result computed at
        /// construction.
        /// </summary>
        private Fingerprint m_fingerprint;

        /// <summary>
        /// Gets raw byte array data of the hardware fingerprint
        /// </summary>
        public byte[] Data { get { return m_fingerprint.Data; } }

        /// <summary>
        /// Gets hex string form of the hardware fingerprint binary
        /// </summary>
        public string HexData { get { return m_fingerprint.HexData; } }

        /// <summary>
        /// Get simple ASCII string derived from the fingerprint which can be used to identify the host.
        /// </summary>
        public string HostID { get { return m_fingerprint.HostID; } }


        /// <summary>
        /// Constructor for HardwareFingerprint
        /// </summary>
        private HardwareFingerprint(string computerName, int version)
        {
            // Computed once per instance, so Data, HexData and HostID always read from this same
            // Fingerprint object.
            this.m_fingerprint = Fingerprint.GetFingerprint(computerName, version);
        }

        /// <summary>
        /// Create a hardware fingerprint using the current host information. The default fingerprint version 2 will be used.
        /// </summary>
        /// <returns>A new hardware fingerprint instance.</returns>
        public static HardwareFingerprint GetFingerprint()
        {
            // A null computer name selects the current host. Version 2 is the default here and in
            // GetFingerprint(string), so change both together.
            return new HardwareFingerprint(null, 2);
        }

        /// <summary>
        /// Create a hardware fingerprint using the current host information.
        /// </summary>
        /// <param name="version">Version of the fingerprint to calculate.</param>
        /// <returns>A new hardware fingerprint instance.</returns>
        public static HardwareFingerprint GetFingerprint(int version)
        {
            // The version is passed through unchecked, so deciding which values are accepted is
            // left to Fingerprint.GetFingerprint.
            return new HardwareFingerprint(null, version);
        }

        /// <summary>
        /// Create a hardware fingerprint using a specific host. The default fingerprint version 2 will be used.
        /// </summary>
        /// <param name="computerName">NetBIOS name of the host to calculate the fingerprint. </param>
        /// <returns>A new hardware fingerprint instance.</returns>
        public static HardwareFingerprint GetFingerprint(string computerName)
        {
            // Same default version as the parameterless overload.
            return new HardwareFingerprint(computerName, 2);
        }

        /// <summary>
        /// Create a hardware fingerprint using a specific host.
        /// </summary>
        /// <param name="computerName">NetBIOS name of the host to calculate the fingerprint. </param>
        /// <param name="version">Version of the fingerprint to calculate.</param>
        /// <returns>A new hardware fingerprint instance.</returns>
        public static HardwareFingerprint GetFingerprint(string computerName, int version)
        {
            return new HardwareFingerprint(computerName, version);
        }

        /// <summary>
        /// Determine the fingerprint version for a product version.
        /// </summary>
        /// <param name="product">The product for which to determine the fingerprint version.</param>
        /// <param name="version">Version number of the installed product.</param>
        /// <returns>The recommended fingerprint version</returns>
        public static int GetFingerprintVersion(ObnevioProduct product, System.Version version)
        {
            // Use the result as the argument to GetFingerprint(int) rather than relying on the
            // default of 2.
            return Fingerprint.GetFingerprintVersion(product, version);
        }

        /// <summary>
        /// Determine the fingerprint version for a product version.
        /// </summary>
        /// <param name="productID">ID of the product for which to determine the fingerprint version.</param>
        /// <param name="version">Version number of the installed product.</param>
        /// <returns>The recommended fingerprint version</returns>
        public static int GetFingerprintVersion(int productID, System.Version version)
        {
            // Same as the product overload, but keyed by the numeric product ID.
            return Fingerprint.GetFingerprintVersion(productID, version);
        }

        /// <summary>
        /// Check if a byte array represents a valid hardware fingerprint binary.
        /// </summary>
        /// <param name="fpBytes">The byte array to validate</param>
        /// <returns>true if the byte array is a valid hardware fingerprint, false otherwise</returns>
        public static bool IsValidFingerprint(byte[] fpBytes)
        {
            // Validation is entirely delegated; the byte form and the string form are checked by
            // separate calls.
            return Fingerprint.IsValidFingerprint(fpBytes);
        }

        /// <summary>
        /// Check if a string is a valid encoding of a hardware fingerprint binary.
        /// </summary>
        /// <returns>true if the string is a valid hardware fingerprint, false otherwise</returns>
        public static bool IsValidFingerprint(string fpString)
        {
            return Fingerprint.IsValidFingerprint(fpString);
        }
    }
}

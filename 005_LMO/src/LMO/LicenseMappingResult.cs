namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// LicenseMappingResult.
    /// </summary>
    public sealed class LicenseMappingResult
    {
        /// <summary>
        /// Gets or sets whether migration is needed, true or false.
        /// </summary>
        public bool NeedMigrate { get; set; }

        /// <summary>
        /// Gets or sets migration mapping content.
        /// </summary>
        public LicenseMappings LicenseMappings { get; set; }

        /// <summary>
        /// Gets or sets license data. If license data is empty, this indicate a license migration is 
        /// pending, but do not have enough information to build the license.
        /// </summary>
        public byte[] LicenseData { get; set; }
    }
}

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// The result of importing a user from active directory.
    /// </summary>
    public class UserImportResult
    {
        private Obnevio.LicenseManager.LMO.LicenseManagerService.UserImportResult m_Result;

        /// <summary>
        /// A read-only wrapper. All values come straight from the service result.
        /// </summary>
        internal UserImportResult(Obnevio.LicenseManager.LMO.LicenseManagerService.UserImportResult result)
        {
            m_Result = result;
        }

        /// <summary>
        /// SID of user imported.
        /// </summary>
        public string SID
        {
            get { return m_Result.SID; }
        }

        /// <summary>
        /// Name of user imported.
        /// </summary>
        public string Name
        {
            get { return m_Result.Name; }
        }

        /// <summary>
        /// Error if any. The error indicates that the user wasn't imported.
        /// </summary>
        public string Error
        {
            // Passed through as received. By the class's contract, a value here means the user was
            // not imported.
            get { return m_Result.Error; }
        }
    }
}

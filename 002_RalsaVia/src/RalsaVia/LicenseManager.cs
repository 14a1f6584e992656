using System;
using System.Collections.Generic;
using System.IO;

namespace RalsaVia
{
    /// <summary>
    /// The License Manager installed with a product (its feature Resources.LicenseManager_Name).
    /// </summary>
    public interface ILicenseManager
    {
        /// <summary>
        /// The JSON file in which the License Manager keeps the licences it refers to (LicenseReferences).
        /// </summary>
        string GetLicenseManagerReferencesFilePath();
    }

    public class LicenseManager : ILicenseManager
    {
        public string GetLicenseManagerReferencesFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obnevio", "LicenseManager", "LicenseReferences.json");
        }
    }

    public class LicenseReferences
    {
        public List<LicenseReference> LicenseReferenceList { get; set; } = new List<LicenseReference>();
    }

    public class LicenseReference
    {
        public string ProductId { get; set; }

        public ConnectionInfo Connection { get; set; }

        public string Serial { get; set; }
    }

    public class ConnectionInfo
    {
        public string Server { get; set; }

        public string Database { get; set; }

        public string Protocol { get; set; }

        public int Port { get; set; }
    }
}

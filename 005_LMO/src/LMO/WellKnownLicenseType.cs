/*
 * Exposes fixed license-type identifiers as static readonly Guid fields. Since every member is
 * static, an instance holds no state.
 */
using System;

namespace Obnevio.LicenseManager.LMO
{
    public class WellKnownLicenseType
    {
        public WellKnownLicenseType()
        {
        }
        /// <summary>
        /// These are readonly fields rather than const, because C# cannot declare a Guid as a
        /// constant.
        /// </summary>
        static public readonly Guid AuthenticatedSubmitter = new Guid("{DDE75261-70E3-49F5-84BC-D8EF36F1AA56}");
        static public readonly Guid Full = new Guid("{9BBA0D89-9A13-455F-ADA9-83CF071D46B9}");
        static public readonly Guid Retrieval = new Guid("{6E858768-CD5C-4E50-8FBE-ACED7F67E25F}");
        static public readonly Guid Restricted = new Guid("{2B6C61F1-2D42-4FD5-BF7E-06453895092F}");
        static public readonly Guid None = new Guid("{00000000-0000-0000-0000-000000000000}");
    }
}

/*
 * Supplies the end-user license agreement text from the assembly's embedded string resources.
 */
using RalsaVia.Abstraction;
using RalsaVia.Properties;

namespace RalsaVia
{
    public class LicenseAgreementService : ILicenseAgreementService
    {
        #region ILicenseAgreementService Implementation

        public string GetEULA()
        {
            return Resources.EULA;
        }

        #endregion
    }
}

/*
 * Turns an activation key into license text by posting it, with this machine's hardware
 * fingerprint and host ID, to the support site's activation endpoint, and writes license content
 * to disk after checking it with VelvaLiaReader. GetLicenseUsingActivationKey builds its query
 * from GetActivationParameters and reports failures as a logged null rather than an exception.
 * Both SaveLicenseToFile overloads run on the thread pool and return false instead of throwing.
 * The two services are resolved once in the constructor and shared by every call.
 */
using RalsaVia.Abstraction;
using Obnevio.VelvaLia;
using Obnevio.LicenseManager.LMO;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.IO;

namespace RalsaVia
{
    public class ApplicationLicenseService : IApplicationLicenseService
    {
        #region Properties

        /// <summary>
        /// Used for the activation post, which is sent with no body, so all the data travels in the
        /// query string.
        /// </summary>
        private ISupportSiteHttpService httpService;
        private ILoggerService logger;

        #endregion Properties

        #region Constructors 

        public ApplicationLicenseService()
        {
            httpService = DependencyInjector.GetService<ISupportSiteHttpService>();
            logger = DependencyInjector.GetService<ILoggerService>();
        }

        #endregion Constructors 

        #region Methods

        public async Task<string> GetLicenseUsingActivationKey(string activationKey)
        {
            try
            {
                ActivationParameters parameters = GetActivationParameters(activationKey);

                // The key, fingerprint hex and host ID are appended to the query as given; for
                // example, key ABC gives installer/activate?key=ABC&fp=(hex)&mac=(host ID).
                string activateApiString = "installer/activate" +
                    "?key=" + parameters.ActivationKey +
                    "&fp=" + parameters.HardwareFingerprint +
                    "&mac=" + parameters.HostID;

                HttpResponseMessage result = await httpService.PostAsync(activateApiString, content: null);

                // A non-success status is logged with the whole response and returns null, the
                // same result a thrown exception gives, so callers must treat null as a failed
                // activation.
                if (result.IsSuccessStatusCode == false)
                {
                    logger.LogError(result, "Failed to activate key.");
                    return null;
                }

                return await result.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                string message = "Online activation failed because: " + ex.Message;
                logger.LogError(ex, message);
                return null;
            }
        }

        public async Task<bool> SaveLicenseToFile(byte[] licenseContent, string path)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // The parsed result is discarded because this call only validates; if it
                    // throws, nothing is written to path.
                    VelvaLiaReader.ReadApplicationLicense(licenseContent);
                }
                catch (Exception validationException)
                {
                    logger.LogError(validationException, $"License validation failed: {validationException.Message}");
                    return false;
                }

                try
                {
                    // Overwrites any existing file at path, and any IO error is logged and
                    // returned as false.
                    File.WriteAllBytes(path, licenseContent);
                    return true;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Saving the license content to the file " + path + " failed because: " + ex.Message);
                    return false;
                }
            });
        }

        public async Task<bool> SaveLicenseToFile(string licenseContent, string path)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // The string is validated as its UTF-8 bytes, and WriteAllText below also
                    // writes UTF-8 without a byte order mark by default, so the file holds the
                    // same bytes that were checked.
                    VelvaLiaReader.ReadApplicationLicense(Encoding.UTF8.GetBytes(licenseContent));
                }
                catch (Exception validationException)
                {
                    logger.LogError(validationException, $"License validation failed: {validationException.Message}");
                    return false;
                }

                try
                {
                    File.WriteAllText(path, licenseContent);
                    return true;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Saving the license content to the file " + path + " failed because: " + ex.Message);
                    return false;
                }
            });
        }

        #region Private

        private ActivationParameters GetActivationParameters(string activationKey)
        {
            HardwareFingerprint fingerprint = HardwareFingerprint.GetFingerprint();

            return new ActivationParameters
            {
                ActivationKey = activationKey,
                HardwareFingerprint = fingerprint.HexData,
                HostID = fingerprint.HostID
            };
        }

        private class ActivationParameters
        {
            public string ActivationKey { get; set; }
            public string HardwareFingerprint { get; set; }
            public string HostID { get; set; }
        }

        #endregion Private

        #endregion Methods
    }
}

/*
 * Carries a password, token and MFA code as settable strings, each null until assigned.
 */
namespace Obnevio.LicenseManager.LMO
{
    public class CompletePasswordResetArgs
    {
        public string Password { get; set; }
        public string Token { get; set; }
        public string MfaCode { get; set; }

        public CompletePasswordResetArgs()
        {
        }
    }
}

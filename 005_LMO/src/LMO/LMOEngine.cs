using System.Runtime.CompilerServices;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Provides control over the LMO's operational behavior.
    /// </summary>
    public static class LMOEngine
    {
        /// <summary>
        /// Starts the session manager through EnsureIsRunning; ShutDown stops it again.
        /// </summary>
        public static void Init() {
            SessionManager.EnsureIsRunning();
        }

        public static void ShutDown() {
            SessionManager.Stop();
        }
    }
}

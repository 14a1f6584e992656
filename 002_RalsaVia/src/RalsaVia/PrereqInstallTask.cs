/*
 * Describes one prerequisite installer to run: name, path, command line, elevation and permission
 * flags, and its source manifest.
 */
using RalsaVia.Abstraction;

namespace RalsaVia
{
    public class PrereqInstallTask
    {
        public string Name{ get; set; }

        public string Path { get; set; }

        public string Commandline { get; set; }

        public bool RequiresElevation { get; set; }

        public bool NeedsUserPermission { get; set; }

        public IPrereqManifest PrereqManifest { get; set; }
    }
}

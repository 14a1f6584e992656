using RalsaVia.Abstraction;
using System.Linq;
using System.Threading.Tasks;

namespace RalsaVia
{
    /// <summary>
    /// Runs the preambles of a package manifest that apply to the installation action, in manifest order.
    /// </summary>
    class PreambleOrchestration : IPreambleOrchestration
    {
        private readonly PreambleInfo info;
        private readonly IApplicationPackageManifest manifest;
        private readonly InstallationAction action;

        public PreambleOrchestration(PreambleInfo info, IApplicationPackageManifest manifest, InstallationAction action)
        {
            this.info = info;
            this.manifest = manifest;
            this.action = action;
        }

        public IInstalledApplication InstalledApplication => info.InstalledApplication;

        public async Task<PreambleResults> DoWork()
        {
            PreambleResults results = new PreambleResults();
            foreach (IPreamble preamble in manifest.GetPreambles() ?? Enumerable.Empty<IPreamble>())
            {
                if (AppliesTo(preamble.Scope))
                {
                    results.Add(await preamble.DoWork(info));
                }
            }
            return results;
        }

        // Scope is a bit set of installation actions (bit n = InstallationAction n); 0 means every action.
        private bool AppliesTo(uint scope)
        {
            return scope == 0 || (scope & (1u << (int)action)) != 0;
        }
    }
}

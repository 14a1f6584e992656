/*
 * Wraps another ILFDSConfigService and forwards reloads, licensing-mode reads and writes, and
 * connection-info reads and writes to it unchanged.
 */
using RalsaVia.Abstraction;

namespace RalsaVia.CLI
{
    public class LFDSConfigServiceAdapter : ILFDSConfigService
    {
        private readonly ILFDSConfigService _lfdsConfigService;
        public LFDSConfigServiceAdapter (ILFDSConfigService lfdsConfigService)
        {
            _lfdsConfigService = lfdsConfigService;
        }
        public void Reload()
        {
            _lfdsConfigService.Reload();
        }
        public LicensingModeControl GetLicensingModeControl()
        {
            return _lfdsConfigService.GetLicensingModeControl();
        }
        public LFDSConnectionInfo GetConnectionInfo()
        {
            return _lfdsConfigService.GetConnectionInfo();
        }
        public LicensingMode GetLicensingMode()
        {
            return _lfdsConfigService.GetLicensingMode();
        }
        /// <summary>
        /// C# resolves optional arguments at the call site, so callers using this type get true for
        /// both flags unless they pass values, and those values are forwarded explicitly.
        /// </summary>
        public void SetConnectionInfo(string server, string database, bool useSSL = true, bool saveToRegistry = true)
        {
            _lfdsConfigService.SetConnectionInfo(server, database, useSSL, saveToRegistry);
        }
        /// <summary>
        /// Same rule as above: an omitted saveToRegistry arrives at the wrapped service as true.
        /// </summary>
        public void SetLicensingMode(LicensingMode mode, bool saveToRegistry = true)
        {
            _lfdsConfigService.SetLicensingMode(mode, saveToRegistry);   
        }
    }
}

using System;
using System.Diagnostics;
using System.Linq;

namespace RalsaVia.WebUI
{
    /// <summary>
    /// The web UI's command line: -port:N -pid:N [-wid:H] [-instance:GUID] (as the portal and the master web UI start it; -wid is not read here).
    /// </summary>
    public class WebUICommandLineArgs
    {
        private readonly string[] _args = Environment.GetCommandLineArgs();

        /// <summary>The parent process; this process when none was given.</summary>
        public int GetPID() => int.TryParse(GetValue("pid"), out int pid) ? pid : Process.GetCurrentProcess().Id;

        public int GetPort() => int.TryParse(GetValue("port"), out int port) ? port : 0;

        /// <summary>The installation instance a worker process runs; null for the web UI itself.</summary>
        public Guid? GetInstance() => Guid.TryParse(GetValue("instance"), out Guid id) ? id : (Guid?)null;

        private string GetValue(string name)
        {
            var prefix = "-" + name + ":";
            return _args.Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Substring(prefix.Length)).LastOrDefault();
        }
    }
}

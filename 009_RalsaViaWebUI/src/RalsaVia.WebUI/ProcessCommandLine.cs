using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalsaVia.WebUI
{
    /// <summary>
    /// The command line of another process, token by token.
    /// </summary>
    public static class ProcessCommandLine
    {
        public static IEnumerable<string> GetCommandLines(int pid)
        {
            // Linux/Mono: /proc/{pid}/cmdline holds the arguments separated by NUL.
            var content = File.ReadAllText($"/proc/{pid}/cmdline");
            return content.Split('\0').Where(x => x.Length > 0);
        }
    }
}

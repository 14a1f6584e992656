using System.Collections.Generic;

namespace RalsaVia
{
    /// <summary>
    /// MSI properties a preamble hands to the installation (name, value).
    /// </summary>
    class MsiParameters : Dictionary<string, string>
    {
    }

    static class PreambleErrors
    {
        public const string UnknownPreambleType = "UnknownPreambleType";
    }
}

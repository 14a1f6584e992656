/*
 * Holds one prerequisite entry from package.manifest: its name, installer path and command line,
 * five check settings kept as plain strings, and whether running it needs elevation.
 */
using RalsaVia.Abstraction;

namespace RalsaVia
{
    /// <summary>
    /// A prerequisite as listed in package.manifest.
    /// </summary>
    class PrereqManifest : IPrereqManifest
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string Commandline { get; set; }

        public string CheckType { get; set; }

        public string CheckKey { get; set; }

        public string CheckValue { get; set; }

        public string CheckValueTarget { get; set; }

        public string CheckValueRelation { get; set; }

        public bool RequiresElevation { get; set; }
    }
}

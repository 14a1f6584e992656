using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;

namespace RalsaVia
{
    /// <summary>
    /// One package as read from its manifest. ToString needs Version to be a parseable version
    /// string.
    /// </summary>
    class ApplicationPackageManifest : IApplicationPackageManifest
    {
        /// <summary>
        /// ID of the application, must be unique.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Display name of the application.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Version of the application in the form "#.#.#.#".
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Name of the Windows Installer msi file. That file must be in the same directory with ApplicationPackageManifest.
        /// </summary>
        public string InstallerFile { get; set; }

        /// <summary>
        /// The type of package this is.
        /// </summary>
        public string PackageType { get; set; }

        /// <summary>
        /// The version of the PackageType that this package is.
        /// Versioning logic is specific to the package type.
        /// </summary>
        public int PackageTypeVersion { get; set; }

        /// <summary>
        /// Execute this package unattended without user or RalsaVia intervention.
        /// </summary>
        public bool LaunchUnattended { get; set; }

        /// <summary>
        /// Execute this package as administrator.
        /// </summary>
        public bool RequiresElevation { get; set; }

        public List<PrereqManifest> Prereqs { get; set; }

        public List<Preamble> Preambles { get; set; }

        /// <summary>
        /// Returns the list as stored, so a manifest with no Prereqs gives null, not an empty
        /// sequence.
        /// </summary>
        public IEnumerable<IPrereqManifest> GetPrereqs()
        {
            return Prereqs;
        }

        /// <summary>
        /// Returns the list as stored, so a manifest with no Preambles gives null, not an empty
        /// sequence.
        /// </summary>
        public IEnumerable<IPreamble> GetPreambles()
        {
            return Preambles;
        }

        /// <summary>
        /// new Version throws if Version is null or not two to four numeric parts, so this fails on
        /// a malformed manifest version.
        /// </summary>
        public override string ToString()
        {
            // the ToString version of a Version object removes ending zeros in the version, e.g.
            // up to 19.2.0.0 instead of 19.2.0.0000
            var prettyVersion = new Version(Version).ToString();

            return Name + " " + prettyVersion + " " + InstallerFile;
        }
    }
}

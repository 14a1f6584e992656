/*
 * Holds identifying data for one installed application: Windows Installer codes, version, install
 * context, elevation need and feature list.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;

namespace RalsaVia
{
    public class InstalledApplication : IInstalledApplication
    {
        public InstalledApplication()
        {
        }

        public bool IsMachineContext { get; set; }

        public string ProductId { get; set; }

        public string ProductCode { get; set; }

        public string ProductName { get; set; }

        public string UpgradeCode { get; set; }

        /// <summary>
        /// Preamble.ProcessPath tries this code before ProductCode when looking for the install
        /// directory.
        /// </summary>
        public string MSIUpgradeCode { get; set; }

        public Version Version { get; set; }

        public bool RequiresElevation { get; set; }

        public List<string> Features { get; set; }

        public override string ToString()
        {
            return this.ProductName + " " + this.Version.ToString();
        }
    }
}

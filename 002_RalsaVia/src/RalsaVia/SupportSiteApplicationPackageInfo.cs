using RalsaVia.Abstraction;
using System;

namespace RalsaVia
{
    /// <summary>
    /// A package the Support Site lists as eligible (installer/eligible-products), or one made from a manifest.
    /// </summary>
    public class SupportSiteApplicationPackageInfo : ISupportSiteApplicationPackageInfo
    {
        public string ProductId { get; set; }

        public string ProductName { get; set; }

        public Version Version { get; set; }

        public DateTime ReleaseDate { get; set; }

        public string ActivationKey { get; set; }

        public string SerialNumber { get; set; }

        public string Checksum { get; set; }

        public string Description { get; set; }
    }
}

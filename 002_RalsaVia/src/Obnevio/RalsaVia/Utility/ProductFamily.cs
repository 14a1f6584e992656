/*
 * Describes one product family as read from JSON, and loads the lists of released families from
 * two embedded UTF-8 resources.
 */
using RalsaVia.Abstraction;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;

namespace RalsaVia
{
    class ProductFamily
    {
        /// <summary>
        /// Each read decodes and deserializes the resource again, returning a new list every time.
        /// </summary>
        public static List<ProductFamily> ReleasedSetupLfProducts
        {
            get
            {
                return JsonConvert.DeserializeObject<List<ProductFamily>>(Encoding.UTF8.GetString(RalsaVia.Properties.Resources.Releases_SetupLf));
            }
        }

        public static List<ProductFamily> ReleasedProducts
        {
            get
            {
                return JsonConvert.DeserializeObject<List<ProductFamily>>(Encoding.UTF8.GetString(RalsaVia.Properties.Resources.Releases));
            }
        }
        public string ProductName { get; set; }
        public string ProductId { get; set; }
        public string Notes { get; set; }
        public string UpgradeCode { get; set; }
        public string MSIUpgradeCode { get; set; }
        public List<string> ExcludedFeatures { get; set; }
        public ProductFamily LegacyProduct { get; set; }
        public List<string> LegacyFeatures { get; set; }
        public bool Hidden { get; set; }
        /// <summary>
        /// Null when the JSON leaves the value out, which keeps it apart from an explicit false.
        /// </summary>
        public bool? RequireElevation { get; set; }
    }
}

using System;
using System.Web;

namespace RalsaVia.WebUI.Models
{
    /// <summary>
    /// Model of request body for configuring application
    /// </summary>
    public class ApplicationConfigRequest
    {
        /// <summary>
        /// One entry per product, each with the version to configure as a plain string.
        /// </summary>
        public ApplicationWithVersion[] Products { get; set; }
    }

    public class ApplicationWithVersion
    {
        public string ProductID { get; set; }
        public string Version { get; set; }
    }
}

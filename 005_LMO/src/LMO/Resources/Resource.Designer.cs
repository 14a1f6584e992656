namespace Obnevio.LicenseManager.LMO.Resources
{
    /// <summary>
    /// Strongly-typed access to the strings of Resource.resx.
    /// </summary>
    internal class Resource
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("Obnevio.LicenseManager.LMO.Resources.Resource", typeof(Resource).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        /// Looks up a localized string similar to Root.
        /// </summary>
        internal static string ROOT_CONTAINER => ResourceManager.GetString("ROOT_CONTAINER", Culture);
    }
}

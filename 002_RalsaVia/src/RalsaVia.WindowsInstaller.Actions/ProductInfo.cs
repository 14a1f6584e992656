/*
 * Pairs a product ID with a description looked up from the resource strings under
 * "<productID>_Description"; a null or empty ID gets an empty description and no lookup.
 */
using System.Resources;

namespace RalsaVia
{
    class ProductInfo
    { 
        public static string ProductID_LFDS { 
            get { return "DirectoryService"; }
        }
		
        public ProductInfo(string productID)
        {
            ProductID = productID;
            if(!string.IsNullOrEmpty(productID))
            {
                Description = RalsaVia.Properties.Resources.ResourceManager.GetString(productID + "_Description");
            }
            else
            {
                Description = string.Empty;
            }
        }

        public string ProductID { get; private set; }
        public string Description { get; private set; }
    }
}

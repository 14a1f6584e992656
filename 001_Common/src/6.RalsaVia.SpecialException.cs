namespace RalsaVia.Abstraction
{
	/// <summary>
	/// For open source community to recognize what type of special product
	/// </summary>
	public static class SpecialProducts
	{
		/// <summary>
		/// Points to a special product.
		/// </summary>
		/// <param name="product">is DirectoryServiceSetup,LfdsSts,LfdsScim,DocumentPreviewService or not</param>
		/// <returns>is special product or not</returns>
		public static bool IsSpecialProduct(string product)
		{
			// Null or empty input returns false before any comparison.
			if (string.IsNullOrEmpty(product))
			{
				return false;
			}
			// Exact, case-sensitive match, so "lfdssts" returns false.
			if (product == "DirectoryServiceSetup" || product == "LfdsSts" || product == "LfdsScim" || product == "DocumentPreviewService")
			{
				return true;
			}
			return false;
		}
	}
}

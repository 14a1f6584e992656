using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
	/// <summary>
	/// The contingency info for an Application that is defined in the release feed and includes information about the suite and about the products involved in the suite.
	/// </summary>
	public interface IProductContingencyInfo
	{
		bool IsTopLevel { get; set; }
		string Suite { get; set; }
		int OrderInSuite { get; set; }
		IEnumerable<string> Contingencies { get; set; }

		/// <summary>
		/// These are numeric forms of product IDs, kept next to the string IDs used elsewhere.
		/// </summary>
		List<int> NumericProductIds { get; set; }
	}
}

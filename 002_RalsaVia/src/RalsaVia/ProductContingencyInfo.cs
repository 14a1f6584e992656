/*
 * Describes a product's place among others: top-level flag, suite and position in it, contingency
 * names and numeric product IDs.
 */
using RalsaVia.Abstraction;
using System.Collections.Generic;

namespace RalsaVia
{
    public class ProductContingencyInfo : IProductContingencyInfo
    {
        public bool IsTopLevel { get; set; }

        public string Suite { get; set; }

        public int OrderInSuite { get; set; }

        public IEnumerable<string> Contingencies { get; set; }

        public List<int> NumericProductIds { get; set; }
    }
}

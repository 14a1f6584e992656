/*
 * Request model listing per-product installation actions, each with a product ID, the action and a
 * package path.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.Web;

namespace RalsaVia.WebUI.Models
{
	public class InstallationActionViewModel
	{
		public List<ProductInstallationAction> Products { get; set; }
	}

	public class ProductInstallationAction
	{
		public string ProductID { get; set; }
		public InstallationAction Action { get; set; }
		public string PackagePath { get; set; }

	}
}

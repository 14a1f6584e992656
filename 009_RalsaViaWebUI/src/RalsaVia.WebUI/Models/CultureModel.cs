/*
 * Request and view models for picking a UI culture from a supported set.
 */
using System.Collections.Generic;

namespace RalsaVia.WebUI.Models
{
	public class CultureRequest
	{
		public string Culture { get; set; }

	}
	public class CultureViewModel
	{
		public Dictionary<string, string> SupportedCultures { get; set; }

		public string Selected { get; set; }
	}
}

/*
 * Request model carrying the Guids of instance items to cancel.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace RalsaVia.WebUI.Models
{
	public class CancelInstanceItemsRequest
	{
		public List<Guid> Items { get; set; }
	}
}

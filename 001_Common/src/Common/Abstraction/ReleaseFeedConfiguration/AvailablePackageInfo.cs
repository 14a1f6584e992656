/*
 * Event data for the start of an extraction: the text to display and an optional instance item ID
 * string.
 */
using System;

namespace RalsaVia.Abstraction
{
	public class ExtractionStartedEventArgs : EventArgs
	{
		/// <summary>
		/// Chains to the two-argument constructor with a null item ID, so UniqueInstanceItemID
		/// stays null.
		/// </summary>
		public ExtractionStartedEventArgs(string displayText) : this(displayText, null)
		{
		}

		public ExtractionStartedEventArgs(string displayText, string uniqueInstanceItemID)
		{
			this.DisplayText = displayText;
			this.UniqueInstanceItemID = uniqueInstanceItemID;
		}

		public string DisplayText { get; set; }
		public string UniqueInstanceItemID { get; set; }
	}
}

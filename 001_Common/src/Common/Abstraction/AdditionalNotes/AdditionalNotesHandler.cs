/*
 * Declares a callback that receives a read-only collection of AdditionalNote objects.
 */
using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
	public delegate void NewAdditionalNotesResolver(IReadOnlyCollection<AdditionalNote> additionalNotes);
}

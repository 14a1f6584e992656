/*
 * Classifies additional notes by severity: informational, warning or error.
 */
namespace RalsaVia.Abstraction
{
	public enum AdditionalNoteType
	{
		Info,
		Warning,
		Error,
	}
}

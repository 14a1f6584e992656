/*
 * Final outcome of an operation: successful, failed or canceled.
 */
namespace RalsaVia.Abstraction
{
	public enum CompletedStatus
	{
		Successful,
		Failed,
		Canceled,
	}
}

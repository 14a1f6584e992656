/*
 * Enumerates MSI value kinds with explicit numeric codes from 0 to 5.
 */
namespace RalsaVia.Abstraction
{
	public enum MSIType
	{
		String = 0,
		Number = 1,
		Bool = 2,
		ExistingFile = 3,
		Directory = 4,
		ExistingDirectory = 5
	}
}

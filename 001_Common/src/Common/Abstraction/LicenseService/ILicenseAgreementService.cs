/*
 * Supplies the end-user license agreement text as a single string.
 */
namespace RalsaVia.Abstraction
{
	public interface ILicenseAgreementService
	{
		string GetEULA();
	}
}

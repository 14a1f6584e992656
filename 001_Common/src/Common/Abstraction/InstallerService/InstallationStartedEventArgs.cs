/*
 * Kind of action run on a product: install, repair, download only or uninstall.
 */
namespace RalsaVia.Abstraction
{
	public enum InstallationAction
	{
		Install,
		Repair,
		DownloadOnly,
		Uninstall,
	}
}

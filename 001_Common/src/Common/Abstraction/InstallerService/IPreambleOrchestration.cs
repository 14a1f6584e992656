/*
 * Runs preamble work for one installed application and returns PreambleResults asynchronously.
 */
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface IPreambleOrchestration
	{
		IInstalledApplication InstalledApplication { get; }

		Task<PreambleResults> DoWork();
	}
}

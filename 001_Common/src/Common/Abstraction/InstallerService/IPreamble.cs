/*
 * A preamble step with type, data and scope, run asynchronously through DoWork.
 */
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface IPreamble
	{
		string PreambleType { get; }
		string Data { get; }
		uint Scope { get; }

		Task<PreambleResult> DoWork(PreambleInfo info);
	}
}

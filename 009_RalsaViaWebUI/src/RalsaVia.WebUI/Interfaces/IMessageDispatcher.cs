using System.Threading.Tasks;

namespace RalsaVia.WebUI.Interfaces
{
    /// <summary>
    /// Dispatcher is used to dispatch message from WebUI to javascript runs in single web page
    /// formatted in json.
    /// </summary>
    public interface IMessageDispatcher
    {
        /// <summary>
        /// dispatch message async.
        /// </summary>
        /// <param name="message">message to be dispateched</param>
        Task DispatchAsync(WebSocketMessageWrapper message);
        /// <summary>
        /// dispatch raw byte aray async
        /// </summary>
        /// <param name="buffer">raw byte array to be dispateched</param>
        Task DispatchRawAsync(byte[] buffer);
    }
}

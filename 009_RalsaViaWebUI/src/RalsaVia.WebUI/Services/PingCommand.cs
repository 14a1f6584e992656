/*
 * Ping message whose Ticks field is stamped when the reply is made.
 */
using RalsaVia.WebUI.Interfaces;

namespace RalsaVia.WebUI.Services
{
    public class PingCommand : ICommand
    {
        public long Ticks { get; set; }
        public string CommandType { get; set; }
    }
}

/*
 * Answers a ping by setting the command's Ticks to the current local time, counted in
 * 100-nanosecond ticks, and sending the same object back as a "Ping" message through the
 * dispatcher.
 */
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using System;
using System.Threading.Tasks;

namespace RalsaVia.WebUI.Services
{
    public class PingCommandHandler : ICommandHandler<PingCommand>
    {
        private IMessageDispatcher _messageDispatcher;

        public PingCommandHandler()
        {
            _messageDispatcher = DependencyInjector.GetService<IMessageDispatcher>();
        }

        public async Task ExecuteAsync(PingCommand command)
        {
            command.Ticks = DateTime.Now.Ticks;

            await _messageDispatcher.DispatchAsync(new WebSocketMessageWrapper
            {
                CommandType = "Ping",
                Payload = command
            });
        }
    }
}

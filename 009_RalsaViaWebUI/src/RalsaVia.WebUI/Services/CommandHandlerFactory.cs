/*
 * Routes a raw JSON command to its typed handler: the "CommandType" field names a .NET type, the
 * DI container supplies ICommandHandler<T> for it, and ExecuteAsync is invoked by reflection on
 * the JSON re-read as T. A missing field, an unresolvable type or a handler lookup that throws
 * InvalidOperationException all end in a completed task and no work.
 */
using RalsaVia.WebUI.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RalsaVia.Abstraction;

namespace RalsaVia.WebUI.Services
{
    public class CommandHandlerFactory : ICommandHandlerFactory
    {
        private const string Key_CommandType = "CommandType";

        public Task ExecuteAsync(string jsonCommand)
        {
            var commandContext = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonCommand);

            if (!commandContext.ContainsKey(Key_CommandType))
            {
                return Task.CompletedTask;
            }

            // Type.GetType needs an assembly-qualified name unless the type lives in this assembly
            // or the core library.
            var commandType = Type.GetType(commandContext[Key_CommandType].ToString());
            if (commandType == null)
            {
                return Task.CompletedTask;
            }

            var handlerType = typeof(ICommandHandler<>).MakeGenericType(commandType);

            object handler = null;
            try
            {
                handler = DependencyInjector.GetService(handlerType);

            }
            catch (InvalidOperationException)
            {
                return Task.CompletedTask;
            }

            // The same JSON is deserialized a second time, now into the command type, so its typed
            // properties get filled.
            var command = JsonConvert.DeserializeObject(jsonCommand, commandType);
            var task = handlerType.GetMethod("ExecuteAsync").Invoke(handler, new[] { command }) as Task;
            return task;
        }
    }
}

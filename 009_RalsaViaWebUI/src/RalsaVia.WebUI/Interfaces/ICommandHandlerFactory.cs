using System;
using System.Threading.Tasks;

namespace RalsaVia.WebUI.Interfaces
{
    /// <summary>
    /// The command hanlder factory contains an internal dictionary to
    /// map command class type with a command handler.
    /// There is always excatly one handler for each command.
    /// Command type, command handler must implement ICommand and ICommandHandler
    /// respectively
    /// </summary>
    public interface ICommandHandlerFactory
    {
        /// <summary>
        /// Execute a command with the command handler found from DependencyInjector by command type.
        /// Command type must in namespace RalsaVia.WebUI.Models and has
        /// same name as command handler's postfix excluding Handler.
        /// E.g. If handler is called GetUserHandler, command must be GetUser, so the internal dictionary can
        /// map key GetUser to handler GetUserHandler
        /// </summary>
        /// <param name="jsonCommand">command in json format whose type implemented ICommand</param>
        Task ExecuteAsync(String jsonCommand);
    }

    /// <summary>
    /// A cimmand handler is used to map UI's websocket command and handle actions it defined
    /// Command naming convention: Command class name in RalsaVia.WebUI.Models + Handler as suffix
    /// E.g. DoSomethingHandler when there is a command class called DoSomething
    /// </summary>
    /// <typeparam name="TCommand">must be sub type of ICommand</typeparam>
    public interface ICommandHandler<TCommand> where TCommand : ICommand
    {
        /// <summary>
        /// Only method that required to be implemeneted by command handler.
        /// Take a given command, do some work and save the result in the same command
        /// </summary>
        /// <param name="command">concrete command in Models namespace and implemented interface ICommand</param>
        Task ExecuteAsync(TCommand command);
    }
}

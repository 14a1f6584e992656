namespace RalsaVia.WebUI.Interfaces
{
    /// <summary>
    /// Represents a incoming web socket command from UI
    /// Every command must implement this interface
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Each incoming command from frontend will be deserialized into a concrete class that implmented ICommand
        /// It contains a member CommandType which indicates the type name of the command
        /// When a command is ready for execution, it will find the registered command handler by Type.GetType<typeofCommand>.Name
        /// So a command must be defined in RalsaVia.WebUI.Models namespace and implemented ICommand
        /// </summary>
        string CommandType { get; set; }
    }
}

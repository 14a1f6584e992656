namespace RalsaVia.WebUI.Interfaces
{
    /// <summary>
    /// Command model for WebSocket messages
    /// </summary>
    public class WebSocketMessageWrapper
    {
        public string CommandType { get; set; }

        /// <summary>
        /// Typed as object, so Json.NET leaves a JSON object here as raw tokens when it
        /// deserializes this.
        /// </summary>
        public object Payload { get; set; }
    }

}

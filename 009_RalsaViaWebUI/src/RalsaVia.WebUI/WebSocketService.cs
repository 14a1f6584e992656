using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using RalsaVia.WebUI.Interfaces;
using Newtonsoft.Json;
using Owin.WebSocket;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;

namespace RalsaVia.WebUI
{
	/// <summary>
	/// One instance per socket connection, created through the locator.
	/// </summary>
	public class WebSocketService : WebSocketConnection, IMessageDispatcher, IDisposable
	{
		public Guid Id { get; private set; }

		private readonly ICommandHandlerFactory _handlerFactory;

		public WebSocketService() : base(65536)
		{
			// The Id is this connection's key in the locator's map.
			Id = Guid.NewGuid();
			this._handlerFactory = DependencyInjector.GetService<ICommandHandlerFactory>();
		}

		public async Task DispatchAsync(WebSocketMessageWrapper message)
		{
			var json = JsonConvert.SerializeObject(message);
			var bytes = Encoding.UTF8.GetBytes(json);

			// Sent as one complete text message.
			await this.SendText(bytes, true);
		}

		public async Task DispatchRawAsync(byte[] buffer)
		{
			await this.SendText(buffer, true);
		}

		public override async Task OnMessageReceived(ArraySegment<byte> message, WebSocketMessageType type)
		{
			// Only text messages reach the command handlers, but the base handler still sees every
			// message type.
			if (type == WebSocketMessageType.Text)
			{
				// Decodes only the segment's range, because the underlying array can be larger
				// than the message.
				var text = Encoding.UTF8.GetString(message.Array, message.Offset, message.Count);
				await _handlerFactory.ExecuteAsync(text);
			}

			await base.OnMessageReceived(message, type);
		}

		private bool _isDisposed;
		public bool IsDisposed => _isDisposed;

		public void Dispose()
		{
			// The flag is set before closing, so a repeated call skips the close. Wait blocks the
			// caller until the close finishes or fails.
			if (!_isDisposed)
			{
				_isDisposed = true;
				try
				{
					// Close will not cancel receive loop when web socket is requested to close by client.
					// Also, the thread of waiting receive loop will be blocked when it's aborted somewhere.
					// Taking advantage of this and hope it can fix the problem of continuing retrying sending message to a disposed connection.
					// Another possible reason is a race case where the connection list is queried before the service is removed from the connection
					// list, then new connection adds to the list, then old connections are disposed. When new messages are sent, it retrys to the
					// disposed connection then errors out.
					this.Close(WebSocketCloseStatus.NormalClosure, "Closing").Wait();
				}
				catch
				{
					// It will not be an issue if connection already closed.
					// But the bad news is if the connection failed to close,
					// we have to dispose it again when new message to send.
					_isDisposed = false;
				}
			}
		}
	}
}

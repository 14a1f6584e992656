// Stand-in for Owin.WebSocket 1.x (WebSocketConnection, OwinExtension.MapWebSocketRoute): the RFC 6455 handshake on the
// request's own TCP stream, Mono's managed WebSocket over it (WebSocket.CreateFromStream, reached by reflection since the
// net48 reference API lacks it) and a receive loop handing whole messages to OnMessageReceived.
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Practices.ServiceLocation;
using Owin;

namespace Owin.WebSocket
{
	public abstract class WebSocketConnection
	{
		private readonly int _maxMessageSize;
		private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
		private System.Net.WebSockets.WebSocket _webSocket;

		protected WebSocketConnection(int maxMessageSize)
		{
			_maxMessageSize = maxMessageSize;
		}

		public async Task SendText(byte[] buffer, bool endOfMessage)
		{
			await _sendLock.WaitAsync();
			try
			{
				await _webSocket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, endOfMessage, CancellationToken.None);
			}
			finally
			{
				_sendLock.Release();
			}
		}

		public Task Close(WebSocketCloseStatus status, string reason)
		{
			return _webSocket.CloseOutputAsync(status, reason, CancellationToken.None);
		}

		public virtual Task OnMessageReceived(ArraySegment<byte> message, WebSocketMessageType type)
		{
			return Task.FromResult(0);
		}

		internal async Task RunAsync(System.Net.WebSockets.WebSocket webSocket)
		{
			_webSocket = webSocket;
			var buffer = new byte[_maxMessageSize];
			int count = 0;
			try
			{
				while (webSocket.State == WebSocketState.Open)
				{
					if (count == buffer.Length)
					{
						await Close(WebSocketCloseStatus.MessageTooBig, "Message too big");
						break;
					}
					var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						if (webSocket.State == WebSocketState.CloseReceived)
							await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
						break;
					}
					count += result.Count;
					if (result.EndOfMessage)
					{
						await OnMessageReceived(new ArraySegment<byte>(buffer, 0, count), result.MessageType);
						count = 0;
					}
				}
			}
			catch (Exception ex) when (ex is WebSocketException || ex is System.IO.IOException || ex is ObjectDisposedException)
			{
				// The client went away.
			}
		}
	}

	internal class WebSocketConnectionMiddleware<T> : OwinMiddleware where T : WebSocketConnection
	{
		private static readonly MethodInfo CreateFromStream = typeof(System.Net.WebSockets.WebSocket).GetMethod("CreateFromStream",
			BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
			new[] { typeof(System.IO.Stream), typeof(bool), typeof(string), typeof(TimeSpan) }, null);
		private readonly string _route;
		private readonly IServiceLocator _locator;

		public WebSocketConnectionMiddleware(OwinMiddleware next, string route, IServiceLocator locator) : base(next)
		{
			_route = route;
			_locator = locator;
		}

		public override async Task Invoke(IOwinContext context)
		{
			var ctx = (OwinContext)context;
			if (!string.Equals(ctx.Path.Value.TrimEnd('/'), _route.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
			{
				await Next.Invoke(context);
				return;
			}
			ctx.RequestHeaders.TryGetValue("Upgrade", out var upgrade);
			if (!"websocket".Equals(upgrade, StringComparison.OrdinalIgnoreCase) || !ctx.RequestHeaders.TryGetValue("Sec-WebSocket-Key", out var key))
			{
				ctx.StatusCode = 400;
				return;
			}
			string accept;
			using (var sha1 = SHA1.Create())
				accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
			var head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
			ctx.Upgraded = true;
			await ctx.Transport.WriteAsync(head, 0, head.Length);
			await ctx.Transport.FlushAsync();

			var webSocket = (System.Net.WebSockets.WebSocket)CreateFromStream.Invoke(null, new object[] { ctx.Transport, true, null, TimeSpan.FromSeconds(30) });
			var connection = _locator != null ? _locator.GetInstance<T>() : Activator.CreateInstance<T>();
			await connection.RunAsync(webSocket);
		}
	}
}

namespace Owin.WebSocket.Extensions
{
	public static class OwinExtension
	{
		public static void MapWebSocketRoute<T>(this IAppBuilder app, string route, IServiceLocator locator = null) where T : WebSocketConnection
		{
			app.Use(typeof(WebSocketConnectionMiddleware<T>), route, locator);
		}
	}
}

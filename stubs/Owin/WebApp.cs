// Stand-in for Microsoft.Owin.Hosting (WebApp.Start) with Microsoft.Owin.Host.HttpListener: a TcpListener on the URL's port
// (loopback for localhost), one task per connection running the built middleware chain.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace Microsoft.Owin.Hosting
{
	public static class WebApp
	{
		/// <summary>
		/// Only the URL's port and whether its host is loopback are used, and its path is ignored;
		/// the HttpListener host serves only requests under the URL's path.
		/// </summary>
		public static IDisposable Start(string url, Action<IAppBuilder> startup)
		{
			var uri = new Uri(url);
			var builder = new AppBuilder();
			startup(builder);
			return new Server(uri, builder.Build());
		}

		private class Server : IDisposable
		{
			private readonly List<TcpListener> _listeners = new List<TcpListener>();
			private readonly OwinMiddleware _pipeline;
			private readonly int _port;

			public Server(Uri uri, OwinMiddleware pipeline)
			{
				_pipeline = pipeline;
				_port = uri.Port;
				var addresses = uri.IsLoopback ? new[] { IPAddress.Loopback, IPAddress.IPv6Loopback } : new[] { IPAddress.Any };
				foreach (var address in addresses)
				{
					var listener = new TcpListener(address, _port);
					try
					{
						listener.Start();
					}
					catch (SocketException) when (address.Equals(IPAddress.IPv6Loopback))
					{
						continue; // no IPv6 on this machine
					}
					_listeners.Add(listener);
					Task.Run(() => AcceptLoop(listener));
				}
			}

			private async Task AcceptLoop(TcpListener listener)
			{
				while (true)
				{
					TcpClient client;
					try
					{
						client = await listener.AcceptTcpClientAsync();
					}
					catch (Exception) when (!_listeners.Contains(listener) || listener.Server == null || !listener.Server.IsBound)
					{
						return;
					}
					catch (ObjectDisposedException)
					{
						return;
					}
					var _ = Task.Run(() => Serve(client));
				}
			}

			private async Task Serve(TcpClient client)
			{
				using (client)
				using (var stream = client.GetStream())
				{
					try
					{
						var context = await OwinContext.ReadAsync(stream, _port);
						if (context == null) return;
						try
						{
							await _pipeline.Invoke(context);
						}
						catch (Exception ex) when (!context.Upgraded)
						{
							context.StatusCode = 500;
							context.ResponseBody.SetLength(0);
							await context.WriteAsync(ex.ToString());
						}
						if (!context.Upgraded) await context.WriteResponseAsync();
					}
					catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is SocketException)
					{
						// The client went away.
					}
				}
			}

			public void Dispose()
			{
				var listeners = _listeners.ToArray();
				_listeners.Clear();
				foreach (var listener in listeners) listener.Stop();
			}
		}
	}
}

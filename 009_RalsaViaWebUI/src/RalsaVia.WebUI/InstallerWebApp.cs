using RalsaVia.Abstraction;
using RalsaVia.WebUI.Config;
using RalsaVia.WebUI.Interfaces;
using RalsaVia.WebUI.Models;
using RalsaVia.WebUI.Services;
using Microsoft.Owin.Hosting;
using Microsoft.Practices.ServiceLocation;
using Newtonsoft.Json;
using Owin;
using Owin.WebSocket;
using Owin.WebSocket.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalsaVia.WebUI
{
	/// <summary>
	/// Hosts the installer UI on localhost and pushes download and install events to every open
	/// websocket.
	/// </summary>
	public class InstallerWebApp
	{
		/// <summary>
		/// Dependency mappings must be registered first, because the event handlers and the /ws
		/// route resolve services from them. The returned handle stops the host when disposed.
		/// </summary>
		internal static IDisposable Start(int port)
		{
			InitializeDependencyInjectionMapping();
			RegisterDownloadInstallNotification();
		  // The result is discarded; the call only forces the localization service to be resolved
		  // before any request arrives.
		  DependencyInjector.GetService<ILocalizationService>();
			return WebApp.Start($"http://localhost:{port}", (builder) =>
			{
				// Every connection is created through this locator, which is what lets broadcasts
				// reach all open sockets.
				builder.MapWebSocketRoute<WebSocketService>("/ws", DependencyInjector.GetService<WebSocketConnectionLocator>());
				builder.Use<EmbeddedResourceMiddleware>();
				WebApiConfig.Register(builder);
			});
		}

		private static void RegisterDownloadInstallNotification()
		{
			// Register notification delegates.
			var downloadAndInstallService = DependencyInjector.GetService<IDownloadAndInstallService>();
			// The raiser does not await these handlers, so sends triggered by successive events
			// can overlap.
			downloadAndInstallService.NewMessage += async (object sender, InstallationInstanceNewMessageEventArgs e) =>
			{
				var data = new WebSocketMessageWrapper
				{
					CommandType = "InstallationLog",
					Payload = InstallationInstanceMessageViewModel.Create(e.Message)
				};

				await DependencyInjector.GetService<IMessageDispatcher>().DispatchAsync(data);
			};

			downloadAndInstallService.ItemChanged += async (object sender, InstallationInstanceItemChangedEventArgs e) =>
			{
				var data = new WebSocketMessageWrapper
				{
					CommandType = "InstallationInstanceItem",
					Payload = InstallationInstanceItemViewModel.Create(e.Item)
				};

				await DependencyInjector.GetService<IMessageDispatcher>().DispatchAsync(data);
			};
		}

		/// <summary>
		/// Dispose web socket connection to unblock the web app start to close websocket connections.
		/// </summary>
		public static void DisposeWebSocketConnection()
		{
			DependencyInjector.GetService<WebSocketConnectionLocator>().Dispose();
		}

		private static void InitializeDependencyInjectionMapping()
		{
			DependencyInjector.RegisterService<ILocalizationService, LocalizationService>();
			DependencyInjector.RegisterService<ICommandHandlerFactory, CommandHandlerFactory>();
			DependencyInjector.RegisterService<ICommandHandler<PingCommand>, PingCommandHandler>();
			DependencyInjector.RegisterService<ICommandHandler<BrowseCustomReleaseFeedCommand>, BrowseCustomReleaseFeedCommandHandler>();
			DependencyInjector.RegisterService<ICommandHandler<BrowseLocationCommand>, BrowseLocationCommandHandler>();
			DependencyInjector.RegisterService<ICommandHandler<SelectPackagesCommand>, SelectPackagesCommandHandler>();
			DependencyInjector.RegisterService<ICommandHandler<RestartPortalCommand>, RestartPortalCommandHandler>();
			DependencyInjector.RegisterService<ICommandHandler<ImportExportCentralConfigCommand>, ImportExportCentralConfigCommandHandler>();
			DependencyInjector.RegisterService<ICommandHandler<LaunchConfigHubCommand>, LaunchConfigHubCommandHandler>();
			// Broadcasts reach a connection only if the locator resolved as IMessageDispatcher is
			// the same instance the /ws route used to create it.
			DependencyInjector.RegisterService<IMessageDispatcher, WebSocketConnectionLocator>();
			DependencyInjector.RegisterService<WebSocketConnectionLocator, WebSocketConnectionLocator>();
		}

		/// <summary>
		/// Locator to find websocket connections based on session ID.
		/// By default, the OWIN web socket package will create a new instance of service inherited from WebSocketConnection
		/// for each request.
		///
		/// In this implementation, it guarantees there is one single web socket connection for each session. So it'll hold the
		/// web socket inside locator and returning it when it's requested by a session ID.
		/// </summary>
		private class WebSocketConnectionLocator : IServiceLocator, IServiceProvider, IMessageDispatcher, IDisposable
		{
			/// <summary>
			/// Keyed by WebSocketService.Id. Enumerating a ConcurrentDictionary is allowed while
			/// connections are added or removed, but it does not give a fixed snapshot.
			/// </summary>
			private ConcurrentDictionary<Guid, WebSocketService> allServices = new ConcurrentDictionary<Guid, WebSocketService>();

			/// <summary>
			/// Send message to all web socket services.
			/// </summary>
			/// <param name="message"></param>
			/// <returns></returns>
			public async Task DispatchAsync(WebSocketMessageWrapper message)
			{
				// Dead connections are collected and removed after the loop. Sends are awaited one
				// at a time, so a slow connection delays the others.
				var servicesToRemove = new List<WebSocketService>();

				foreach (var service in allServices)
				{
					try
					{
						await service.Value.DispatchAsync(message);
					}
					catch (OperationCanceledException)
					{
						servicesToRemove.Add(service.Value);
					}
					catch (ObjectDisposedException)
					{
						servicesToRemove.Add(service.Value);
					}
					catch (System.Net.WebSockets.WebSocketException)
					{
						servicesToRemove.Add(service.Value);
					}
					catch (Exception)
					{
						// Without queueing, it's too risky to stop retry sending messages. Just gulp the exception in case of a single connection fails
						// causing sending message failure of others and stop the entire application.
					}
				}

				foreach (var serviceToRemove in servicesToRemove)
				{
					// Dispose resets IsDisposed when closing fails, so that connection stays in
					// the map and is tried again on the next broadcast.
					serviceToRemove.Dispose();

					// Only remove disposed services.
					if (serviceToRemove.IsDisposed)
					{
						WebSocketService dummy;
						allServices.TryRemove(serviceToRemove.Id, out dummy);
					}
				}
			}

			/// <summary>
			/// Send raw message to all web socket services.
			/// </summary>
			/// <param name="message"></param>
			/// <returns></returns>
			public async Task DispatchRawAsync(byte[] message)
			{
				// Same removal policy as DispatchAsync, but the bytes are sent unchanged as text.
				var servicesToRemove = new List<WebSocketService>();

				foreach (var service in allServices)
				{
					try
					{
						await service.Value.DispatchRawAsync(message);
					}
					catch (OperationCanceledException)
					{
						servicesToRemove.Add(service.Value);
					}
					catch (ObjectDisposedException)
					{
						servicesToRemove.Add(service.Value);
					}
					catch (System.Net.WebSockets.WebSocketException)
					{
						servicesToRemove.Add(service.Value);
					}
					catch (Exception)
					{
						// Without queueing, it's too risky to stop retry sending messages. Just gulp the exception in case of a single connection fails
						// causing sending message failure of others and stop the entire application.
					}
				}

				foreach (var serviceToRemove in servicesToRemove)
				{
					serviceToRemove.Dispose();

					// Only remove disposed services.
					if (serviceToRemove.IsDisposed)
					{
						WebSocketService dummy;
						allServices.TryRemove(serviceToRemove.Id, out dummy);
					}
				}
			}

			/// <summary>
			/// Connections that fail to close stay in the map.
			/// </summary>
			public void Dispose()
			{
				foreach (var service in allServices)
				{
					service.Value.Dispose();

					// Only remove disposed services.
					if (service.Value.IsDisposed)
					{
						WebSocketService dummy;
						allServices.TryRemove(service.Key, out dummy);
					}
				}
			}

			#region IServiceProvider
			/// <summary>
			/// Only the generic GetInstance and GetService are supported; the other lookups throw.
			/// </summary>
			public IEnumerable<object> GetAllInstances(Type serviceType)
			{
				throw new NotImplementedException();
			}

			public IEnumerable<TService> GetAllInstances<TService>()
			{
				throw new NotImplementedException();
			}

			public object GetInstance(Type serviceType)
			{
				throw new NotImplementedException();
			}

			public object GetInstance(Type serviceType, string key)
			{
				throw new NotImplementedException();
			}

			/// <summary>
			/// Get one instance of web socket service.
			/// This method will be updated by OWIN web socket package.
			/// </summary>
			/// <typeparam name="TService"></typeparam>
			/// <returns></returns>
			public TService GetInstance<TService>()
			{
				return (TService)GetService(typeof(TService));
			}

			public TService GetInstance<TService>(string key)
			{
				throw new NotImplementedException();
			}

			public object GetService(Type serviceType)
			{
				// The requested type needs a public parameterless constructor. Each call builds a
				// new instance, and only WebSocketService instances are tracked.
				var service = Activator.CreateInstance(serviceType);

				if (service is WebSocketService webSocketService)
				{
					allServices.TryAdd(webSocketService.Id, webSocketService);
				}

				return service;
			}
			#endregion
		}
	}
}

using System;
using System.Collections.Generic;

namespace RalsaVia.Abstraction
{
	/// <summary>
	/// Registers services and then injects them as single instances.
	/// </summary>
	public static class DependencyInjector
	{
		/// <summary>
		/// Maps each registered service type T to the concrete type Y built for it.
		/// </summary>
		private static Dictionary<Type, Type> interfaceMapping = new Dictionary<Type, Type>();
		/// <summary>
		/// Instances are keyed by concrete type, so two service types mapped to the same Y share
		/// one instance.
		/// </summary>
		private static Dictionary<Type, object> instances = new Dictionary<Type, object>();
		/// <summary>
		/// Keyed by service type, not by concrete type.
		/// </summary>
		private static Dictionary<Type, object[]> constructorArgs = new Dictionary<Type, object[]>();

		/// <summary>
		/// Gets a service that implements T.
		/// </summary>
		/// <typeparam name="T">The service to retrieve.</typeparam>
		/// <returns>A service that implements T.</returns>
		public static T GetService<T>()
		{
			return (T)GetService(typeof(T));
		}

		/// <summary>
		/// Gets a service that implements the given type.
		/// </summary>
		/// <param name="type">The service to retrieve.</param>
		/// <returns>A service that implements the given type.</returns>
		public static object GetService(Type type)
		{
			if (interfaceMapping.ContainsKey(type))
			{
				Type serviceType = interfaceMapping[type];
				if (!instances.ContainsKey(serviceType))
				{
					// The constructor arguments come from the requested service type. When two
					// service types share a concrete type, the instance is built with the
					// arguments of whichever is requested first.
					object[] constructorArgs = DependencyInjector.constructorArgs[type];
					object instance = Activator.CreateInstance(serviceType, constructorArgs);
					instances[serviceType] = instance;
				}
				return instances[serviceType];
			}

			// An unregistered type throws; this method never returns null.
			throw new InvalidOperationException("A concrete type has not been registered for interface " + type.Name);
		}

		/// <summary>
		/// Registers an instance of T to be be injected.
		/// </summary>
		/// <typeparam name="T">The service to register.</typeparam>
		/// <typeparam name="Y">The instance that implements T.</typeparam>
		/// <param name="args">parameters to be passed to the constructor</param>
		public static void RegisterService<T, Y>(params object[] args) where T : class
		{
			// check if the service type is registered already. If so, dispose it and clear the instance.
			var serviceType = typeof(T);
			// Re-registering drops any instance already built for the old mapping. The next
			// GetService then builds the new type.
			if (interfaceMapping.ContainsKey(serviceType))
			{
				var oldConcreteType = interfaceMapping[serviceType];
				if (instances.ContainsKey(oldConcreteType))
				{
					var oldInstance = instances[oldConcreteType];

					// Errors from Dispose are swallowed so that registration always completes.
					try
					{
						if (oldInstance is IDisposable disposable)
						{
							disposable.Dispose();
						}
					}
					catch (Exception) { }

					// Removed so that the next GetService creates a fresh instance.
					instances.Remove(oldConcreteType);
				}
			}

			// register the service not existed or updated one.
			interfaceMapping[typeof(T)] = typeof(Y);
			constructorArgs[typeof(T)] = args;
		}

		/// <summary>
		/// Dispose all registered services.
		/// </summary>
		public static void DisposeServices()
		{
			foreach (var service in instances.Values)
			{
				// Each instance is disposed on its own, so one failing Dispose does not stop the
				// rest.
				try
				{
					if (service is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
				catch (Exception) { }
			}

			// All three maps are cleared, so every service must be registered again before
			// GetService succeeds.
			instances.Clear();
			constructorArgs.Clear();
			interfaceMapping.Clear();
		}
	}
}

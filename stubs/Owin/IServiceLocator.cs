// Stand-in for CommonServiceLocator 1.x (Microsoft.Practices.ServiceLocation.IServiceLocator), the members RalsaVia.WebUI implements.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.ServiceLocation
{
	public interface IServiceLocator : IServiceProvider
	{
		object GetInstance(Type serviceType);
		object GetInstance(Type serviceType, string key);
		IEnumerable<object> GetAllInstances(Type serviceType);
		TService GetInstance<TService>();
		TService GetInstance<TService>(string key);
		IEnumerable<TService> GetAllInstances<TService>();
	}
}

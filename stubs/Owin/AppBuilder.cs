// Stand-in for Owin (IAppBuilder, AppBuilderUseExtensions) and Microsoft.AspNet.WebApi.Owin (UseWebApi): a builder that
// records middleware types with their constructor arguments; the self-host (WebApp.cs) chains them per request.
using System;
using System.Collections.Generic;
using System.Web.Http;
using Microsoft.Owin;

namespace Owin
{
	public interface IAppBuilder
	{
		IAppBuilder Use(object middleware, params object[] args);
	}

	public static class AppBuilderUseExtensions
	{
		public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args) => app.Use(typeof(T), args);
	}

	public static class WebApiAppBuilderExtensions
	{
		public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration) => app.Use(typeof(WebApiMiddleware), configuration);
	}

	internal class AppBuilder : IAppBuilder
	{
		private readonly List<KeyValuePair<Type, object[]>> _middlewares = new List<KeyValuePair<Type, object[]>>();

		public IAppBuilder Use(object middleware, params object[] args)
		{
			_middlewares.Add(new KeyValuePair<Type, object[]>((Type)middleware, args ?? new object[0]));
			return this;
		}

		/// <summary>Creates the chain once; the last middleware's next answers 404.</summary>
		internal OwinMiddleware Build()
		{
			OwinMiddleware next = new NotFoundMiddleware();
			for (int i = _middlewares.Count - 1; i >= 0; i--)
			{
				var args = new List<object> { next };
				args.AddRange(_middlewares[i].Value);
				next = (OwinMiddleware)Activator.CreateInstance(_middlewares[i].Key, args.ToArray());
			}
			return next;
		}
	}
}

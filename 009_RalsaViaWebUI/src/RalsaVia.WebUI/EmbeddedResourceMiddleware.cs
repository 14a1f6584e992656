/*
 * OWIN middleware that answers GET requests from resources embedded in its own assembly and from
 * the localization service, and passes all other requests on. Non-GET requests go straight to the
 * next component. /localization.js returns the script for the query's culture. Any other path is
 * turned into a manifest resource name and served if that resource exists.
 */
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using Microsoft.Owin;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace RalsaVia.WebUI
{
	/// <summary>
	/// Serves the page embedded in this assembly (wwwroot/, index.html at "/") and the localization dictionary script
	/// (/localization.js?culture=xx); everything else goes on to Web API.
	/// </summary>
	public class EmbeddedResourceMiddleware : OwinMiddleware
	{
		private const string ResourcePrefix = "RalsaVia.WebUI.wwwroot.";
		private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
		{
			{ ".html", "text/html; charset=utf-8" },
			{ ".js", "application/javascript; charset=utf-8" },
			{ ".css", "text/css; charset=utf-8" },
		};

		public EmbeddedResourceMiddleware(OwinMiddleware next) : base(next)
		{
		}

		public override async Task Invoke(IOwinContext context)
		{
			var path = context.Request.Path.Value;
			if (context.Request.Method != "GET")
			{
				await Next.Invoke(context);
				return;
			}

			if (path == "/localization.js")
			{
				var script = await DependencyInjector.GetService<ILocalizationService>().GetLocalization(context.Request.Query["culture"]);
				context.Response.ContentType = ContentTypes[".js"];
				await context.Response.WriteAsync(script);
				return;
			}

			// "/" maps to index.html, and "/css/site.css" becomes
			// "RalsaVia.WebUI.wwwroot.css.site.css", matching the dotted form of embedded resource
			// names.
			var name = ResourcePrefix + (path == "/" ? "index.html" : path.TrimStart('/').Replace('/', '.'));
			using (var stream = typeof(EmbeddedResourceMiddleware).Assembly.GetManifestResourceStream(name))
			{
				// A path with no matching resource is not answered here and goes on to the next
				// component.
				if (stream == null)
				{
					await Next.Invoke(context);
					return;
				}

				// Buffers the whole resource in memory before writing it out.
				var content = new MemoryStream();
				await stream.CopyToAsync(content);
				// Unlisted extensions are served as application/octet-stream.
				context.Response.ContentType = ContentTypes.TryGetValue(Path.GetExtension(name), out var type) ? type : "application/octet-stream";
				await context.Response.WriteAsync(content.ToArray());
			}
		}
	}
}

// Stand-in for Microsoft.AspNet.WebApi.Owin's HttpMessageHandlerAdapter: turns the OWIN request into an HttpRequestMessage,
// runs it through Web API's HttpServer and copies the HttpResponseMessage back.
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;

namespace Owin
{
	internal class WebApiMiddleware : OwinMiddleware
	{
		private readonly HttpMessageInvoker _invoker;

		public WebApiMiddleware(OwinMiddleware next, HttpConfiguration configuration) : base(next)
		{
			_invoker = new HttpMessageInvoker(new HttpServer(configuration), true);
		}

		/// <summary>
		/// Next is never invoked here, so every request ends with Web API's answer;
		/// HttpMessageHandlerAdapter passes a request that matched no route on to the next
		/// middleware.
		/// </summary>
		public override async Task Invoke(IOwinContext context)
		{
			var ctx = (OwinContext)context;
			using (var request = new HttpRequestMessage(new HttpMethod(ctx.Method), ctx.Uri))
			{
				request.Content = new ByteArrayContent(ctx.RequestBody);
				foreach (var h in ctx.RequestHeaders)
				{
					if (h.Key.Equals("Content-Length", System.StringComparison.OrdinalIgnoreCase)) continue;
					if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value)) request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
				}
				using (var response = await _invoker.SendAsync(request, CancellationToken.None))
				{
					ctx.StatusCode = (int)response.StatusCode;
					ctx.ReasonPhrase = response.ReasonPhrase;
					var headers = response.Headers.AsEnumerable();
					if (response.Content != null)
					{
						headers = headers.Concat(response.Content.Headers.Where(h => h.Key != "Content-Length"));
						await ctx.WriteAsync(await response.Content.ReadAsByteArrayAsync());
					}
					foreach (var h in headers.Where(h => h.Key != "Transfer-Encoding" && h.Key != "Connection"))
						ctx.ResponseHeaders.Add(new System.Collections.Generic.KeyValuePair<string, string>(h.Key, string.Join(", ", h.Value)));
				}
			}
		}
	}
}

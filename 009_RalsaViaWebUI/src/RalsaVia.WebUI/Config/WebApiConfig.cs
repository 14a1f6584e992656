/*
 * Creates a Web API configuration with the XML formatter removed and attribute routes mapped, then
 * plugs it into the given OWIN app.
 */
using System.Web.Http;
using Owin;

namespace RalsaVia.WebUI.Config
{
    public static class WebApiConfig
    {
        public static void Register(IAppBuilder app)
        {
            var config = new HttpConfiguration();
            config.Formatters.Remove(config.Formatters.XmlFormatter);
            config.MapHttpAttributeRoutes();
            app.UseWebApi(config);
        }
    }
}

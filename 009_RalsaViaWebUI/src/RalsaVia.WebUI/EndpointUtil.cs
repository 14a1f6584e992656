/*
 * Resolves base addresses for three remote services: the release feed, the support site API and
 * the support downloads host. Each getter first asks the injected IRegistryService for a named
 * value and returns it when non-empty. Otherwise it picks a built-in address from the
 * ExecutionContext. A context with no case gets an empty string.
 */
using RalsaVia.Abstraction;

namespace RalsaVia.WebUI
{
    public class EndpointUtil
    {
        // A setting may point an endpoint at another host (e.g. a stand-in on this machine), read as the engine reads its own.
        private static string GetSetting(string name)
        {
            // The out value from the registry lookup is discarded, so only the returned string
            // decides whether an override applies.
            return DependencyInjector.GetService<IRegistryService>().GetRegistryValue(name, out _);
        }

        public static string GetReleaseFeedUrl(ExecutionContext context)
        {
            var setting = GetSetting("releaseFeedUrl");
            // A non-empty setting wins over every context, Prod included, so a leftover registry
            // value redirects production as well.
            if (!string.IsNullOrEmpty(setting))
            {
                return setting;
            }

            // Dev and Test share one feed. OldProd gets its own feed here, unlike the other two
            // getters, where it reuses another context's address.
            switch (context)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.Test:
                    return "https://release-feed-dev.example";
                case ExecutionContext.Staging:
                    return "https://release-feed-staging.example";
                case ExecutionContext.Prod:
                    return "https://release-feed.example";
                case ExecutionContext.OldProd:
                    return "https://release-feed-v2.example";
                default:
                    // Callers must treat an empty string as "no endpoint", since an unlisted enum
                    // value reaches here rather than throwing.
                    return string.Empty;
            }
        }

        public static string GetSupportSiteApiUrl(ExecutionContext context)
        {
            var setting = GetSetting("supportSiteApiUrl");
            if (!string.IsNullOrEmpty(setting))
            {
                return setting;
            }

            // OldProd shares Prod's support API address.
            switch (context)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.Test:
                    return "https://support-api-dev.example/api";
                case ExecutionContext.Staging:
                    return "https://support-api-staging.example/api";
                case ExecutionContext.Prod:
                case ExecutionContext.OldProd:
                    return "https://support-api.example/api";
                default:
                    return string.Empty;
            }
        }

        public static string GetSupportSiteCdnUrl(ExecutionContext context)
        {
            var setting = GetSetting("supportSiteCdnUrl");
            if (!string.IsNullOrEmpty(setting))
            {
                return setting;
            }

            // Here Prod is the exception: every other listed context uses the downloads host.
            switch (context)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.Test:
                case ExecutionContext.Staging:
                case ExecutionContext.OldProd:
                    return "https://support-downloads.example";
                case ExecutionContext.Prod:
                    return "https://support-bucket.example";
                default:
                    return string.Empty;
            }
        }
    }
}

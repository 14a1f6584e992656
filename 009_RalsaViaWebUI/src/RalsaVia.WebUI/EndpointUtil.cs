using RalsaVia.Abstraction;

namespace RalsaVia.WebUI
{
    public class EndpointUtil
    {

        public static string GetReleaseFeedUrl(ExecutionContext context)
        {
            switch (context)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.DevLogging:
                    return "https://release-feed-dev.example";
                case ExecutionContext.Staging:
                    return "https://release-feed-staging.example";
                case ExecutionContext.Production:
                    return "https://release-feed.example";
                case ExecutionContext.Version2:
                    return "https://release-feed-v2.example";
                default:
                    return string.Empty;
            }
        }

        public static string GetSupportSiteApiUrl(ExecutionContext context)
        {
            switch (context)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.DevLogging:
                    return "https://support-api-dev.example/api";
                case ExecutionContext.Staging:
                    return "https://support-api-staging.example/api";
                case ExecutionContext.Production:
                case ExecutionContext.Version2:
                    return "https://support-api.example/api";
                default:
                    return string.Empty;
            }
        }

        public static string GetSupportSiteCdnUrl(ExecutionContext context)
        {
            switch (context)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.DevLogging:
                case ExecutionContext.Staging:
                case ExecutionContext.Version2:
                    return "https://support-downloads.example";
                case ExecutionContext.Production:
                    return "https://support-bucket.example";
                default:
                    return string.Empty;
            }
        }
    }
}

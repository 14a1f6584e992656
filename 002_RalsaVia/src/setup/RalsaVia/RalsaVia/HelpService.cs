/*
 * Maps help topics to documentation URLs and opens them with the system's default handler.
 * ShowHelp(topic) looks up the URL registered in the constructor and passes it to ShowHelp(url),
 * which opens it only if its host is one of three allowed names. Unknown topics, rejected or
 * malformed URLs and launch failures are logged, not thrown. The logger is resolved from the
 * dependency injector at construction, so that service must already be registered.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RalsaVia
{
    public class HelpService : IHelpService
    {
        private ILoggerService logger;
        /// <summary>
        /// Only one topic is registered, so a lookup for any other topic ends in the warning below.
        /// </summary>
        private Dictionary<HelpTopic, string> helpURLsByTopic = new Dictionary<HelpTopic, string>();

        public HelpService()
        {
            this.logger = DependencyInjector.GetService<ILoggerService>();
            this.helpURLsByTopic[HelpTopic.InstallGuides] = "https://doc.obnevio.com/obnevio.documentation/12/userguide/en-us/content/install-overview.htm";
        }

        public void ShowHelp(HelpTopic topic)
        {
            if (this.helpURLsByTopic.ContainsKey(topic))
            {
                string url = this.helpURLsByTopic[topic];
                this.ShowHelp(url);
                return;
            }

            // The G format writes the enum member's name, for example InstallGuides.
            this.logger.LogWarning($"No URL has been registered for help topic {topic:G}");
        }

        public void ShowHelp(string url)
        {
            if (this.IsAValidObnevioURL(url))
            {
                try
                {
                    Process.Start(url);
                }
                catch (Exception e)
                {
                    // Launch exceptions are caught so that a help request never propagates an
                    // error to the caller.
                    this.logger.LogError(e, $"Failed to open {url} because: {e.Message}");
                }
            }
        }

        private bool IsAValidObnevioURL(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                // Host matching is exact, so other subdomains such as www are rejected.
                if (uri.Host == "obnevio.com" || uri.Host == "doc.obnevio.com" || uri.Host == "support.obnevio.com")
                {
                    return true;
                }
                else
                {
                    this.logger.LogError($"The help documentation URL {url} must have a Obnevio domain.");
                    return false;
                }
            }
            catch (Exception e)
            {
                // The Uri constructor throws on a null or relative string, and both cases end here
                // with false.
                this.logger.LogError(e, $"The help documentation URL {url} is not a valid URL.");
                return false;
            }
        }
    }
}

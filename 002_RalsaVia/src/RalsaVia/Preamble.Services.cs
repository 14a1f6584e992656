using RalsaVia.Abstraction;

namespace RalsaVia
{
    partial class Preamble
    {
        /// <summary>
        /// The services a preamble uses. Nested here because the namespace RalsaVia.Services already exists.
        /// </summary>
        private static class Services
        {
            public static ILoggerService Logger => DependencyInjector.GetService<ILoggerService>();
        }
    }
}

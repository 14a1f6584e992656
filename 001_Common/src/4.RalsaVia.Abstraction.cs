/*
 * Builds the display label for an application item by joining its name and a version, with the
 * action deciding which version is used.
 */
namespace RalsaVia.Abstraction
{
    public static class MyInterfaceExtensions
    {
        public static string ToDisplayName(this IApplicationItem application, InstallationAction installationAction = InstallationAction.Install)
        {
            // Uninstall and Repair prefer the installed version and fall back to the available
            // one. For example, installed 2.0 and available 3.0 give "Foo 2.0".
            if (installationAction == InstallationAction.Uninstall || installationAction == InstallationAction.Repair)
            {
                string installedVersion = application.InstalledVersion?.ToString();
                if (!string.IsNullOrEmpty(installedVersion))
                {
                    return application.ApplicationName + " " + installedVersion;
                }

                string availableVersion = application.AvailableVersion?.ToString();
                if (!string.IsNullOrEmpty(availableVersion))
                {
                    return application.ApplicationName + " " + availableVersion;
                }

                return application.ApplicationName;
            }

            // Install, and any other action, uses only the available version. A null or empty
            // version leaves just the name.
            string version = application.AvailableVersion?.ToString();
            if (!string.IsNullOrEmpty(version))
            {
                return application.ApplicationName + " " + version;
            }

            return application.ApplicationName;
        }
    }
}

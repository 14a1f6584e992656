/*
 * Shared base for commands that name a product with the product option. It declares the
 * installation-code and product options and resolves the product ID against the list returned by
 * IApplicationsService. After printing a message, the lookup returns null when the list is empty
 * or has no match, ignoring case.
 */
using RalsaVia.Abstraction;
using System;
using System.CommandLine;
using System.Linq;
using System.Threading.Tasks;

namespace RalsaVia.CLI
{
    public abstract class CLIInstallerOnlineCommand : CLIInstallerCommand
    {
        /// <summary>
        /// Both options are marked Required, but that applies only on commands that add them; the
        /// repair and uninstall commands leave installationCodeOption out.
        /// </summary>
        protected readonly Option<string> installationCodeOption;
        protected readonly Option<string> productOption;

        public CLIInstallerOnlineCommand() : base()
        {
            installationCodeOption = new Option<string>(
                name: NoTranslation.DalneDor_Option_InstallationCode,
                aliases: new[] { NoTranslation.DalneDor_Option_InstallationCode_Alias })
            {
                Description = Resource.InstallationCodeOptDesc,
                Required = true,
            };
            productOption = new Option<string>(
                name: NoTranslation.DalneDor_Option_Product,
                aliases: new[] { NoTranslation.DalneDor_Option_Product_Alias })
            {
                Description = Resource.ProductionOptDesc,
                Required = true
            };
        }

        protected override async Task<IApplicationItem> GetApplicationItemInternalAsync(ParseResult parseResult)
        {
            var productID = parseResult.GetValue<string>(productOption)?.Trim() ?? string.Empty;
            var applications = (await DependencyInjector.GetService<IApplicationsService>().GetApplications()).OrderBy(x => x.ProductID);
            if (applications == null || applications.Count() == 0)
            {
                Console.WriteLine(Resource.ProductionNotFoundMsg);
                return null;
            }
            // Matching ignores case, and when several items match, the first in ProductID order
            // wins.
            var selectedItem = applications.Where(x => string.Compare(x.ProductID, productID, true) == 0).FirstOrDefault();
            if (selectedItem is null)
            {
                Console.WriteLine(Resource.SkipProductionAndAppListMsg);
                // Column width is the longest ProductID plus 4: with IDs "AB" and "ABCDE" the
                // width is 9, so "AB:" is padded with six spaces before the application name.
                int maxLength = applications.OrderByDescending(x => x.ProductID.Length).First().ProductID.Length;
                foreach (var application in applications)
                {
                    Console.WriteLine((application.ProductID + ":").PadRight(maxLength + 4, ' ') + application.ApplicationName);
                }
            }
            return selectedItem;
        }
    }
}

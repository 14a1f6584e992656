/*
 * Declares what the web UI can do with installation instances. It can list them and start one from
 * actions and selected applications. For one instance, given by id, it can read it, continue,
 * cancel, delete, act on it and fetch its messages; these calls return an HTTP action result.
 */
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace RalsaVia.WebUI.Interfaces
{
    public interface IInstallationInstanceController
    {
        Task<List<InstallationInstanceViewModel>> GetInstallationInstancesAsync();
        /// <summary>
        /// The shown implementation pairs installActions with selectedApplications by position.
        /// </summary>
        Task StartInstallationInstanceAsync(Guid id, IEnumerable<InstallationAction> installActions, IEnumerable<IApplicationItem> selectedApplications);
        Task<IHttpActionResult> GetInstallationInstanceAsync(Guid id);
        Task<IHttpActionResult> ContinueInstallationInstanceAsync(Guid id, InstanceCreationOptions instanceCreationOptions);
        Task<IHttpActionResult> CancelInstallationInstanceAsync(Guid id, CancelInstanceItemsRequest request);
        Task<IHttpActionResult> DeleteInstallationInstanceAsync(Guid id);
        Task<IHttpActionResult> DoActionAsync(Guid id, InstallationInstanceActionViewModel action);
        Task<IHttpActionResult> GetInstallationInstanceMessagesAsync(Guid id);

    }
}

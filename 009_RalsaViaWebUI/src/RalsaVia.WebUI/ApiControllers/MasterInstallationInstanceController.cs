/*
 * Coordinates installation instances under api/installationinstance through a static map from
 * instance id to the controller that serves it. That controller is either an in-process
 * InstallationInstanceController or a WorkerInstallationInstanceController given its own port.
 * Creation resolves the requested products into application items, pairs them with their actions
 * and calls StartInstallationInstanceAsync, which picks the host and registers it in the map
 * before starting. Later requests look the id up, answer 404 when it is absent, and otherwise
 * forward to the registered controller, except for cases such as completed instances or the
 * close-dialog action. Because the map and HttpClient are static, they outlive each controller
 * object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net.Http;
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using RalsaVia.WebUI.Models;

namespace RalsaVia.WebUI.ApiControllers
{
  public class MasterInstallationInstanceController : ApiControllerBase, IInstallationInstanceController
  {
    /// <summary>
    /// Shared by every worker controller created in StartInstallationInstanceAsync.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();
    /// <summary>
    /// Entries are added only in StartInstallationInstanceAsync and removed only in
    /// DeleteInstallationInstanceAsync.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, IInstallationInstanceController> _instances = new ConcurrentDictionary<Guid, IInstallationInstanceController>();

    private readonly IApplicationsService _applicationService;

    private const int WM_CLOSE = 0x0010;

    /// <summary>
    /// Win32 SendMessage, used here only to send WM_CLOSE to the host window.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    public MasterInstallationInstanceController()
    {
      this._applicationService = DependencyInjector.GetService<IApplicationsService>();
    }

    [HttpGet]
    [Route("api/installationinstance")]
    public async Task<IHttpActionResult> ListInstallationInstances()
    {
      try
      {
        // Aggregates the models of every registered child, so an empty map yields an empty list
        // with 200.
        List<InstallationInstanceViewModel> result = await GetInstallationInstancesAsync();
        return Ok(result);
      }
      catch (Exception e)
      {
        this._logger.LogError(e, "Failed to get running installation instance.");
        return GetExceptionResult(e);
      }
    }

    [HttpGet]
    [Route("api/installationinstance/{id}")]
    public async Task<IHttpActionResult> GetInstallationInstanceAsync(Guid id)
    {
      try
      {
        if (!_instances.TryGetValue(id, out IInstallationInstanceController instance))
        {
          return NotFound();
        }

        List<InstallationInstanceViewModel> models = await instance.GetInstallationInstancesAsync();

        // Reads item 0, so the child must report one instance. A child whose instance is not yet
        // Created is answered with its summary model; once Created, the request goes to the
        // child's own get endpoint.
        if (!models[0].Created)
        {
          return Ok(models[0]);
        }
        return await instance.GetInstallationInstanceAsync(id);
      }
      catch (Exception e)
      {
        this._logger.LogError(e, "Failed to get running installation instance.");
        return GetExceptionResult(e);
      }
    }

    [HttpPost]
    [Route("api/installationinstance")]
    public async Task<IHttpActionResult> CreateInstallationInstanceAsync([FromBody] InstallationActionViewModel action)
    {
      try
      {
        // The id is generated here rather than taken from the client.
        Guid instanceId = Guid.NewGuid();

        RequestValidator.Validate(action);

        var selectedApplications = new List<IApplicationItem>();

        // Products with a package path become items built from local packages; items that come
        // back null are dropped from the selection.
        var packagePaths = action.Products
          .Where(x => !string.IsNullOrEmpty(x.PackagePath))
          .Select(x => x.PackagePath);
        IEnumerable<IApplicationItem> applications = await _applicationService.CreateItemsForLocalPackage(packagePaths);
        selectedApplications.AddRange(applications.Where(x => x != null));

        IEnumerable<ProductInstallationAction> nonPackages = action.Products
          .Where(x => string.IsNullOrEmpty(x.PackagePath));
        if (nonPackages.Any())
        {
          // Catalog products are matched by ProductID against all applications; First throws when
          // none matches, which goes to the catch.
          IEnumerable<IApplicationItem> allApplications = await _applicationService.GetApplications();
          foreach (ProductInstallationAction product in nonPackages)
          {
            selectedApplications.Add(allApplications.First(x => x.ProductID == product.ProductID));
          }
        }

        // Builds the actions in the same order as selectedApplications: package products first,
        // paired by position with applications and dropped where the item is null, then catalog
        // products. For example, package products A and B where B's item is null, plus catalog
        // product C, give items [A, C] and actions [A.Action, C.Action].
        var actionList = action.Products
          .Where(x => !string.IsNullOrEmpty(x.PackagePath))
          .Zip(applications, (p, a) => (p, a))
          .Where(t => t.a != null)
          .Select(t => t.p.Action)
          .Concat(nonPackages.Select(r => r.Action))
          .ToList();

        // Not awaited. The child is added to _instances synchronously before this call returns, so
        // the lookup below finds it while the start itself may still be running.
        StartInstallationInstanceAsync(instanceId, actionList, selectedApplications);

        List<InstallationInstanceViewModel> result = await _instances[instanceId].GetInstallationInstancesAsync();
        return Ok(result[0]);
      }
      catch (Exception e)
      {
        this._logger.LogError(e, "Failed to create installation instance");
        return GetExceptionResult(e);
      }
    }

    [HttpPost]
    [Route("api/installationinstance/{id}/continue")]
    public async Task<IHttpActionResult> ContinueInstallationInstanceAsync(Guid id, InstanceCreationOptions instanceCreationOptions)
    {
      try
      {
        RequestValidator.Validate(instanceCreationOptions);
        if (!_instances.TryGetValue(id, out IInstallationInstanceController instance))
        {
          return NotFound();
        }

        List<InstallationInstanceViewModel> models = await instance.GetInstallationInstancesAsync();
        // A completed instance is acknowledged with 200 without forwarding to the child.
        if (models[0].IsComplete)
        {
          return Ok();
        }
        return await instance.ContinueInstallationInstanceAsync(id, instanceCreationOptions);
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to continue instance: {id}");
        return GetExceptionResult(e);
      }
    }

    [HttpPost]
    [Route("api/installationinstance/{id}/cancel")]
    public async Task<IHttpActionResult> CancelInstallationInstanceAsync(Guid id, CancelInstanceItemsRequest request)
    {
      try
      {
        if (!_instances.TryGetValue(id, out IInstallationInstanceController instance))
        {
          return NotFound();
        }

        List<InstallationInstanceViewModel> models = await instance.GetInstallationInstancesAsync();
        if (models[0].IsComplete)
        {
          return Ok();
        }
        return await instance.CancelInstallationInstanceAsync(id, request);
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to cancel instance: {id}");
        return GetExceptionResult(e);
      }
    }

    [HttpDelete]
    [Route("api/installationinstance/{id}")]
    public async Task<IHttpActionResult> DeleteInstallationInstanceAsync(Guid id)
    {
      try
      {
        if (!_instances.TryGetValue(id, out IInstallationInstanceController instance))
        {
          return NotFound();
        }

        List<InstallationInstanceViewModel> models = await instance.GetInstallationInstancesAsync();
        // An empty list means the child holds no instance. The entry is removed, and the child's
        // delete is still called with its result ignored.
        if (models.Count == 0)
        {//cancelled.
          if (_instances.TryRemove(id, out instance))
          {
            _ = await instance.DeleteInstallationInstanceAsync(id);
          }
          return Ok();
        }
        else
        {
          IHttpActionResult result = await instance.DeleteInstallationInstanceAsync(id);
          // The child's result is executed here only to read its status code. The entry is removed
          // only on success, so a failed delete keeps the id routable.
          HttpResponseMessage response = await result.ExecuteAsync(System.Threading.CancellationToken.None);
          if (response.IsSuccessStatusCode)
          {
            _instances.TryRemove(id, out instance);
          }
          return result;
        }
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to delete instance: {id}");
        return GetExceptionResult(e);
      }
    }

    [HttpPost]
    [Route("api/installationinstance/{id}/action")]
    public async Task<IHttpActionResult> DoActionAsync(Guid id, InstallationInstanceActionViewModel action)
    {
      try
      {
        if (action == null)
          throw new InvalidOperationException();

        if (!_instances.TryGetValue(id, out IInstallationInstanceController instance))
        {
          return NotFound();
        }
        // CloseDialog is handled here rather than by the child, by sending WM_CLOSE to the window
        // handle from DependencyInjector. The id must still be registered, since the lookup above
        // runs first.
        if (action.Action == InstallationInstanceAction.CloseDialog)
        {
          SendMessage(DependencyInjector.GetService<IWin32Window>().Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
          return Ok();
        }
        else
        {
          return await instance.DoActionAsync(id, action);
        }
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to cancel instance: {id}");
        return GetExceptionResult(e);
      }
    }

    [HttpGet]
    [Route("api/installationinstance/{id}/messages")]
    public async Task<IHttpActionResult> GetInstallationInstanceMessagesAsync(Guid id)
    {
      try
      {
        if (!_instances.TryGetValue(id, out IInstallationInstanceController instance))
        {
          return NotFound();
        }
        // Forwarded as is; the child applies its own id check and 404.
        return await instance.GetInstallationInstanceMessagesAsync(id);
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to get instance messages: {id}");
        return GetExceptionResult(e);
      }
    }

    [HttpPost]
    [Route("api/installationinstance/log")]
    public IHttpActionResult ViewLogAsync(ViewLogRequest request)
    {
      try
      {
        this._logger.LogMessage("View Log.");
        RequestValidator.Validate(request);
        DependencyInjector.GetService<IInstallerService>().OpenInstallationLog(request?.LogPath);
        return Ok();
      }
      catch (Exception e)
      {
        this._logger.LogError(e, "Failed to open log folder: " + e.Message);
        return GetExceptionResult(e);
      }
    }

    /// <summary>
    /// An in-process child adds zero or one model, so the result can be shorter than the map.
    /// </summary>
    public async Task<List<InstallationInstanceViewModel>> GetInstallationInstancesAsync()
    {
      var allInstances = new List<InstallationInstanceViewModel>();
      foreach (IInstallationInstanceController item in _instances.Values)
      {
        List<InstallationInstanceViewModel> models = await item.GetInstallationInstancesAsync();
        allInstances.AddRange(models);
      }
      return allInstances;
    }

    public Task StartInstallationInstanceAsync(Guid id
        , IEnumerable<InstallationAction> installActions
        , IEnumerable<IApplicationItem> selectedApplications)
    {
      // The temp folder is created before any host is chosen.
      PathConstants.CreateTempFolder();
      bool requiresElevation = false;
      // Zip pairs each application with the action at the same position and stops at the shorter
      // list. Elevation is needed when any Install, Uninstall or Repair targets an app that
      // RequiresElevation; other actions never force it.
      foreach ((IApplicationItem app, InstallationAction action) in selectedApplications.Zip(installActions,
          (app, action) => (app, action)))
      {
        if (action == InstallationAction.Install
          ||  action == InstallationAction.Uninstall
          ||  action == InstallationAction.Repair)
        {
          if (app.RequiresElevation)
          {
            requiresElevation = true;
          }
        }
      }
      // For example, an Install of an app needing elevation in a process not running as
      // administrator sets this false and sends the work to a worker.
      bool canUseCurrentHost = !requiresElevation || IsRunningAsAdministrators();
      if (canUseCurrentHost)
      {
        IDownloadAndInstallService downloadInstallService = DependencyInjector.GetService<IDownloadAndInstallService>();
        // The in-process service holds one instance. One that is complete or never started is
        // deleted to make room, while one still running forces a worker instead.
        InstallationInstance instance = downloadInstallService.GetInstance();
        if (instance != null)
        {
          if (instance.IsComplete || !instance.Started)
          {
            downloadInstallService.DeleteInstance(instance.Id);
          }
          else
          {
            canUseCurrentHost = false;
          }
        }
      }

      if (canUseCurrentHost)
      {
        _instances.TryAdd(id, new InstallationInstanceController());
      }
      else
      {
        // Each worker gets a random free port, the shared HttpClient, the API key service, and the
        // installed packages, installed applications and available packages reported by the
        // applications service.
        int port = RalsaViaHelper.GetRandomAvailablePort();
        _instances.TryAdd(id, new WorkerInstallationInstanceController(DependencyInjector.GetService<IAPIKeyService>(), _httpClient, _applicationService.GetInstalledPackages(), _applicationService.GetInstalledApplications(), _applicationService.GetAvailablePackages(), port));
      }
      // Registration happens before starting so the id is found at once; the chosen child's start
      // task is returned to the caller.
      return _instances[id].StartInstallationInstanceAsync(id, installActions, selectedApplications);
    }
  }
}

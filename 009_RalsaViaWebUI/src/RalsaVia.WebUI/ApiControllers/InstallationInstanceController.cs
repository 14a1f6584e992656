/*
 * Serves one in-process installation instance over routes under api/installation/{id}, backed by
 * the download-and-install service, whose GetInstance returns a single instance or null. Every
 * routed action except cancel and delete looks that instance up and answers 404 unless its Id
 * matches the route id. Responses are built by RawOK and RawNotFound as explicit
 * HttpResponseMessage objects with Newtonsoft JSON bodies. Each failure is logged and turned into
 * the base class's exception result. The two unrouted interface methods let a coordinating
 * controller start the instance and read its summary directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Web.Http;
using System.Net.Http;
using System.Net;
using RalsaVia.Abstraction;
using RalsaVia.WebUI.Interfaces;
using RalsaVia.WebUI.Models;
using System.Text;

namespace RalsaVia.WebUI.ApiControllers
{
  public class InstallationInstanceController : ApiControllerBase, IInstallationInstanceController
  {
    private readonly IDownloadAndInstallService _downloadInstallService;
    private readonly IRegistryService _registryService;
    /// <summary>
    /// The parameterless constructor lets MasterInstallationInstanceController create this class
    /// with new; both services come from DependencyInjector.
    /// </summary>
    public InstallationInstanceController()
    {
      this._downloadInstallService = DependencyInjector.GetService<IDownloadAndInstallService>();
      this._registryService = DependencyInjector.GetService<IRegistryService>();
    }

    [HttpGet]
    [Route("api/installation/{id}")]
    public Task<IHttpActionResult> GetInstallationInstanceAsync(Guid id)
    {
      try
      {
        InstallationInstance instance = _downloadInstallService.GetInstance();
        // A null instance and an instance with another id both give a bare 404 with no body.
        if (instance == null || instance.Id != id)
        {
          return Task.FromResult(RawNotFound());
        }
        return Task.FromResult(RawOK(InstallationInstanceViewModel.Create(instance)));
      }
      catch (Exception e)
      {
        this._logger.LogError(e, "Failed to get running installation instance.");
        return GetExceptionResultAsync(e);
      }
    }

    [HttpPost]
    [Route("api/installation/{id}/continue")]
    public Task<IHttpActionResult> ContinueInstallationInstanceAsync(Guid id, InstanceCreationOptions instanceCreationOptions)
    {
      try
      {
        RequestValidator.Validate(instanceCreationOptions);
        // Only the path is set on this model; merging below runs only when its Configurations and
        // the request's Configuration map are both non-null.
        var cc = new CentralConfigurationViewModel
        {
          Path = instanceCreationOptions.CentralConfigFile
        };

        if (cc.Configurations != null && instanceCreationOptions.Configuration != null)
        {
          foreach (ApplicationCentralConfigurationViewModel config in cc.Configurations)
          {
            // Each central configuration entry is matched to the request's per-application config
            // by Id, and entries with no match or null values are skipped. The matched config
            // receives the whole entry as JSON, and its install location comes from the central
            // file only when the request left it null, so an explicit choice wins.
            if (config != null && instanceCreationOptions.Configuration.TryGetValue(config.Id, out ApplicationConfig appConfig) && appConfig != null)
            {
              appConfig.CentralConfig = JsonConvert.SerializeObject(config);
              if (appConfig.CustomInstallLocation == null)
              {
                appConfig.CustomInstallLocation = config.CustomInstallLocation;
              }
            }
          }
        }

        InstallationInstance instance = _downloadInstallService.ContinueInstance(id, instanceCreationOptions);
        // Saved only after ContinueInstance returns, so a continue that throws does not record the
        // file as the last one used.
        if (!string.IsNullOrEmpty(instanceCreationOptions.CentralConfigFile))
        {
          this._registryService.SetRegistryValue("LastCentralConfigFile", instanceCreationOptions.CentralConfigFile);
        }
        return Task.FromResult(RawOK(InstallationInstanceViewModel.Create(instance)));
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to continue instance: {id}");
        return GetExceptionResultAsync(e);
      }
    }

    [HttpPost]
    [Route("api/installation/{id}/cancel")]
    public Task<IHttpActionResult> CancelInstallationInstanceAsync(Guid id, CancelInstanceItemsRequest request)
    {
      try
      {
        _downloadInstallService.CancelInstance(id, request.Items);
        return Task.FromResult(RawOK());
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to cancel instance: {id}");
        return GetExceptionResultAsync(e);
      }
    }

    [HttpDelete]
    [Route("api/installation/{id}")]
    public Task<IHttpActionResult> DeleteInstallationInstanceAsync(Guid id)
    {
      try
      {
        _downloadInstallService.DeleteInstance(id);
        return Task.FromResult(RawOK());
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to cancel instance: {id}");
        return GetExceptionResultAsync(e);
      }
    }

    [HttpPost]
    [Route("api/installation/{id}/action")]
    public Task<IHttpActionResult> DoActionAsync(Guid id, InstallationInstanceActionViewModel action)
    {
      try
      {
        // A null body and any action other than OpenDownloadFolder both throw, which lands in the
        // catch and yields the base exception result.
        if (action == null)
          throw new InvalidOperationException();

        InstallationInstance instance = _downloadInstallService.GetInstance();
        if (instance == null || instance.Id != id)
        {
          return Task.FromResult(RawNotFound());
        }
        if (action.Action == InstallationInstanceAction.OpenDownloadFolder)
        {
          DependencyInjector.GetService<IInstallerService>().OpenDownloadFolder(instance.DownloadPath);
        }
        else
        {
          throw new InvalidOperationException();
        }
        return Task.FromResult(RawOK());
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to cancel instance: {id}");
        return GetExceptionResultAsync(e);
      }
    }

    [HttpGet]
    [Route("api/installation/{id}/messages")]
    public Task<IHttpActionResult> GetInstallationInstanceMessagesAsync(Guid id)
    {
      try
      {
        InstallationInstance instance = _downloadInstallService.GetInstance();
        if (instance == null || instance.Id != id)
        {
          return Task.FromResult(RawNotFound());
        }
        // Select is lazy, so the messages are enumerated when RawOK serializes them, which still
        // happens inside this try block.
        IEnumerable<InstallationInstanceMessageViewModel> result = instance.Messages.Select(x => InstallationInstanceMessageViewModel.Create(x));
        return Task.FromResult(RawOK(result));
      }
      catch (Exception e)
      {
        this._logger.LogError(e, $"Failed to get instance messages: {id}");
        return Task.FromResult(GetExceptionResult(e));
      }
    }

    /// <summary>
    /// Returns an empty list when no instance exists and a one-item list otherwise; the master
    /// controller reads item 0 of this list.
    /// </summary>
    public Task<List<InstallationInstanceViewModel>> GetInstallationInstancesAsync()
    {
      InstallationInstance instance = _downloadInstallService.GetInstance();
      var res = new List<InstallationInstanceViewModel>();
      if (instance != null)
      {
        res.Add(InstallationInstanceViewModel.Create(instance));
      }

      return Task.FromResult(res);
    }

    /// <summary>
    /// Creates the instance synchronously and returns an already completed task, so the instance
    /// exists once this call returns.
    /// </summary>
    public Task StartInstallationInstanceAsync(Guid id
        , IEnumerable<InstallationAction> installationActions
        , IEnumerable<IApplicationItem> selectedApplications)
    {
      _downloadInstallService.CreateInstance(id, installationActions, selectedApplications);
      return Task.CompletedTask;
    }

    /// <summary>
    /// Serializes with Newtonsoft into a UTF-8 application/json body; with a null result the 200
    /// response has no content.
    /// </summary>
    private IHttpActionResult RawOK(object result = null)
    {
      if (result != null)
      {
        string jsonString = JsonConvert.SerializeObject(result);
        HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK)
        {
          Content = new StringContent(jsonString, Encoding.UTF8, "application/json")
        };
        return ResponseMessage(response);
      }
      else
      {
        HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
        return ResponseMessage(response);
      }
    }

    private IHttpActionResult RawNotFound()
    {
      HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NotFound);
      return ResponseMessage(response);
    }

  }
}

/*
 * View models for the configuration screen. They show whether a central configuration file is in
 * use, the LFDS server settings and each product's licensing state. The data nests from products
 * to licensing applications to their instances.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.Web;

namespace RalsaVia.WebUI.Models
{
	/// <summary>
	/// View model of a list of application configuration, include application config and configuration status
	/// </summary>
	public class ApplicationConfigViewModel
	{
		public bool HasCentralConfig { get; set; }

		public string CentralConfigFileName { get; set; }

		public string CentralConfigFile { get; set; }

		public int LicensingMode { get; set; }

		public string SupportSiteURL { get; set; }

		public LFDSConfigViewModel LFDSConfig { get; set; }

		public List<ApplicationConfigItemViewModel> Products { get; set; }

	}

	public class LFDSConfigViewModel
	{
		public string LFDSServer { get; set; }

		public string LFDSDatabase { get; set; }

		public string ErrorMessage { get; set; }

		public string LFDSServerURL { get; set; }
	}

	public class ApplicationConfigItemViewModel
	{
		public string ProductID { get; set; }

		public string Version { get; set; }

		public int LicensingMode { get; set; }

		/// <summary>
		/// Typed as IReadOnlyCollection, so code holding the model can enumerate activation keys
		/// but cannot add or remove them through this property.
		/// </summary>
		public IReadOnlyCollection<ActivationKey> ActivationKeys { get; set; }

		public string PreviousActivationKey { get; set; }

		public List<LicensingApplication> AvailableApplications { get; set; }

		/// <summary>
		/// Per-product error text, separate from the LFDS-level ErrorMessage on
		/// LFDSConfigViewModel.
		/// </summary>
		public string ErrorMessage { get; set; }
	}

	public class LicensingApplication
	{
		public string ApplicationName { get; set; }

		public Guid ApplicationLimitId { get; set; }

		public List<LicensingApplicationInstance> ApplicationInstances { get; set; }
	}

	public class LicensingApplicationInstance
	{
		public Guid ApplicationId { get; set; }

		public string HostName { get; set; }

		public string ApplicationURL { get; set; }
	}
}

/*
 * Models for reading and editing a central configuration JSON file, a list of per-application
 * entries keyed by Id. Unknown JSON properties on entries and service accounts are kept in
 * ExtraFields through JsonExtensionData, so they survive a read-then-write round trip.
 * CentralConfigurationViewModel reloads Configurations whenever Path changes. It loads the file
 * merged with the built-in default resource, or the default alone when no file exists.
 */
using RalsaVia.Abstraction;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RalsaVia.WebUI.Models
{
	public class ServiceAccountCentralConfigurationViewModel
	{
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string Account { get; set; }

		[JsonExtensionData]
		public IDictionary<string, JToken> ExtraFields { get; set; }
	}
	public class ApplicationCentralConfigurationViewModel
	{
		public string Id { get; set; }

		/// <summary>
		/// Left out of the written JSON when null, rather than emitted as null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public List<ServiceAccountCentralConfigurationViewModel> Services { get; set; }
		public CustomInstallLocation CustomInstallLocation { get; set; }

		[JsonExtensionData]
		public IDictionary<string, JToken> ExtraFields { get; set; }
	}

	public class UpdateCentralConfigurationViewModel
	{
		/// <summary>
		/// Starts as an empty list, so a body without Configurations yields an empty list instead
		/// of null.
		/// </summary>
		public List<ApplicationCentralConfigurationViewModel> Configurations { get; set; } = new List<ApplicationCentralConfigurationViewModel>();
	}

	public class CreateCentralConfigurationViewModel
	{
		public string Path { get; set; }
	}

	public class CentralConfigurationViewModel
	{
		private string _path;
		public Guid Id { get; set; }

		public bool OpenFromExternal { get; set; }

		public string Path
		{
			get
			{
				return _path;
			}
			set
			{
				// Assigning the same path again does not reload. Any assignment of a new path can
				// throw whatever Refresh throws.
				if (_path != value)
				{
					_path = value;
					Refresh();
				}
			}
		}

		public bool FileExisted
		{
			get
			{
				return !string.IsNullOrEmpty(_path) && File.Exists(_path);
			}
		}

		public void Refresh()
		{
			if (!string.IsNullOrEmpty(_path) && File.Exists(_path))
			{
				var centralConfigContent = File.ReadAllText(_path);
				// A whitespace-only file is rejected before parsing, with no inner exception.
				if (string.IsNullOrEmpty(centralConfigContent.Trim()))
				{
					throw new Exception(Properties.Resources.Exception_Invalid_Central_Config_File);
				}

				//Load from json content
				try
				{
					// Converting the file's entries into a dictionary by Id throws on duplicate
					// Ids. That error is caught below and rethrown as an invalid-file error.
					Configurations = JsonConvert.DeserializeObject<List<ApplicationCentralConfigurationViewModel>>(centralConfigContent);

					//Build dictionary for merging, this is extensible
					var dict = Configurations.ToDictionary(x => x.Id);
					var defaultContent = Encoding.UTF8.GetString(Properties.Resources.centralconfig);
					// Default entries with an Id matching a file entry only fill that entry's
					// CustomInstallLocation when it is null. Default entries with no match are
					// appended. For example, file [A] and defaults [A, B] give [A, B].
					foreach (var config in JsonConvert.DeserializeObject<List<ApplicationCentralConfigurationViewModel>>(defaultContent))
					{
						//Merge configurations
						if (dict.TryGetValue(config.Id, out var updating))
						{
							if (updating.CustomInstallLocation == null)
							{
								updating.CustomInstallLocation = config.CustomInstallLocation;
							}
						}
						else
						{
							//add new
							Configurations.Add(config);
						}
					}

				}
				catch (Exception ex)
				{
					// Any parse or merge failure is rethrown with the invalid-file message and the
					// original error as inner exception.
					throw new Exception(Properties.Resources.Exception_Invalid_Central_Config_File, ex);
				}

			}
			else
			{
				// An empty path or missing file loads only the built-in defaults.
				Configurations = JsonConvert.DeserializeObject<List<ApplicationCentralConfigurationViewModel>>(Encoding.UTF8.GetString(Properties.Resources.centralconfig));
			}


		}
		/// <summary>
		/// Empty until Path is first assigned a new value.
		/// </summary>
		public List<ApplicationCentralConfigurationViewModel> Configurations { get; set; } = new List<ApplicationCentralConfigurationViewModel>();
	}
}

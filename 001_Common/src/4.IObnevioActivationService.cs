using System;

namespace RalsaVia.Abstraction
{
	/// <summary>
	/// Provides activation key for a product.
	/// </summary>
	public class ActivationKey
	{
		/// <summary>
		/// Gets the full or abbreviated name of an LFDS product that the activation key is valid for.
		/// </summary>
		public string ProductName { get; private set; }

		/// <summary>
		/// Gets the 6-digit number uniquely associated with the LFDS product. 
		/// </summary>
		public string Serial { get; private set; }

		/// <summary>
		/// Gets the 24-character case-sensitive string, corresponding to the Serial number code of an LFDS product.
		/// </summary>
		public string Key { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ActivationKey"/> class.
		/// </summary>
		/// <param name="applicationName">The full or abbreviated name of an LFDS product that the activation key is valid for.</param>
		/// <param name="serial">The 6-digit number uniquely associated with the LFDS product. </param>
		/// <param name="key">The 24-character case-sensitive string, corresponding to the Serial number code of an LFDS product.</param>
		public ActivationKey(string applicationName, string serial, string key)
		{
			// The parameter is named applicationName but is stored as ProductName. All three
			// values are set only here.
			ProductName = applicationName;
			Serial = serial;
			Key = key;
		}
	}

	/// <summary>
	/// Represent a block of license (a record in License_Limits LFDS table)
	/// </summary>
	public class LicenseBlock
	{
		/// <summary>
		/// Gets the LFDS Product Id (Applications table)
		/// </summary>
		public int ProductId { get; private set; }

		/// <summary>
		/// Gets the LFDS Host name (Hosts table)
		/// Null if this is an application license block rather than a Host license block.
		/// </summary>
		public string HostName { get; private set; }

		/// <summary>
		/// Gets the LFDS application name (Applications table)
		/// </summary>
		public string ApplicationName { get; private set; }

		/// <summary>
		/// Gets the serial number associated with this license block.
		/// </summary>
		public string Serial { get; private set; }

		/// <summary>
		/// Gets the LFDS Application Limit  Id (License_Limits table)
		/// </summary>
		public System.Guid ApplicationLimitId { get; private set; }

		/// <summary>
		/// Gets the LFDS Application Id : associates application-specific configuration (AppsConfig table), license left to be used (Usage_Count field in Lfi_Instances table)
		/// </summary>
		public System.Guid ApplicationId { get; private set; }

		/// <summary>
		/// <see cref="LicenseBlock"/> constructor (optional host, full constructor)
		/// </summary>
		/// <param name="productId"></param>
		/// <param name="hostName"></param>
		/// <param name="applicationName"></param>
		/// <param name="applicationLimitId"></param>
		/// <param name="applicationId"></param>
		/// <param name="serial"></param>
		public LicenseBlock(int productId, string hostName, string applicationName, Guid applicationLimitId, Guid applicationId, string serial)
		{
			// Full constructor: every property is set. HostName may be null for an application
			// block rather than a host block.
			this.ProductId = productId;
			this.HostName = hostName;
			this.ApplicationName = applicationName;
			this.ApplicationLimitId = applicationLimitId;
			this.ApplicationId = applicationId;
			this.Serial = serial;
		}

		/// <summary>
		/// <see cref="LicenseBlock"/> constructor with no Host and no Application Id (not found in LFDS)
		/// </summary>
		/// <param name="productId"></param>
		/// <param name="name"></param>
		/// <param name="applicationLimitId"></param>
		public LicenseBlock(int productId, string name, Guid applicationLimitId)
		{
			// HostName and Serial stay null, and ApplicationId keeps its default value.
			this.ProductId = productId;
			this.ApplicationName = name;
			this.ApplicationLimitId = applicationLimitId;
		}
	}
}

namespace RalsaVia.Abstraction
{
	/// <summary>
	/// Passed to IApplicationsService.LoadApplications. None is 0 and so the default, meaning no
	/// retry.
	/// </summary>
	public enum FallbackLoadApplications
	{
		/// <summary>
		/// If an error is encountered, the IApplicationsService does not retry with a different data service.
		/// </summary>
		None,

		/// <summary>
		/// If reading from the release feed fails, the IApplicationsService falls back to using the Support Site API.
		/// </summary>
		SupportSiteApiLocal,

		/// <summary>
		/// If reading from the release feed fails, the IApplicationsService falls back to reaching into the local file system for custom release feed files.
		/// </summary>
		AllLocal,
	}
}

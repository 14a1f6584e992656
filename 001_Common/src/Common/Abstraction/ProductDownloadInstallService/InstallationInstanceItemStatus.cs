namespace RalsaVia.Abstraction
{
	/// <summary>
	/// The status values that an InstallationInstanceItem can have during the tool's lifetime.
	/// </summary>
	public enum InstallationInstanceItemStatus
	{
		NotStarted,
		Downloading,
		Actioning,
		Actioned,
		Skipped,
		Canceled,
		Failed,
		/// <summary>
		/// Numbers follow declaration order, so this is 7.
		/// </summary>
		ActionPreparing
	}
}

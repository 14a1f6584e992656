namespace RalsaVia.Abstraction
{
	/// <summary>
	/// Enum values for the possible operating modes of this tool.
	/// </summary>
	public enum UIMode
	{
		/// <summary>
		/// NotSet is 0 and so the default, distinct from both real modes.
		/// </summary>
		NotSet = 0,
		Default,
		Offline,
	}
}

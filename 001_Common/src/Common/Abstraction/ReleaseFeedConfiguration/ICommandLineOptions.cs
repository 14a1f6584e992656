namespace RalsaVia.Abstraction
{
	/// <summary>
	/// The command line options exposed/provided by the tool.
	/// </summary>
	public interface ICommandLineOptions
	{
		bool BypassLicenseAgreement { get; }
		ExecutionContext ReleaseFeedExecutionContext { get; }
		ExecutionContext SupportSiteApiExecutionContext { get; }
		bool UseSimulatedInstalledApps { get; }
		bool NoVerifySignature { get; }
		string[] CommandLineArgs { get; }
	}

	/// <summary>
	/// NotSet is 0, so an unassigned ExecutionContext reads as NotSet rather than as any
	/// environment.
	/// </summary>
	public enum ExecutionContext
	{
		NotSet = 0,
		Dev,
		Test,
		Staging,
		Prod,
		OldProd
	}
}

/*
 * Tests for the abstraction layer's static services: DependencyInjector's lifetime rules,
 * PathConstants' environment suffix, ApplicationErrorService's queue of early errors, and
 * LFDSConnectionInfo's server parsing. These types keep static state, so test parallelization is
 * disabled for the assembly. For the same reason, the injector test begins by disposing any
 * services left over from other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalsaVia.Abstraction;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalsaVia.Abstraction.Tests
{
	public interface IFirst { }
	public interface ISecond { }

	/// <summary>
	/// One class implements both interfaces, so the injector test can check that two registrations
	/// of the same class share one instance and can see disposal.
	/// </summary>
	public class SharedService : IFirst, ISecond, IDisposable
	{
		public string Name { get; }
		public bool Disposed { get; private set; }
		public SharedService() : this("default") { }
		public SharedService(string name) { Name = name; }
		public void Dispose() { Disposed = true; }
	}

	public class AbstractionTests
	{
		[Fact]
		public void DependencyInjector_CreatesOneInstancePerClassAndDisposesOnReRegistration()
		{
			DependencyInjector.DisposeServices();
			// The string reaches the constructor. Since the first instance keeps "configured", the
			// second, argument-less registration reuses that same object.
			DependencyInjector.RegisterService<IFirst, SharedService>("configured");
			DependencyInjector.RegisterService<ISecond, SharedService>();

			var first = DependencyInjector.GetService<IFirst>();
			Assert.Same(first, DependencyInjector.GetService<ISecond>());
			Assert.Equal("configured", ((SharedService)first).Name);

			// Registering the class again disposes the existing instance, and later lookups build
			// a new one with the new argument.
			DependencyInjector.RegisterService<IFirst, SharedService>("again");
			Assert.True(((SharedService)first).Disposed);
			Assert.Equal("again", ((SharedService)DependencyInjector.GetService<IFirst>()).Name);

			DependencyInjector.DisposeServices();
			// After DisposeServices no registration remains, so the lookup throws.
			Assert.Throws<InvalidOperationException>(() => DependencyInjector.GetService<IFirst>());
		}

		[Fact]
		public void PathConstants_EnvironmentSuffixAppliesToEveryInstallerFolder()
		{
			var root = PathConstants.InstallerFolder;
			// Initialize with Staging appends "_Staging" to the installer folder, and the derived
			// folders, such as Logs and the Plugins executables, are built from the suffixed root.
			PathConstants.Initialize(ExecutionContext.Staging);

			Assert.Equal(root + "_Staging", PathConstants.InstallerFolder);
			Assert.Equal(Path.Combine(root + "_Staging", "Logs"), PathConstants.LogsFolder);
			Assert.Equal(Path.Combine(root + "_Staging", "Plugins", "WebApp", "RalsaVia.WebUI.exe"), PathConstants.RalsaViaWebUIFile);
			Assert.Equal(Path.Combine(root + "_Staging", "Plugins", "LFGet", "LFGet.exe"), PathConstants.RalsaViaCLIFile);
		}

		[Fact]
		public void ApplicationErrorService_QueuesErrorsUntilSubscribed()
		{
			var error = new ApplicationErrorEventArgs(typeof(AbstractionTests), "early", new Exception("early"));
			// Raised before any subscriber exists; the service keeps it, so the subscriber added
			// next still receives it.
			ApplicationErrorService.OnErrorOccurred(error);

			var received = new List<ApplicationErrorEventArgs>();
			ApplicationErrorService.SubscribeToErrorOccurred((s, e) => received.Add(e));
			Assert.Contains(error, received);

			var late = new ApplicationErrorEventArgs(typeof(AbstractionTests), "late", null);
			ApplicationErrorService.OnErrorOccurred(late);
			// Once subscribed, later errors reach the handler immediately, appended after the
			// queued ones.
			Assert.Same(late, received[received.Count - 1]);
		}

		[Fact]
		public void LFDSConnectionInfo_StripsSchemeAndLFDSSuffix()
		{
			// Server is the host with the scheme and a trailing /LFDS removed; a URL without the
			// suffix gives the same host.
			Assert.Equal("lfds.example", new LFDSConnectionInfo("https://lfds.example/LFDS", "realm").Server);
			Assert.Equal("lfds.example", new LFDSConnectionInfo("http://lfds.example", "realm").Server);
		}
	}
}

/*
 * Runs the built helper executable in a child process, one per test, with a fresh temporary
 * directory that holds a seeded feature store and a private HOME. Each test then checks the exit
 * code, the rewritten store file and the log written under that HOME. The constructor seeds the
 * store, Run passes both paths to the child through environment variables, and Dispose deletes the
 * directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WindowsFeatureHelper.Tests
{
    /// <summary>
    /// Runs the built WindowsFeatureHelper.exe as the engine does, against the DISM stand-in's feature store. Its WinForms start-up
    /// calls need X under Mono, hence xvfb-run. Linux keeps only the low 8 bits of an exit code: 3010 arrives as 194, 100004 as 164.
    /// </summary>
    public class WindowsFeatureHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory and
        /// store.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wfhelper-tests", Guid.NewGuid().ToString("N"));
        private string Store => Path.Combine(_root, "windows-features.txt");
        /// <summary>
        /// The log sits under the HOME that Run sets, so each test reads only its own run's log.
        /// </summary>
        private string Log => Path.Combine(_root, "home", ".local", "share", "Obnevio", "LFInstaller", "Logs", "LFInstaller.log");

        public WindowsFeatureHelperTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "home"));
            // Seeds two Staged features, one of them marked RestartRequired, and one Installed;
            // the assertions rely on these exact lines.
            File.WriteAllText(Store, "IIS-WebServer Staged\nIIS-ASPNET45 Staged RestartRequired\nNetFx3 Installed\n");
        }

        public void Dispose()
        {
            // Cleanup errors are swallowed so they cannot fail a test that passed.
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        private int Run(string features)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsFeatureHelper.exe");
            // A null list passes no argument; otherwise the quotes keep the semicolon-separated
            // list as one argument.
            var psi = new ProcessStartInfo("xvfb-run", "-a mono \"" + exe + "\"" + (features == null ? "" : " \"" + features + "\"")) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
            psi.EnvironmentVariables["WINDOWS_FEATURE_STORE"] = Store;
            using (var process = Process.Start(psi))
            {
                // Fails the test if the child has not exited within 60 seconds.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void EnablesTheFeaturesThatAreNotInstalled()
        {
            Assert.Equal(0, Run("IIS-WebServer;NetFx3"));

            Assert.Contains("IIS-WebServer Installed", File.ReadAllText(Store));
            Assert.Contains("Enabling feature(s) 'IIS-WebServer'.", File.ReadAllText(Log));
            Assert.Contains("feature 'NetFx3' installed.", File.ReadAllText(Log));
        }

        [Fact]
        public void FeatureNeedingARestart_GivesTheRebootResult()
        {
            // The seeded RestartRequired mark is what should turn this feature into
            // InstallPending.
            Assert.Equal(3010 & 0xFF, Run("IIS-ASPNET45"));

            Assert.Contains("IIS-ASPNET45 InstallPending", File.ReadAllText(Store));
        }

        [Fact]
        public void UnknownFeature_FailsWithTheErrorCode()
        {
            // The unknown name comes first, and the check below expects IIS-WebServer to stay
            // Staged.
            Assert.Equal(100004 & 0xFF, Run("NoSuchFeature;IIS-WebServer"));

            Assert.Contains("IIS-WebServer Staged", File.ReadAllText(Store));
            Assert.Contains("Failed to enable Windows feature 'NoSuchFeature'.", File.ReadAllText(Log));
        }

        [Fact]
        public void WithoutArguments_SaysItIsNotMeantToBeRunDirectly()
        {
            Assert.Equal(0, Run(null));

            Assert.Contains("This application is not intended for direct execution.", File.ReadAllText(Log));
        }
    }
}

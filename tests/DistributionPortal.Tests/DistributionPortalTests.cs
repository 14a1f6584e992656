/*
 * Unit tests for three parts of DistributionPortal that need no running portal: command-line
 * parsing, the environment paths in PathConstants and the right-to-left layout converter.
 * PathConstants is static, so the staging test resets InstallerFolder in a finally block. The
 * assembly attribute turns off parallel runs, so no other test reads those statics while the
 * staging test has them changed.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DistributionPortal;
using DistributionPortal.Models.Constants;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DistributionPortal.Tests
{
    public class DistributionPortalTests
    {
        [Fact]
        public void CommandLineOptions_OutsideADevDomain_IgnoresEnvironmentChoiceAndDefaultsToProd()
        {
            // The test expects -skip-update to set IsOffline, while -dev and -noverifysignature
            // have no effect on the machine running it: the context stays Prod and
            // NoVerifySignature stays false.
            var options = new CommandLineOptions(new[] { "-skip-update", "-dev", "-noverifysignature" });

            Assert.True(options.IsOffline);
            Assert.Equal(ExecutionContext.Prod, options.ManifestExecutionContext);
            Assert.False(options.NoVerifySignature);
        }

        [Fact]
        public void PathConstants_PreProdEnvironment_MovesInstallerFolderAndItsFiles()
        {
            string prod = PathConstants.InstallerFolder;
            try
            {
                // The paths are expected to follow "<prod>_Staging", e.g. the log moves from
                // <prod>/Logs/DistributionPortal.log to
                // <prod>_Staging/Logs/DistributionPortal.log.
                PathConstants.Initialize(ExecutionContext.Staging);

                Assert.Equal(prod + "_Staging", PathConstants.InstallerFolder);
                Assert.Equal(Path.Combine(prod + "_Staging", "Logs", "DistributionPortal.log"), PathConstants.LogFile);
                Assert.Equal(Path.Combine(prod + "_Staging", "Plugins", "RalsaVia"), PathConstants.RalsaViaPluginsFolder);
            }
            finally
            {
                // This runs even when an assert fails, so later tests see the prod folder again.
                PathConstants.InstallerFolder = prod;
            }
        }

        [Fact]
        public void RtlConverter_MirrorsChildrenButLeavesCustomRtlControlsChildrenAlone()
        {
            var page = new Panel { Size = new Size(400, 300) };
            var button = new Button { Left = 10, Width = 80, Anchor = AnchorStyles.Left | AnchorStyles.Top };
            var custom = new CustomPanel { Dock = DockStyle.Left, Width = 100 };
            var inner = new Button { Left = 5, Width = 50 };
            custom.Controls.Add(inner);
            page.Controls.Add(button);
            page.Controls.Add(custom);

            RtlConverter.ConvertChildren(page);

            // Mirroring within the 400-pixel page puts the button's right edge where its left edge
            // was, 400 - 80 - 10 = 310, and the Left anchor becomes Right.
            Assert.Equal(400 - 80 - 10, button.Left);
            Assert.Equal(AnchorStyles.Right | AnchorStyles.Top, button.Anchor);
            // The ICustomRtl panel is mirrored itself (Dock Left becomes Right), but its children
            // keep their coordinates, so inner stays at Left 5.
            Assert.Equal(DockStyle.Right, custom.Dock);
            Assert.Equal(5, inner.Left);
        }

        private class CustomPanel : Panel, ICustomRtl
        {
        }
    }
}

/*
 * Shows the installed and latest version and offers two actions: start an elevated update through
 * the command-line tool, or close the host form. The constructor stores both version strings and
 * fills the labels and buttons from resources, replacing the designer text. The update click
 * builds the install command from the latest version. When Windows Installer reports an existing
 * product location, it adds an install directory. The form closes only once the update process has
 * started.
 */
using RalsaVia.Abstraction;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WixToolset.Dtf.WindowsInstaller;

namespace RalsaVia.UI
{
    public partial class PortalRequiresUpdateControl : System.Windows.Forms.UserControl
    {
        private readonly string _currentVersion;
        private readonly string _latestVersion;

        public PortalRequiresUpdateControl(string currentVersion, string latestVersion)
        {
            InitializeComponent();
            _currentVersion = currentVersion;
            _latestVersion = latestVersion;

            PortalVersionOutdateLabel.Text = Properties.Resources.PortalRequiresUpdateControl_Label_Description;
            // The current and latest version strings are passed to the version resource text in
            // that order.
            ProductVersionLabel.Text = string.Format(Properties.Resources.PortalRequiresUpdateControl_Label_Version, _currentVersion, _latestVersion);

            UpdateButton.Text = Properties.Resources.PortalRequiresUpdateControl_Button_Update;
            ExitButton.Text = Properties.Resources.PortalRequiresUpdateControl_Button_Exit;
        }

        private void UpdateButton_Click(object sender, EventArgs e)
        {
            // The package is looked for in the plugins folder, named after the latest version: for
            // "2.1" the path is "<PluginsFolder>\RalsaVia 2.1.exe", quoted in the arguments so
            // spaces survive.
            string newPackagePath = Path.Combine(PathConstants.PluginsFolder, "RalsaVia " + _latestVersion + ".exe");
            string arguments = "install-local-package --iacceptlicenseagreement --iagreetoprereqs " + "--package " + @"""" + newPackagePath + @"""" ;
            
            string installdir = GetInstalledInstallerDir();
            // An empty result means no location was found or the lookup failed, and the option is
            // left out.
            if (!string.IsNullOrEmpty(installdir))
            {
                arguments += " --installdir " + @"""" + installdir + @"""" ;
            }

            try
            {
                // The "runas" verb asks Windows for elevation; any other failure to start
                // propagates out of this handler.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = PathConstants.RalsaViaCLIFile,
                    Arguments = arguments,
                    Verb = "runas"
                });
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // The elevation prompt was declined; keep the form open.
                return;
            }
            
            FindForm().Close();
        }

        private string GetInstalledInstallerDir()
        {
            try
            {
                // Asks Windows Installer for products related to this upgrade code and takes the
                // first; with none, product is null and an empty string is returned.
                var product = ProductInstallation.GetRelatedProducts("{1799F54E-D838-4BF4-A509-E6DEDF770A62}").FirstOrDefault();
                // Trailing separators are trimmed so DirectoryInfo.Name below sees the last folder
                // name and not an empty segment.
                var installLocation = product?.InstallLocation?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if(!string.IsNullOrEmpty(installLocation))
                {
                    // Check again in case any string is appended to "DistributionPortal"
                    if(string.Equals("DistributionPortal", new DirectoryInfo(installLocation).Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // For "C:\Apps\DistributionPortal\" the trimmed path is
                        // "C:\Apps\DistributionPortal", its name matches ignoring case, and
                        // "C:\Apps" is returned.
                        return Path.GetDirectoryName(installLocation).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    return installLocation;
                }
            }
            
            catch (Exception ex)
            {
                // Failures are shown to the user but not rethrown, so the update still starts,
                // just without an install directory.
                MessageBox.Show(this.FindForm() , String.Format(Properties.Resources.Exception_Failed_To_Get_Installed_Directory, ex.Message), "Obnevio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return string.Empty;
        }

        private void ExitButton_Click(object sender, EventArgs e)
        {
            FindForm().Close();
        }

        private void Button_MouseEnter(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.Hand;
        }

        private void Button_MouseLeave(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.Default;
        }
    }
}

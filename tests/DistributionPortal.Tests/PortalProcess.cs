using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DistributionPortal.Tests
{
    /// <summary>
    /// A WinForms program of the test output (DistributionPortal.exe, UpdateScreen.exe) started under Mono on an Xvfb of its
    /// own (xvfb-run would end the display with its first process, before a restarted portal is up), with its own HOME where
    /// the web UI and LFGet are deployed as PathConstants expects (Plugins/WebApp, Plugins/LFGet: the test output folder).
    /// Dispose ends every process that runs with that HOME, then Xvfb, by pid.
    /// </summary>
    public sealed class PortalProcess : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "portal-tests", Guid.NewGuid().ToString("N"));
        public string Home => Path.Combine(Root, "home");
        public string Plugins => Path.Combine(Home, ".local", "share", "Obnevio", "LFInstaller", "Plugins");
        public Process Host { get; private set; }
        public StringBuilder Output { get; } = new StringBuilder();
        private readonly Process _xvfb;
        private readonly string _display;

        public PortalProcess()
        {
            Directory.CreateDirectory(Plugins);
            foreach (var plugin in new[] { "WebApp", "LFGet" })
                Process.Start("ln", $"-s \"{AppDomain.CurrentDomain.BaseDirectory}\" \"{Path.Combine(Plugins, plugin)}\"").WaitForExit();
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -noreset -screen 0 1280x800x24") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            _xvfb.BeginErrorReadLine();
            _display = ":" + _xvfb.StandardOutput.ReadLine();
        }

        public void Start(string exe, string arguments = "")
        {
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["DISPLAY"] = _display;
            psi.EnvironmentVariables["MSI_PRODUCT_STORE"] = Path.Combine(Root, "msi-products.json");
            psi.EnvironmentVariables["AUTHENTICODE_CATALOG"] = Path.Combine(Root, "trust-catalog.txt");
            Host = Process.Start(psi);
            Host.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Host.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Host.BeginOutputReadLine();
            Host.BeginErrorReadLine();
        }

        /// <summary>Waits until the condition holds (polling), or fails with what the program wrote.</summary>
        public T WaitFor<T>(Func<T> value, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            for (T result; ; Thread.Sleep(300))
            {
                if (!Equals(result = value(), default(T))) return result;
                if (DateTime.UtcNow > until) throw new TimeoutException("Gave up waiting; the program wrote: " + Output);
            }
        }

        /// <summary>The pid and command line of each process running with this HOME.</summary>
        public (int Pid, string CommandLine)[] Processes()
        {
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)).Select(d =>
            {
                try
                {
                    bool ours = File.ReadAllText($"/proc/{d}/environ").Split('\0').Contains("HOME=" + Home);
                    return ours ? (int.Parse(d), File.ReadAllText($"/proc/{d}/cmdline").Replace('\0', ' ')) : (0, null);
                }
                catch (Exception) { return (0, null); }
            }).Where(p => p.Item1 != 0).ToArray();
        }

        /// <summary>The port of the web UI the given portal started ("-port:N -pid:&lt;portal&gt;"), or 0.</summary>
        public int WebUIPort(int portalPid)
        {
            var webUI = Processes().FirstOrDefault(p => p.CommandLine.Contains("RalsaVia.WebUI.exe") && p.CommandLine.Contains($"-pid:{portalPid}"));
            return webUI.CommandLine == null ? 0 : int.Parse(webUI.CommandLine.Split(' ').First(a => a.StartsWith("-port:")).Substring(6));
        }

        /// <summary>xdotool on this display; returns its output (empty when it fails, e.g. no window found).</summary>
        public string XDoTool(string arguments)
        {
            var psi = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["DISPLAY"] = _display;
            using (var xdotool = Process.Start(psi))
            {
                string output = xdotool.StandardOutput.ReadToEnd().Trim();
                xdotool.WaitForExit();
                return xdotool.ExitCode == 0 ? output : "";
            }
        }

        /// <summary>The id of the window with this title, once there is one.</summary>
        public string Window(string title) => WaitFor(() => XDoTool($"search --name \"^{title}$\"").Split('\n').FirstOrDefault(w => w != ""));

        /// <summary>Asks the window to close as a window manager does (WM_DELETE_WINDOW): the form gets FormClosing.</summary>
        public void Close(string window)
        {
            IntPtr display = XOpenDisplay(_display);
            var message = new long[24];
            message[0] = 33; // ClientMessage
            message[4] = long.Parse(window);
            message[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
            message[6] = 32;
            message[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
            XSendEvent(display, (IntPtr)message[4], false, IntPtr.Zero, message);
            XCloseDisplay(display);
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

        public void Dispose()
        {
            foreach (var process in Processes())
            {
                try { Process.GetProcessById(process.Pid).Kill(); } catch (Exception) { }
            }
            try { _xvfb.Kill(); } catch (Exception) { }
            Process.Start("rm", $"-rf \"{Root}\"").WaitForExit(); // rm leaves the linked test output alone
        }
    }
}

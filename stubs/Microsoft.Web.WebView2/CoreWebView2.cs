// Stand-in for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime, Windows only): the environment, the core view and
// its settings and event arguments, with the members RalsaVia.UI (004) calls. Navigate does a plain HTTP GET instead of
// rendering; no script runs, so nothing here ever asks for a new window.
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        /// <summary>Creates the environment; like the runtime, it creates the user-data folder.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
                Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// These settings are only stored and change nothing here; in WebView2 they switch the zoom
    /// controls and the developer tools on or off.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Handled is never read here, and no menu is ever drawn; in WebView2, setting it keeps the
    /// default context menu from showing.
    /// </summary>
    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly WinForms.WebView2 owner;

        internal CoreWebView2(WinForms.WebView2 owner)
        {
            this.owner = owner;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        internal string Source { get; private set; }
        internal string DocumentTitle { get; private set; } = "";
        /// <summary>Null while the page loads.</summary>
        internal bool? IsSuccess { get; private set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;

        /// <summary>Starts loading the page; NavigationCompleted follows on the caller's thread.</summary>
        public void Navigate(string uri)
        {
            Source = new Uri(uri).AbsoluteUri;
            IsSuccess = null;
            owner.Invalidate();
            _ = LoadAsync(Source);
        }

        private async Task LoadAsync(string uri)
        {
            bool success = false;
            try
            {
                using (var response = await client.GetAsync(uri))
                {
                    string html = await response.Content.ReadAsStringAsync();
                    var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    DocumentTitle = title.Success ? System.Net.WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : "";
                    success = response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                DocumentTitle = ex.GetBaseException().Message;
            }
            // A load that a later Navigate superseded raises nothing here, while WebView2 raises
            // NavigationCompleted for a cancelled navigation with IsSuccess false.
            if (uri == Source)
            {
                IsSuccess = success;
                owner.OnNavigationCompleted(new CoreWebView2NavigationCompletedEventArgs(success));
            }
        }

        internal void RaiseContextMenuRequested()
        {
            ContextMenuRequested?.Invoke(this, new CoreWebView2ContextMenuRequestedEventArgs());
        }
    }
}

// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the WinForms control hosting the Edge renderer): it paints the
// address and the title of the page its CoreWebView2 loaded, and raises NavigationCompleted when a load ends.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// The environment is ignored and the core view exists at once; WebView2 initializes it
        /// asynchronously with that environment and raises CoreWebView2InitializationCompleted.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs args)
        {
            Invalidate();
            NavigationCompleted?.Invoke(this, args);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right)
                CoreWebView2?.RaiseContextMenuRequested();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var core = CoreWebView2;
            string title = core?.Source == null ? "" : core.IsSuccess == null ? "Loading…" : (core.IsSuccess.Value ? "" : "Failed: ") + core.DocumentTitle;
            using (var titleFont = new Font(Font.FontFamily, 16f, FontStyle.Bold))
            {
                TextRenderer.DrawText(e.Graphics, core?.Source ?? "", Font, new Point(10, 10), Color.DimGray);
                TextRenderer.DrawText(e.Graphics, title, titleFont, new Rectangle(10, 40, Width - 20, Height - 50), ForeColor, TextFormatFlags.WordBreak);
            }
        }
    }
}

using RalsaVia.Abstraction;
using System.Windows.Forms;

namespace RalsaVia.WebUI
{
	/// <summary>
	/// The web UI's hidden window (IWin32Window of the dialogs and the target of the SendMessage calls):
	/// WM_CUSTOM_RESTART ends the process with PortalRestart, WM_CLOSE with 0.
	/// </summary>
	public class WebUIWindow : Form
	{
		private const int WM_CLOSE = 0x0010;

		public WebUIWindow()
		{
			Text = "RalsaVia.WebUI";
			ShowInTaskbar = false;
			CreateHandle(); // never shown
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == CustomMessage.WM_CUSTOM_RESTART)
			{
				Program.Exit(WebUIProcessExitCodes.PortalRestart);
			}
			else if (m.Msg == WM_CLOSE)
			{
				Program.Exit(WebUIProcessExitCodes.Successful);
			}

			base.WndProc(ref m);
		}
	}
}

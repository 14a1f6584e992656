/*
 * Handles a restart request by sending a custom window message to the host window taken from the
 * container. SendMessage blocks until that window's procedure has processed it, so the returned
 * task is already complete.
 */
using RalsaVia.Abstraction;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalsaVia.WebUI.Services
{
    public class RestartPortalCommandHandler : Interfaces.ICommandHandler<RestartPortalCommand>
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);


        public Task ExecuteAsync(RestartPortalCommand command)
        {
            var hWnd = DependencyInjector.GetService<IWin32Window>().Handle;
            const uint Msg = CustomMessage.WM_CUSTOM_RESTART;
            SendMessage(hWnd, Msg, IntPtr.Zero, IntPtr.Zero);

            return Task.CompletedTask;
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DistributionPortal
{
    internal static class ControlExtensions
    {
        /// <summary>
        /// Calculates a GraphicsPath for a rectangle with rounded corners as specified.
        /// The rectangle bounds will be adjusted to avoid clipping.
        /// </summary>
        internal static GraphicsPath CalculateRoundedRectPath(Rectangle bounds, int radius)
        {
            // DrawPath clips the rectangle by width 1 when the pen width is 1
            bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
            GraphicsPath gp = new GraphicsPath();

            // Radius 0 gives a plain rectangle, because AddArc cannot take a zero-size box.
            if (radius == 0)
            {
                gp.AddRectangle(bounds);
                return gp;
            }

            // Top left
            int diam = radius * 2;
            Size size = new Size(diam, diam);
            Rectangle arc = new Rectangle(bounds.Location, size);
            // Angles run clockwise from the right side. GraphicsPath joins consecutive arcs with
            // straight edges, so only corners are added.
            gp.AddArc(arc, 180, 90);

            // Top right
            arc.X = bounds.Right - diam;
            gp.AddArc(arc, 270, 90);

            // Bottom right
            arc.Y = bounds.Bottom - diam;
            gp.AddArc(arc, 0, 90);

            // Bottom left
            arc.X = bounds.Left;
            gp.AddArc(arc, 90, 90);
            // Closing adds the left edge back to the first arc.
            gp.CloseFigure();

            return gp;
        }

        /// <summary>
        /// Draws a rectangle with rounded corners as specified using the high quality smoothing mode. 
        /// The corners are drawn as arcs whose radius is the corner radius.
        /// </summary>
        internal static void DrawRoundedRectangle(this Graphics graphics, Pen pen, Rectangle bounds, int cornerRadius)
        {
            if (graphics == null)
            {
                throw new ArgumentNullException("graphics");
            }
            if (pen == null)
            {
                throw new ArgumentNullException("pen");
            }

            // The path is disposed after drawing. The caller's SmoothingMode is restored, so the
            // shared Graphics is left as it was.
            using (GraphicsPath gp = CalculateRoundedRectPath(bounds, cornerRadius))
            {
                SmoothingMode sm = graphics.SmoothingMode;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.DrawPath(pen, gp);
                graphics.SmoothingMode = sm;
            }
        }

        /// <summary>
        /// Fills a rectangle with rounded corners as specified using the high quality smoothing mode. 
        /// The corners are drawn as arcs whose radius is the corner radius.
        /// </summary>
        internal static void FillRoundedRectangle(this Graphics graphics, Brush brush, Rectangle bounds, int cornerRadius)
        {
            if (graphics == null)
            {
                throw new ArgumentNullException("graphics");
            }
            if (brush == null)
            {
                throw new ArgumentNullException("brush");
            }

            // Same pattern as DrawRoundedRectangle, filling instead of stroking.
            using (GraphicsPath gp = CalculateRoundedRectPath(bounds, cornerRadius))
            {
                SmoothingMode sm = graphics.SmoothingMode;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.FillPath(brush, gp);
                graphics.SmoothingMode = sm;
            }
        }

        /// <summary>
        /// Creates and configures a ToastNotification, and adds it as a child of the instance.  Also takes an optional action link to present
        /// to the user.
        /// </summary>
        /// <param name="host">Control to display the notification on.</param>
        /// <param name="id">An identifier to use when enumerating active ToastNotifications.</param>
        /// <param name="message">Message to display to the user.</param>
        /// <param name="type">ToastNotificationType to display.</param>
        /// <param name="actionLinkText">String value for notification link. Optional; if this parameter is not specified, the actionLinkClickHandler parameter must also be left empty.</param>
        /// <param name="actionLinkClickHandler">An Action delegate to invoke the when the user selects the action link. Optional; if this parameter is not specified, the actionLinkText parameter must also be left empty.</param>
        internal static void ShowToastNotification(this Control host, string id, string message, ToastNotificationType type, string actionLinkText = null, Action actionLinkClickHandler = null)
        {
            // if this is called from a thread other than the thread the instance was created on, invoke the method on the appropriate call stack
            if (host.InvokeRequired)
            {
                // Re-enters this method on the UI thread. BeginInvoke does not wait, so the caller
                // returns before the toast exists.
                host.BeginInvoke(new Action<string, string, ToastNotificationType, string, Action>(host.ShowToastNotification), new object[] { id, message, type, actionLinkText, actionLinkClickHandler });
                return;
            }

            ToastNotification t = new ToastNotification(id, message, type, actionLinkText, actionLinkClickHandler);
            // Leaves 40 px of horizontal margin. Height is effectively unbounded.
            t.MaximumSize = new Size(host.ClientSize.Width - 40, Int32.MaxValue);
            host.Controls.Add(t);
        }
    }
}

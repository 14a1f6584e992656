using System;
using System.Drawing;
using System.Windows.Forms;

namespace DistributionPortal
{
    /// <summary>
    /// A notification shown on its host: the icon of its type, the message and an optional action link, on a rounded background.
    /// Its Name is the id given, so active notifications can be found in the host's Controls.
    /// </summary>
    public class ToastNotification : UserControl
    {
        private const int Gap = 8;
        private const int CornerRadius = 6;

        /// <summary>
        /// The message starts at 2 * Gap + 16 = 32 px: the icon spans 8 to 24, followed by another
        /// 8 px gap.
        /// </summary>
        private readonly PictureBox icon = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(16, 16), Location = new Point(Gap, Gap) };
        private readonly Label messageLabel = new Label { AutoSize = true, BackColor = Color.Transparent, Location = new Point(2 * Gap + 16, Gap) };
        private readonly LfLinkLabel actionLink;
        private readonly Color fillColor;

        public ToastNotification(string id, string message, ToastNotificationType type, string actionLinkText, Action actionLinkClickHandler)
        {
            Name = id;
            messageLabel.Text = message;
            // Any other type value gets the info icon and the AliceBlue fill.
            switch (type)
            {
                case ToastNotificationType.Warning: icon.Image = Properties.Resources.warning; fillColor = Color.LightYellow; break;
                case ToastNotificationType.Error: icon.Image = Properties.Resources.error; fillColor = Color.MistyRose; break;
                case ToastNotificationType.Success: icon.Image = Properties.Resources.success; fillColor = Color.Honeydew; break;
                default: icon.Image = Properties.Resources.info; fillColor = Color.AliceBlue; break;
            }
            Controls.Add(icon);
            Controls.Add(messageLabel);

            // The link is added only when both text and handler are given. Otherwise actionLink
            // stays null, which OnLayout checks.
            if (!String.IsNullOrEmpty(actionLinkText) && actionLinkClickHandler != null)
            {
                actionLink = new LfLinkLabel { Text = actionLinkText, BackColor = Color.Transparent };
                actionLink.LinkClicked += (s, e) => actionLinkClickHandler();
                Controls.Add(actionLink);
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // A MaximumSize width of 0 means no limit, so the toast falls back to 400 px.
            int maxWidth = MaximumSize.Width > 0 ? MaximumSize.Width : 400;
            // Height 0 lets the label wrap and grow downward. With 400 px the label width is 400 -
            // 32 - 8 = 360. Math.Max keeps the width at least 1, because 0 would mean no limit.
            messageLabel.MaximumSize = new Size(Math.Max(1, maxWidth - messageLabel.Left - Gap), 0);
            int right = messageLabel.Right, bottom = Math.Max(icon.Bottom, messageLabel.Bottom);
            if (actionLink != null)
            {
                // The link sits under the message, aligned with its text and separated by half a
                // gap (4 px).
                actionLink.Location = new Point(messageLabel.Left, bottom + Gap / 2);
                actionLink.Size = actionLink.PreferredSize;
                right = Math.Max(right, actionLink.Right);
                bottom = actionLink.Bottom;
            }
            // Width is capped at maxWidth; height follows the content plus a bottom gap.
            Size = new Size(Math.Min(maxWidth, right + Gap), bottom + Gap);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The rounded fill is painted over the base background. Corners outside the radius
            // keep BackColor, and the transparent labels show the fill.
            base.OnPaintBackground(e);
            using (var brush = new SolidBrush(fillColor))
            {
                e.Graphics.FillRoundedRectangle(brush, ClientRectangle, CornerRadius);
            }
            e.Graphics.DrawRoundedRectangle(SystemPens.ControlDark, ClientRectangle, CornerRadius);
        }
    }
}

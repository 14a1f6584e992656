using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Windows.Forms.Layout;

namespace DistributionPortal
{
    /// <summary>
    /// Heavily inspired by this post: https://www.codeproject.com/Articles/887237/How-To-Convert-WinForms-Form-and-Controls-to-Be-Ab
    /// </summary>
    public static class RtlConverter
    {
        /// <summary>
        /// Convert AnchorStyles returning the converted result
        /// </summary>
        /// <param name="anchor">AnchorStyles to convert</param>
        /// <returns>Converted AnchorStyles</returns>
        public static AnchorStyles Convert(AnchorStyles anchor) // swap anchors
        {
            var left = ((anchor & AnchorStyles.Left) == AnchorStyles.Left);
            var right = ((anchor & AnchorStyles.Right) == AnchorStyles.Right);

            // swap left and right only if exactly one of them is set.
            if (left ^ right)
            {
                if (left)
                {
                    anchor &= ~AnchorStyles.Left;
                    anchor |= AnchorStyles.Right;
                }
                else if (right)
                {
                    anchor &= ~AnchorStyles.Right;
                    anchor |= AnchorStyles.Left;
                }
            }

            return anchor;
        }

        /// <summary>
        /// Convert the AnchorStyles and Location (Left) of the control and recursively 
        /// set Properties.RightToLeft = Yes; ( excluding Tooltip, Menu or Context)
        /// </summary>
        /// <param name="control">Control to convert</param>
        public static void Convert(Control control)
        {
            Convert(control, true);
        }

        /// <summary>
        /// Convert the AnchorStyles and Location (Left) of the control and recursively 
        /// set Properties.RightToLeft = Yes; ( excluding Tooltip, Menu or Context). 
        /// Optionally recurse through all children
        /// </summary>
        /// <param name="control">Control to convert</param>
        /// <param name="recurse">Whether to recurse all child controls or not</param>
        public static void Convert(Control control, bool recurse)
        {
            Convert(control, recurse, null);
        }

        /// <summary>
        /// Convert the AnchorStyles and Location (Left) of the control and recursively 
        /// set Properties.RightToLeft = Yes; ( excluding Tooltip, Menu or Context). 
        /// Optionally recurse through all children
        /// </summary>
        /// <param name="control">Control to convert</param>
        /// <param name="recurse">Whether to recurse all child controls or not</param>
        /// <param name="controlsToIgnore">Controls to ignore</param>
        public static void Convert(Control control, bool recurse, ICollection<Control> controlsToIgnore)
        {
            // Undocked controls need a non-null Parent here.
            if (control.Dock == DockStyle.None)
            {
                control.Anchor = Convert(control.Anchor); // swap anchors
                // swap Left
                control.Left = control.Parent.Width - control.Width - control.Left;
            }
            else if (control.Dock == DockStyle.Left)
            {
                control.Dock = DockStyle.Right;
            }
            else if (control.Dock == DockStyle.Right) // Dock Right
            {
                control.Dock = DockStyle.Left;
            }

            if (control.Controls.Count > 0 && recurse)
            {
                // An ignored control is still mirrored itself; only its children are skipped.
                // ICustomRtl and ToolStrip children are never touched.
                var ignore = controlsToIgnore?.Contains(control) ?? false;
                if (!(control is ICustomRtl) && !(control is ToolStrip) && !ignore)
                {
                    // Mutual recursion with ConvertChildren walks the whole tree when recurse is
                    // true.
                    ConvertChildren(control, recurse, controlsToIgnore);
                }
            }
        }

        /// <summary>
        /// A routine to convert TextFormatFlags
        /// </summary>
        /// <param name="flags">TextFormatFlags to convert</param>
        /// <returns>Converted TextFormatFlags</returns>
        public static TextFormatFlags Convert(TextFormatFlags flags)
        {
            // Horizontally centred text keeps its alignment.
            if ((flags & TextFormatFlags.HorizontalCenter) != TextFormatFlags.HorizontalCenter) // convert Flags.Right set
            {
                if ((flags & TextFormatFlags.Right) == TextFormatFlags.Right)
                {
                    flags &= ~TextFormatFlags.Right; // remove right
                    flags |= TextFormatFlags.Default; // add left
                }
                else if ((flags & TextFormatFlags.Default) == 0)
                {
                    flags &= ~TextFormatFlags.Default;
                    flags |= TextFormatFlags.Right; // add right
                }
            }

            // RightToLeft is toggled, so converting twice restores the original flag.
            if ((flags & TextFormatFlags.RightToLeft) == TextFormatFlags.RightToLeft)
            {
                flags &= ~TextFormatFlags.RightToLeft; // remove !
            }
            else
            {
                flags |= TextFormatFlags.RightToLeft; // add !
            }

            return flags;
        }

        /// <summary>
        /// Swaps the padding values
        /// </summary>
        /// <param name="padding">Padding</param>
        /// <returns>Padding with Right and Left values switched</returns>
        public static Padding Convert(Padding padding)
        {
            // Padding is a struct. The caller's value is unchanged, and only the returned copy is
            // swapped.
            var left = padding.Left;
            padding.Left = padding.Right;
            padding.Right = left;
            return padding;
        }

        /// <summary>
        /// BackwardDiagonal and ForwardDiagonal is swapped
        /// </summary>
        public static LinearGradientMode Convert(LinearGradientMode gradientMode)
        {
            // Horizontal and Vertical gradients are symmetric and returned unchanged.
            switch (gradientMode)
            {
                case LinearGradientMode.BackwardDiagonal:
                    return LinearGradientMode.ForwardDiagonal;
                case LinearGradientMode.ForwardDiagonal:
                    return LinearGradientMode.BackwardDiagonal;
                default:
                    return gradientMode;
            }
        }

        /// <summary>
        /// Iterates the Children of a control, converting their RTL values
        /// </summary>
        /// <param name="parent">Parent Control for which to convert children</param>
        public static void ConvertChildren(Control parent)
        {
            ConvertChildren(parent, true);
        }

        /// <summary>
        /// Iterates the Children of a control, converting their RTL values
        /// </summary>
        /// <param name="parent">Parent Control for which to convert children</param>
        /// <param name="recurse">Whether to recurse the child controls</param>
        public static void ConvertChildren(Control parent, bool recurse)
        {
            ConvertChildren(parent, recurse, null);
        }

        /// <summary>
        /// Iterates the Children of a control, converting their RTL values
        /// </summary>
        /// <param name="parent">Parent Control for which to convert children</param>
        /// <param name="recurse">Whether to recurse the child controls</param>
        /// <param name="controlsToIgnore">Controls to ignore</param>
        public static void ConvertChildren(Control parent, bool recurse, ICollection<Control> controlsToIgnore)
        {
            foreach (var ctl in parent.Controls)
            {
                // Passes recurse and the ignore list through, so the rules in Convert apply to
                // every child.
                Convert((Control)ctl, recurse, controlsToIgnore);
            }
        }

        public static void ConvertShortcutKeys(ToolStripMenuItem item)
        {
            // Masking with KeyCode drops modifiers, so Ctrl+Plus also matches. The shortcut still
            // executes; only its display is hidden.
            if (((item.ShortcutKeys & Keys.KeyCode) == Keys.Oemplus)
                    || ((item.ShortcutKeys & Keys.KeyCode) == Keys.OemMinus)) // Need to hide as they will no longer show at design time but will execute.
            {
                item.ShowShortcutKeys = false;
            }
        }
    }
}

/*
 * A Label whose height follows its text. Any change of text, font, size or MaximumHeight
 * re-measures the text with word wrapping at the current width and assigns the result to Height.
 * Resizes also raise HeightChanged with the old and new heights, compared against the height
 * recorded at the previous resize. Assigning Height from UpdateSize causes a nested OnResize,
 * which measures the same height again, so the nesting stops there.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DistributionPortal
{
    /// <summary>
    /// A Label that adjusts its height to fit its text.
    /// </summary>
    public class AutoSizingLabel : Label, IHeightDependsOnWidth, IResizableHeight
    {
        private int previousHeight = 0;
        private int maxHeight = 0;

        public event EventHandler<ChangedEventArgs<int>> HeightChanged;

        [Browsable(false)]
        public override Size MaximumSize
        {
            get { return base.MaximumSize; }
            set { base.MaximumSize = value; }
        }

        /// <summary>
        /// Maximum allowable height of the label (not including padding).
        /// </summary>
        [Category("Layout")]
        public int MaximumHeight
        {
            get
            {
                return maxHeight;
            }
            set
            {
                if (maxHeight != value)
                {
                    maxHeight = value;
                    this.UpdateSize();
                }
            }
        }

        protected virtual void OnHeightChanged(int oldHeight, int newHeight)
        {
            if (this.HeightChanged != null)
            {
                this.HeightChanged(this, new ChangedEventArgs<int>(oldHeight, newHeight));
            }
        }

        protected override void OnResize(EventArgs e)
        {
            if (this.previousHeight != this.Height)
            {
                this.OnHeightChanged(this.previousHeight, this.Height);
            }

            // Recorded before UpdateSize so that the nested resize it may trigger reports its
            // change against this height rather than an older one.
            this.previousHeight = this.Height;

            base.OnResize(e);
            this.UpdateSize();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            this.UpdateSize();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            this.UpdateSize();
        }

        private void UpdateSize()
        {
            Height = GetHeight(Width);
        }

        public int GetHeight(int width)
        {
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            if (this.AutoEllipsis)
            {
                flags |= TextFormatFlags.EndEllipsis;
            }

            // Zero means no limit, so int.MaxValue bounds the measurement; for example, text
            // measuring 60 pixels high with MaximumHeight 40 yields 40 below.
            int maximumLabelTextHeight = this.MaximumHeight == 0 ? int.MaxValue : this.MaximumHeight;
            Size s = TextRenderer.MeasureText(this.Text, this.Font, new Size(width, maximumLabelTextHeight), flags);
            if (this.MaximumHeight > 0)
            {
                return Math.Min(s.Height, this.MaximumHeight);
            }
            return s.Height;
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            this.BackColor = System.Drawing.Color.Transparent;
            ResumeLayout(false);
        }

        #region IResizableHeight Members
        /// <summary>
        /// Values set here pass through OnResize, which replaces them with the measured text
        /// height.
        /// </summary>
        int IResizableHeight.Height
        {
            get
            {
                return this.Height;
            }
            set
            {
                this.Height = value;
            }
        }
        #endregion
    }
}

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DistributionPortal
{
    /// <summary>
    /// A replacement for System.Windows.Forms.LinkLabel. 
    /// </summary>
    /// <remarks>
    /// Performance Optimizations: 
    /// 1. AutoSize is now false by default (to behave like StdLinkLabel). 
    ///    Results: Huge performance enhancement when instantiating this control. This 
    ///    had previously been a bottleneck. Speeds instantiation of long forms. 
    ///    This was caused by a lot of (expensive) text measuring that went on. 
    /// 
    /// Functional changes to better match StdLinkLabel: 
    /// 1. SpaceClicksLink is set to true by default. 
    ///    OnKeyUp never raises OnLinkClicked now. 
    /// 2. DisabledLinkColor - fixed so can be serialized (making it not-null by default, 
    ///    causing tons of serialization bugs) and updated to set UseEnabledBaseProperty to false. 
    /// 3. Added AlwaysShowFocusCues so we can control focus cue on the label (to mimic standard 
    ///    line behavior)
    /// 4. Text can only be set to a non-null/empty string. 
    /// 5. MouseOverLink (protected) now only updates on MouseMove. StdLinkLabel no 
    ///    longer invalidates anytime Cursor changes. 
    /// 6. Enabled property (and UseEnabledBaseProperty) - completely changed. 
    ///    Enabled now just passes through to the base. UseEnabledBaseProperty 
    ///    injects behavior only neccessary to simulate what StdLinkLabel did 
    ///    when 'Enabled' is true (and did the overloaded design-erred, attempt
    ///    to properly implement the IsEnabled/Disabled features in the override). 
    /// 7. Overrode OnAutoSizeChanged to check if MouseOverLink should be set
    ///    just like on OnEnabledChanged
    /// 8. Fixed MouseDown to properly update Cursor (to match StdLinkLabel).
    /// 9. Larger change - Added 'TabStop' Property so TabStop will always be false 
    ///    when not enabled. For some reason TabStop needed to be false when not enabled
    ///    so we don't find ourselves set to TabStop = true when not enabled. I think
    ///    this is because when we flip Enabled to 'false' we set TabStop = false, but
    ///    eventually the control will set TabStop back to true when the control is
    ///    de-selected.
    /// </remarks>
    public class LfLinkLabel : LinkLabel
    {
        #region Members
        /// <summary>
        /// The TabStop the user asked for. It is reapplied whenever the base changes TabStop on its
        /// own.
        /// </summary>
        private bool tabStop;
        private bool spaceClicksLink = true;
        /// <summary>
        /// Only read when UseEnabledBaseProperty is false.
        /// </summary>
        private bool enabled = true; // User defined, or based on 'EnabledCore' of base class
        private bool mouseOverLink = false;
        private bool useEnabledBaseProperty = true;
        /// <summary>
        /// Saved link appearance, restored when the custom Enabled goes back to true.
        /// </summary>
        private System.Drawing.Color previousLinkColor = Color.Empty;
        private System.Drawing.Color previousActiveColor = Color.Empty;
        private System.Drawing.Color previousVisitedColor = Color.Empty;
        private LinkBehavior previousLinkBehavior;	// Holds the current link behavior.
        #endregion

        /// <summary> 
        /// Construct a new instance of the LfLinkLabel.
        /// </summary>
        public LfLinkLabel()
            : base()
        {
            // AutoSize off avoids text measuring during construction, per note 1.
            this.AutoSize = false;

            // Store the link behavior to use for when a Link has focus or the Mouse is hovering over it.
            previousLinkBehavior = LinkBehavior; // Store for enabled support
        }

        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether the user can give the focus to this control using the TAB key.
        /// </summary>
        [Category("Behavior")]
        public new bool TabStop
        {
            get
            {
                return base.TabStop;
            }
            // Writing base.TabStop raises OnTabStopChanged, which writes the same value again. No
            // further change event follows, so the loop ends.
            set
            {
                tabStop = value; // We preserve the user-defined value in 'tabStop'
                base.TabStop = this.tabStop;
            }
        }

        /// <summary>
        /// Determines whether to use the user-defined 'Enabled' property, or to use
        /// the 'base' Enabled property. 
        /// </summary>
        /// <remarks>
        /// We override Enabled to match the behavior of the Standard Windows
        /// LinkLabel, since LinkLabel does't override EnabledCore (and screws it up). 
        /// </remarks>
        [Category("Behavior")]
        [DefaultValue(true)]
        public new bool Enabled
        {
            get
            {
                // If setting base.Enabled manually, we go right to the base
                // otherwise we'll get into a recursive, infinite loop!
                return UseEnabledBaseProperty ? base.Enabled : this.enabled;
            }

            // In custom mode the base control stays enabled, so mouse and key input still arrive.
            // PerformClick and OnLinkClicked check this Enabled to block clicks.
            set
            {
                if (UseEnabledBaseProperty)
                {
                    base.Enabled = value;
                }
                else
                {
                    // The custom flag starts as true, so the first change is always a disable, and
                    // the colours are stored before any restore reads them.
                    if (enabled != value)
                    {
                        enabled = value;

                        if (value)
                        {
                            // Restore links
                            this.LinkColor = previousLinkColor;
                            this.ActiveLinkColor = previousActiveColor;
                            this.VisitedLinkColor = previousVisitedColor;
                            this.LinkBehavior = previousLinkBehavior;

                        }
                        else
                        {
                            // Store links
                            previousLinkColor = LinkColor;
                            previousActiveColor = ActiveLinkColor;
                            previousVisitedColor = VisitedLinkColor;
                            // Colours must be saved before being overwritten below, or re-enabling
                            // would restore the disabled colour.
                            previousLinkBehavior = LinkBehavior;

                            this.LinkBehavior = LinkBehavior.NeverUnderline;
                            this.LinkColor = DisabledLinkColor;
                            this.ActiveLinkColor = DisabledLinkColor;
                            this.VisitedLinkColor = DisabledLinkColor;
                        }

                        // Raise base class event. 
                        this.OnEnabledChanged(EventArgs.Empty);

                    }
                }

                // Trick on TabStop, per #9 in the class comments
                TabStop = this.tabStop;
            }
        }

        /// <summary>
        /// By default we match behavior with SpaceClicksLink = true instead of base = false. 
        /// </summary>
        [DefaultValue(true)]
        public bool SpaceClicksLink
        {
            get
            {
                return this.spaceClicksLink;
            }
            set
            {
                if (spaceClicksLink != value)
                {
                    spaceClicksLink = value;

                    // At design time TabStop follows SpaceClicksLink.
                    if (this.DesignMode)
                    {
                        this.TabStop = spaceClicksLink;
                    }

                }
            }
        }

        /// <summary>
        /// Fake property to match API. 
        /// </summary>
        public bool UseSystemPainting
        {
            get
            {
                return true;
            }
            set
            {
                // ignore
            }
        }

        /// <summary> 
        /// Fake property to match API. Always returns true.
        /// </summary> 
        public bool LookStupidLikeStandardLinkLabel
        {
            get
            {
                return true;
            }
            set { }
        }

        /// <summary> 
        /// Fix this.DisabledLinkColor (since it's broken in StdLinkLabel)
        /// </summary> 
        public new Color DisabledLinkColor
        {
            get
            {
                return base.DisabledLinkColor;
            }
            // Any real change switches the control to custom Enabled mode. Nothing in this class
            // switches it back.
            set
            {
                if (base.DisabledLinkColor != value)
                {
                    base.DisabledLinkColor = value;
                    this.UseEnabledBaseProperty = false;
                }
            }
        }

        /// <summary>
        /// LfLinkLabel can be composed in several "Focus Cue" ways. The standard
        /// behavior does not show the focus cue unless the window is one that currently
        /// has primary focus. This allows sub-forms that have LfLinkLabels on them to gain
        /// focus while they still deliver focus cues. 
        /// </summary>
        [DefaultValue(false)]
        public bool AlwaysShowFocusCues { get; set; }

        /// <summary>
        /// A string can't be set to a null/empty state of LfLinkLabel. 
        /// </summary>
        public override string Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                // Null or empty values are dropped silently, and the previous text stays.
                if (!String.IsNullOrEmpty(value))
                {
                    base.Text = value;
                }
            }
        }

        /// <summary>
        /// Used to track whether or not the mouse is over a link. Updated when this
        /// control gets a MouseMove message (per #6 in class comments). 
        /// </summary>
        protected bool MouseOverLink
        {
            get
            {
                return this.mouseOverLink;
            }
            set
            {
                // The cursor is only recomputed when the hover state actually flips.
                if (this.mouseOverLink != value)
                {
                    this.mouseOverLink = value;
                    this.UpdateCursor();
                }
            }
        }

        #region Extensions to support (Added after 8.0):
        /// <summary>
        /// Returns true if ShowFocusCues (default/primary behavior) or
        /// this.AlwaysShowFocusCues are true. 
        /// </summary>
        protected override bool ShowFocusCues
        {
            get
            {
                return base.ShowFocusCues || this.AlwaysShowFocusCues;
            }
        }
        #endregion

        /// <summary>
        /// Determines whether we use the StdLinkLabel true/false value of 'Enabled' property
        /// (and these underlying members), or whether we read/write to the overloaded value 'Enabled'
        /// which we're waiting to assign minimal changes to 'this' to the base. Default = true, but 
        /// we set it to false in 'DisabledLinkColor' setter. 
        /// </summary>
        [DefaultValue(true)]
        private bool UseEnabledBaseProperty
        {
            get
            {
                return this.useEnabledBaseProperty;
            }
            // The field is set before Enabled is touched, so the Enabled setter below takes the
            // custom path. It copies the current state into the custom flag, then the base is
            // forced on.
            set
            {
                if (this.useEnabledBaseProperty != value)
                {
                    this.useEnabledBaseProperty = value;

                    if (this.useEnabledBaseProperty)
                    {
                        base.Enabled = Enabled;
                    }
                    else
                    {
                        Enabled = base.Enabled;
                        base.Enabled = true;
                    }
                }
            }
        }
        #endregion

        #region Additions to Support 
        /// <summary>
        /// Raises the LinkClicked if the LfLinkLabel is enabled
        /// </summary>
        public void PerformClick()
        {
            // Uses Links[0], so at least one link must exist.
            if (this.Enabled)
            {
                this.OnLinkClicked(new LinkLabelLinkClickedEventArgs(this.Links[0]));
            }
        }
        #endregion

        #region Protected Interface
        #region Control Events
        protected override void OnAutoSizeChanged(EventArgs e)
        {
            base.OnAutoSizeChanged(e);

            // With AutoSize on, the whole control acts as the link (see UpdateCursor), so hover
            // tracking is only needed when it is off.
            if (!this.AutoSize)
            {
                // per #6 in class comments. 
                Point pt = PointToClient(Control.MousePosition);
                MouseOverLink = PointInLink(pt.X, pt.Y) != null;
            }
            UpdateCursor();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);

            if (!this.AutoSize)
            {
                // per #6 in class comments. 
                Point pt = this.PointToClient(Control.MousePosition);
                this.MouseOverLink = this.PointInLink(pt.X, pt.Y) != null;
            }
            this.UpdateCursor();
        }

        /// <summary>
        /// Tied to TabStop property, per #9 Above. 
        /// </summary>
        protected override void OnTabStopChanged(EventArgs e)
        {
            base.OnTabStopChanged(e);
            this.TabStop = this.tabStop;
        }

        /// <summary>
        /// Update cursor on MouseDown (per StdLinkLabel)
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Applies the cursor immediately rather than on the next mouse move.
            Cursor.Current = this.Cursor; // Per StdLinkLabel implementation. 
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!this.AutoSize)
            {
                // The image area counts as part of the link.
                MouseOverLink = PointInLink(e.X, e.Y) != null ||
                    (this.Image != null && ImageBounds.Contains(e.Location));
            }
            UpdateCursor();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            MouseOverLink = false;
        }

        /// <summary>
        /// Add SpaceClicksLink behavior back in. We do nothing on OnKeyUp. 
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (this.SpaceClicksLink && (keyData == Keys.Space))
            {
                this.PerformClick();
                // Returning true consumes Space so the base does not also act on it.
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Add back image-link behavior. 
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A click on the image raises the first link's click and bypasses the base.
            if ((this.Image != null) && this.ImageBounds.Contains(e.Location))
            {
                OnLinkClicked(new LinkLabelLinkClickedEventArgs(Links[0]));
            }
            else
            {
                base.OnMouseUp(e);
            }
        }

        /// <summary>
        /// Checks to see if control is enabled before performing the link, when 
        /// calleddirectly by users (i.e. not sent back as an event)
        /// </summary>
        protected override void OnLinkClicked(LinkLabelLinkClickedEventArgs e)
        {
            // Blocks clicks while disabled in custom mode, where the base control is still
            // enabled.
            if (this.Enabled)
            {
                base.OnLinkClicked(e);
            }
        }
        #endregion
        #endregion

        #region Private Interface
        #region Helpers
        /// <summary>
        /// Updates the cursor when AutoSize changes, mouse is hovered over, no longer hovered, or 
        /// the Enabled state has changed (as applicable). 
        /// </summary>
        private void UpdateCursor()
        {
            // AutoSize: hand cursor anywhere while enabled. Otherwise only over a link.
            if (this.AutoSize)
            {
                this.Cursor = this.Enabled ? Cursors.Hand : Cursors.Default;
            }
            else
            {
                this.Cursor = this.Enabled && MouseOverLink ? Cursors.Hand : Cursors.Default;
            }

            Cursor.Current = this.Cursor; // From StdLinkLabel. Linkcursor checks. 
        }
        #endregion
        #endregion

        private Rectangle ImageBounds
        {
            get
            {
                // Computed against the full control size and ImageAlign, matching where the image
                // is drawn.
                return this.CalcImageRenderBounds(Image, new Rectangle(Point.Empty, this.Size), this.ImageAlign);
            }
        }
    }
}

namespace RalsaVia.UI
{
    partial class PortalRequiresUpdateControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.PortalVersionOutdateLabel = new System.Windows.Forms.Label();
            this.ProductVersionLabel = new System.Windows.Forms.Label();
            this.ButtonLayout = new System.Windows.Forms.FlowLayoutPanel();
            this.UpdateButton = new System.Windows.Forms.Button();
            this.ExitButton = new System.Windows.Forms.Button();
            this.ButtonLayout.SuspendLayout();
            this.SuspendLayout();
            // 
            // PortalVersionOutdateLabel
            // 
            this.PortalVersionOutdateLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.PortalVersionOutdateLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PortalVersionOutdateLabel.Location = new System.Drawing.Point(78, 157);
            this.PortalVersionOutdateLabel.Name = "PortalVersionOutdateLabel";
            this.PortalVersionOutdateLabel.Size = new System.Drawing.Size(800, 29);
            this.PortalVersionOutdateLabel.TabIndex = 0;
            this.PortalVersionOutdateLabel.Text = "The version of RalsaVia is outdated. Please install the latest version.";
            this.PortalVersionOutdateLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ProductVersionLabel
            // 
            this.ProductVersionLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.ProductVersionLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ProductVersionLabel.Location = new System.Drawing.Point(78, 196);
            this.ProductVersionLabel.Name = "ProductVersionLabel";
            this.ProductVersionLabel.Size = new System.Drawing.Size(800, 26);
            this.ProductVersionLabel.TabIndex = 1;
            this.ProductVersionLabel.Text = "Installed Version: 1.0.0.0    Detected Version: 1.0.0.1";
            this.ProductVersionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ButtonLayout
            // 
            this.ButtonLayout.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.ButtonLayout.AutoSize = true;
            this.ButtonLayout.Controls.Add(this.UpdateButton);
            this.ButtonLayout.Controls.Add(this.ExitButton);
            this.ButtonLayout.Location = new System.Drawing.Point(235, 275);
            this.ButtonLayout.Name = "ButtonLayout";
            this.ButtonLayout.Size = new System.Drawing.Size(485, 48);
            this.ButtonLayout.TabIndex = 2;
            // 
            // UpdateButton
            // 
            this.UpdateButton.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.UpdateButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.UpdateButton.Location = new System.Drawing.Point(3, 3);
            this.UpdateButton.Name = "UpdateButton";
            this.UpdateButton.Padding = new System.Windows.Forms.Padding(5);
            this.UpdateButton.Size = new System.Drawing.Size(230, 40);
            this.UpdateButton.TabIndex = 0;
            this.UpdateButton.Text = "Update RalsaVia";
            this.UpdateButton.UseVisualStyleBackColor = true;
            this.UpdateButton.Click += new System.EventHandler(this.UpdateButton_Click);
            this.UpdateButton.MouseEnter += new System.EventHandler(this.Button_MouseEnter);
            this.UpdateButton.MouseLeave += new System.EventHandler(this.Button_MouseLeave);
            // 
            // ExitButton
            // 
            this.ExitButton.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.ExitButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ExitButton.Location = new System.Drawing.Point(252, 3);
            this.ExitButton.Margin = new System.Windows.Forms.Padding(16, 3, 3, 3);
            this.ExitButton.Name = "ExitButton";
            this.ExitButton.Padding = new System.Windows.Forms.Padding(5);
            this.ExitButton.Size = new System.Drawing.Size(230, 40);
            this.ExitButton.TabIndex = 1;
            this.ExitButton.Text = "Exit RalsaVia";
            this.ExitButton.UseVisualStyleBackColor = true;
            this.ExitButton.Click += new System.EventHandler(this.ExitButton_Click);
            this.ExitButton.MouseEnter += new System.EventHandler(this.Button_MouseEnter);
            this.ExitButton.MouseLeave += new System.EventHandler(this.Button_MouseLeave);
            // 
            // PortalRequiresUpdateControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ButtonLayout);
            this.Controls.Add(this.ProductVersionLabel);
            this.Controls.Add(this.PortalVersionOutdateLabel);
            this.Name = "PortalRequiresUpdateControl";
            this.Size = new System.Drawing.Size(957, 510);
            this.ButtonLayout.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label PortalVersionOutdateLabel;
        private System.Windows.Forms.Label ProductVersionLabel;
        private System.Windows.Forms.FlowLayoutPanel ButtonLayout;
        private System.Windows.Forms.Button UpdateButton;
        private System.Windows.Forms.Button ExitButton;
    }
}

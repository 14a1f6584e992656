using System;
using System.Windows.Forms;

namespace DistributionPortal
{
    public partial class ChooseEnvironmentDialog : Form
    {
        private System.ComponentModel.IContainer components;

        private Button Development;
        private Button Staging;
        private Button Production;
        private Label label1;
        private string env = string.Empty;

        public ChooseEnvironmentDialog()
        {
            InitializeComponent();
        }

        private void Development_Click(object sender, EventArgs e)
        {
            env = "-dev";
            CloseDialog();
        }

        private void Staging_Click(object sender, EventArgs e)
        {
            env = "-staging";
            CloseDialog();
        }

        private void Production_Click(object sender, EventArgs e)
        {
            env = "-prod";
            CloseDialog();
        }

        private void CloseDialog()
        {
            Close();
        }

        public string GetEnv()
        {
            return env;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowIcon = false;
            this.Development = new System.Windows.Forms.Button();
            this.Staging = new System.Windows.Forms.Button();
            this.Production = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Development
            // 
            this.Development.Location = new System.Drawing.Point(40, 114);
            this.Development.Name = "Development";
            this.Development.Size = new System.Drawing.Size(81, 23);
            this.Development.TabIndex = 0;
            this.Development.Text = "Development";
            this.Development.UseVisualStyleBackColor = true;
            this.Development.Click += new System.EventHandler(this.Development_Click);
            // 
            // Staging
            // 
            this.Staging.Location = new System.Drawing.Point(219, 114);
            this.Staging.Name = "Staging";
            this.Staging.Size = new System.Drawing.Size(81, 23);
            this.Staging.TabIndex = 1;
            this.Staging.Text = "Staging";
            this.Staging.UseVisualStyleBackColor = true;
            this.Staging.Click += new System.EventHandler(this.Staging_Click);
            // 
            // Production
            // 
            this.Production.Location = new System.Drawing.Point(403, 114);
            this.Production.Name = "Production";
            this.Production.Size = new System.Drawing.Size(81, 23);
            this.Production.TabIndex = 2;
            this.Production.Text = "Production";
            this.Production.UseVisualStyleBackColor = true;
            this.Production.Click += new System.EventHandler(this.Production_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(173, 43);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(150, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Choose an environment below";
            // 
            // Dialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(533, 179);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Production);
            this.Controls.Add(this.Staging);
            this.Controls.Add(this.Development);
            this.Name = "Dialog";
            this.Text = "Dialog";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

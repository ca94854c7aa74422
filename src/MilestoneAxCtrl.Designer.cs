namespace MilestoneNetAx
{
    partial class MilestoneAxCtrl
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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.videoPanel = new System.Windows.Forms.Panel();
            this._panelPlaybk = new System.Windows.Forms.Panel();
            this.lblStatus = new System.Windows.Forms.Label();
            this.videoPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // videoPanel
            // 
            this.videoPanel.Controls.Add(this._panelPlaybk);
            this.videoPanel.Controls.Add(this.lblStatus);
            this.videoPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.videoPanel.Location = new System.Drawing.Point(0, 0);
            this.videoPanel.Name = "videoPanel";
            this.videoPanel.Size = new System.Drawing.Size(308, 180);
            this.videoPanel.TabIndex = 0;
            // 
            // _panelPlaybk
            // 
            this._panelPlaybk.BackColor = System.Drawing.SystemColors.Highlight;
            this._panelPlaybk.Location = new System.Drawing.Point(0, 170);
            this._panelPlaybk.Name = "_panelPlaybk";
            this._panelPlaybk.Size = new System.Drawing.Size(308, 10);
            this._panelPlaybk.TabIndex = 1;
            this._panelPlaybk.Visible = false;
            // 
            // lblStatus
            // 
            this.lblStatus.AllowDrop = true;
            this.lblStatus.BackColor = System.Drawing.Color.Black;
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblStatus.Font = new System.Drawing.Font("Consolas", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.ForeColor = System.Drawing.Color.Red;
            this.lblStatus.Location = new System.Drawing.Point(0, 0);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(308, 180);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "Camera is offline";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblStatus.Visible = false;
            // 
            // MilestoneAxCtrl
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.videoPanel);
            this.Name = "MilestoneAxCtrl";
            this.Size = new System.Drawing.Size(308, 180);
            this.videoPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel videoPanel;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Panel _panelPlaybk;
    }
}

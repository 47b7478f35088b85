using System.Windows.Forms;
namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
	partial class FormProgressBox
	{
        private global::System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

		private void InitializeComponent()
		{
			global::System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(FormProgressBox));
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.lblWait = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
			// 
			// progressBar
			//
			resources.ApplyResources(this.progressBar, "progressBar");
			this.progressBar.BackColor = global::System.Drawing.Color.White;
			this.progressBar.Cursor = global::System.Windows.Forms.Cursors.AppStarting;
            this.progressBar.ForeColor = global::System.Drawing.Color.GreenYellow;
            this.progressBar.MarqueeAnimationSpeed = 50;
			this.progressBar.Name = "progressBar";
			this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			// 
			// lblWait
			// 
            resources.ApplyResources(this.lblWait, "lblWait");
			this.lblWait.AutoEllipsis = true;
			this.lblWait.Name = "lblWait";
			// 
            // btnCancel
			//
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new global::System.EventHandler(this.btnCancel_Click);
			// 
			// FormProgressBox
			// 
            resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ControlBox = false;
            this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.lblWait);
			this.Controls.Add(this.progressBar);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormProgressBox";
			this.SizeGripStyle = SizeGripStyle.Hide;
            this.Load += new System.EventHandler(this.FormProgressBox_Load);
            this.ResumeLayout(false);

		}
        private ProgressBar progressBar;
        private Label lblWait;
        private Button btnCancel;
	}
}

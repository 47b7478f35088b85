namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    partial class FormConfig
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormConfig));
            this.groupServiceStatus = new System.Windows.Forms.GroupBox();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.cbLogInformationEvents = new System.Windows.Forms.CheckBox();
            this.lblStartupTypeDisabled = new System.Windows.Forms.Label();
            this.lblPort = new System.Windows.Forms.Label();
            this.lblServiceStartupType = new System.Windows.Forms.Label();
            this.cmbStartupType = new System.Windows.Forms.ComboBox();
            this.btnStartService = new System.Windows.Forms.Button();
            this.lblCurrentTime = new System.Windows.Forms.Label();
            this.lblLastSyncTime = new System.Windows.Forms.Label();
            this.lblServiceStatus = new System.Windows.Forms.Label();
            this.lblCurrentTimeLabel = new System.Windows.Forms.Label();
            this.lblLastSyncTimeLabel = new System.Windows.Forms.Label();
            this.lblServiceStatusLabel = new System.Windows.Forms.Label();
            this.timerUpdateStatus = new System.Windows.Forms.Timer(this.components);
            this.helpLink = new System.Windows.Forms.LinkLabel();
            this.groupClientConfig = new System.Windows.Forms.GroupBox();
            this.txtPollTime = new System.Windows.Forms.TextBox();
            this.cbEnableTimeClient = new System.Windows.Forms.CheckBox();
            this.btnMoveDown = new System.Windows.Forms.Button();
            this.btnMoveUp = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.listTimeSources = new Torleren.PelnoVik.TimeSynchronization.Configuration.DoubleBufferedListView();
            this.columnHeaderComputerName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderCurrentTime = new System.Windows.Forms.ColumnHeader();
            this.lblSyncWithFirstLabel = new System.Windows.Forms.Label();
            this.btnSyncNow = new System.Windows.Forms.Button();
            this.lblHoursLabel = new System.Windows.Forms.Label();
            this.lblSyncEveryLabel = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnApply = new System.Windows.Forms.Button();
            this.groupServiceStatus.SuspendLayout();
            this.groupClientConfig.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupServiceStatus
            // 
            this.groupServiceStatus.AccessibleDescription = null;
            this.groupServiceStatus.AccessibleName = null;
            resources.ApplyResources(this.groupServiceStatus, "groupServiceStatus");
            this.groupServiceStatus.BackgroundImage = null;
            this.groupServiceStatus.Controls.Add(this.txtPort);
            this.groupServiceStatus.Controls.Add(this.cbLogInformationEvents);
            this.groupServiceStatus.Controls.Add(this.lblStartupTypeDisabled);
            this.groupServiceStatus.Controls.Add(this.lblPort);
            this.groupServiceStatus.Controls.Add(this.lblServiceStartupType);
            this.groupServiceStatus.Controls.Add(this.cmbStartupType);
            this.groupServiceStatus.Controls.Add(this.btnStartService);
            this.groupServiceStatus.Controls.Add(this.lblCurrentTime);
            this.groupServiceStatus.Controls.Add(this.lblLastSyncTime);
            this.groupServiceStatus.Controls.Add(this.lblServiceStatus);
            this.groupServiceStatus.Controls.Add(this.lblCurrentTimeLabel);
            this.groupServiceStatus.Controls.Add(this.lblLastSyncTimeLabel);
            this.groupServiceStatus.Controls.Add(this.lblServiceStatusLabel);
            this.groupServiceStatus.Font = null;
            this.groupServiceStatus.Name = "groupServiceStatus";
            this.groupServiceStatus.TabStop = false;
            // 
            // txtPort
            // 
            this.txtPort.AccessibleDescription = null;
            this.txtPort.AccessibleName = null;
            resources.ApplyResources(this.txtPort, "txtPort");
            this.txtPort.BackgroundImage = null;
            this.txtPort.Font = null;
            this.txtPort.Name = "txtPort";
            this.txtPort.TextChanged += new System.EventHandler(this.txtPort_TextChanged);
            // 
            // cbLogInformationEvents
            // 
            this.cbLogInformationEvents.AccessibleDescription = null;
            this.cbLogInformationEvents.AccessibleName = null;
            resources.ApplyResources(this.cbLogInformationEvents, "cbLogInformationEvents");
            this.cbLogInformationEvents.BackgroundImage = null;
            this.cbLogInformationEvents.Font = null;
            this.cbLogInformationEvents.Name = "cbLogInformationEvents";
            this.cbLogInformationEvents.UseVisualStyleBackColor = true;
            this.cbLogInformationEvents.CheckedChanged += new System.EventHandler(this.cbLogInformationEvents_CheckedChanged);
            // 
            // lblStartupTypeDisabled
            // 
            this.lblStartupTypeDisabled.AccessibleDescription = null;
            this.lblStartupTypeDisabled.AccessibleName = null;
            resources.ApplyResources(this.lblStartupTypeDisabled, "lblStartupTypeDisabled");
            this.lblStartupTypeDisabled.Name = "lblStartupTypeDisabled";
            // 
            // lblPort
            // 
            this.lblPort.AccessibleDescription = null;
            this.lblPort.AccessibleName = null;
            resources.ApplyResources(this.lblPort, "lblPort");
            this.lblPort.Font = null;
            this.lblPort.Name = "lblPort";
            // 
            // lblServiceStartupType
            // 
            this.lblServiceStartupType.AccessibleDescription = null;
            this.lblServiceStartupType.AccessibleName = null;
            resources.ApplyResources(this.lblServiceStartupType, "lblServiceStartupType");
            this.lblServiceStartupType.Font = null;
            this.lblServiceStartupType.Name = "lblServiceStartupType";
            // 
            // cmbStartupType
            // 
            this.cmbStartupType.AccessibleDescription = null;
            this.cmbStartupType.AccessibleName = null;
            resources.ApplyResources(this.cmbStartupType, "cmbStartupType");
            this.cmbStartupType.BackgroundImage = null;
            this.cmbStartupType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbStartupType.Font = null;
            this.cmbStartupType.FormattingEnabled = true;
            this.cmbStartupType.Name = "cmbStartupType";
            this.cmbStartupType.SelectedIndexChanged += new System.EventHandler(this.cmbStartupType_SelectedIndexChanged);
            // 
            // btnStartService
            // 
            this.btnStartService.AccessibleDescription = null;
            this.btnStartService.AccessibleName = null;
            resources.ApplyResources(this.btnStartService, "btnStartService");
            this.btnStartService.BackgroundImage = null;
            this.btnStartService.Font = null;
            this.btnStartService.Name = "btnStartService";
            this.btnStartService.UseVisualStyleBackColor = true;
            this.btnStartService.Click += new System.EventHandler(this.btnStartService_Click);
            // 
            // lblCurrentTime
            // 
            this.lblCurrentTime.AccessibleDescription = null;
            this.lblCurrentTime.AccessibleName = null;
            resources.ApplyResources(this.lblCurrentTime, "lblCurrentTime");
            this.lblCurrentTime.Font = null;
            this.lblCurrentTime.Name = "lblCurrentTime";
            // 
            // lblLastSyncTime
            // 
            this.lblLastSyncTime.AccessibleDescription = null;
            this.lblLastSyncTime.AccessibleName = null;
            resources.ApplyResources(this.lblLastSyncTime, "lblLastSyncTime");
            this.lblLastSyncTime.Font = null;
            this.lblLastSyncTime.Name = "lblLastSyncTime";
            // 
            // lblServiceStatus
            // 
            this.lblServiceStatus.AccessibleDescription = null;
            this.lblServiceStatus.AccessibleName = null;
            resources.ApplyResources(this.lblServiceStatus, "lblServiceStatus");
            this.lblServiceStatus.Name = "lblServiceStatus";
            // 
            // lblCurrentTimeLabel
            // 
            this.lblCurrentTimeLabel.AccessibleDescription = null;
            this.lblCurrentTimeLabel.AccessibleName = null;
            resources.ApplyResources(this.lblCurrentTimeLabel, "lblCurrentTimeLabel");
            this.lblCurrentTimeLabel.Font = null;
            this.lblCurrentTimeLabel.Name = "lblCurrentTimeLabel";
            // 
            // lblLastSyncTimeLabel
            // 
            this.lblLastSyncTimeLabel.AccessibleDescription = null;
            this.lblLastSyncTimeLabel.AccessibleName = null;
            resources.ApplyResources(this.lblLastSyncTimeLabel, "lblLastSyncTimeLabel");
            this.lblLastSyncTimeLabel.Font = null;
            this.lblLastSyncTimeLabel.Name = "lblLastSyncTimeLabel";
            // 
            // lblServiceStatusLabel
            // 
            this.lblServiceStatusLabel.AccessibleDescription = null;
            this.lblServiceStatusLabel.AccessibleName = null;
            resources.ApplyResources(this.lblServiceStatusLabel, "lblServiceStatusLabel");
            this.lblServiceStatusLabel.Font = null;
            this.lblServiceStatusLabel.Name = "lblServiceStatusLabel";
            // 
            // timerUpdateStatus
            // 
            this.timerUpdateStatus.Enabled = true;
            this.timerUpdateStatus.Interval = 1000;
            this.timerUpdateStatus.Tick += new System.EventHandler(this.timerUpdateStatus_Tick);
            // 
            // helpLink
            // 
            this.helpLink.AccessibleDescription = null;
            this.helpLink.AccessibleName = null;
            resources.ApplyResources(this.helpLink, "helpLink");
            this.helpLink.Font = null;
            this.helpLink.Name = "helpLink";
            this.helpLink.TabStop = true;
            this.helpLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.helpLink_LinkClicked);
            // 
            // groupClientConfig
            // 
            this.groupClientConfig.AccessibleDescription = null;
            this.groupClientConfig.AccessibleName = null;
            resources.ApplyResources(this.groupClientConfig, "groupClientConfig");
            this.groupClientConfig.BackgroundImage = null;
            this.groupClientConfig.Controls.Add(this.txtPollTime);
            this.groupClientConfig.Controls.Add(this.cbEnableTimeClient);
            this.groupClientConfig.Controls.Add(this.btnMoveDown);
            this.groupClientConfig.Controls.Add(this.btnMoveUp);
            this.groupClientConfig.Controls.Add(this.btnRemove);
            this.groupClientConfig.Controls.Add(this.btnAdd);
            this.groupClientConfig.Controls.Add(this.listTimeSources);
            this.groupClientConfig.Controls.Add(this.lblSyncWithFirstLabel);
            this.groupClientConfig.Controls.Add(this.btnSyncNow);
            this.groupClientConfig.Controls.Add(this.lblHoursLabel);
            this.groupClientConfig.Controls.Add(this.lblSyncEveryLabel);
            this.groupClientConfig.Font = null;
            this.groupClientConfig.Name = "groupClientConfig";
            this.groupClientConfig.TabStop = false;
            // 
            // txtPollTime
            // 
            this.txtPollTime.AccessibleDescription = null;
            this.txtPollTime.AccessibleName = null;
            resources.ApplyResources(this.txtPollTime, "txtPollTime");
            this.txtPollTime.BackgroundImage = null;
            this.txtPollTime.Font = null;
            this.txtPollTime.Name = "txtPollTime";
            this.txtPollTime.TextChanged += new System.EventHandler(this.txtPollTime_TextChanged);
            // 
            // cbEnableTimeClient
            // 
            this.cbEnableTimeClient.AccessibleDescription = null;
            this.cbEnableTimeClient.AccessibleName = null;
            resources.ApplyResources(this.cbEnableTimeClient, "cbEnableTimeClient");
            this.cbEnableTimeClient.BackgroundImage = null;
            this.cbEnableTimeClient.Font = null;
            this.cbEnableTimeClient.Name = "cbEnableTimeClient";
            this.cbEnableTimeClient.UseVisualStyleBackColor = true;
            this.cbEnableTimeClient.CheckedChanged += new System.EventHandler(this.cbEnableTimeClient_CheckedChanged);
            // 
            // btnMoveDown
            // 
            this.btnMoveDown.AccessibleDescription = null;
            this.btnMoveDown.AccessibleName = null;
            resources.ApplyResources(this.btnMoveDown, "btnMoveDown");
            this.btnMoveDown.BackgroundImage = null;
            this.btnMoveDown.Font = null;
            this.btnMoveDown.Image = global::Torleren.PelnoVik.TimeSynchronization.Configuration.Properties.Resources.downarrow;
            this.btnMoveDown.Name = "btnMoveDown";
            this.btnMoveDown.UseVisualStyleBackColor = true;
            this.btnMoveDown.Click += new System.EventHandler(this.btnMoveDown_Click);
            // 
            // btnMoveUp
            // 
            this.btnMoveUp.AccessibleDescription = null;
            this.btnMoveUp.AccessibleName = null;
            resources.ApplyResources(this.btnMoveUp, "btnMoveUp");
            this.btnMoveUp.BackgroundImage = null;
            this.btnMoveUp.Font = null;
            this.btnMoveUp.Image = global::Torleren.PelnoVik.TimeSynchronization.Configuration.Properties.Resources.uparrow;
            this.btnMoveUp.Name = "btnMoveUp";
            this.btnMoveUp.UseVisualStyleBackColor = true;
            this.btnMoveUp.Click += new System.EventHandler(this.btnMoveUp_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.AccessibleDescription = null;
            this.btnRemove.AccessibleName = null;
            resources.ApplyResources(this.btnRemove, "btnRemove");
            this.btnRemove.BackgroundImage = null;
            this.btnRemove.Font = null;
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnAdd
            // 
            this.btnAdd.AccessibleDescription = null;
            this.btnAdd.AccessibleName = null;
            resources.ApplyResources(this.btnAdd, "btnAdd");
            this.btnAdd.BackgroundImage = null;
            this.btnAdd.Font = null;
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // listTimeSources
            // 
            this.listTimeSources.AccessibleDescription = null;
            this.listTimeSources.AccessibleName = null;
            resources.ApplyResources(this.listTimeSources, "listTimeSources");
            this.listTimeSources.BackColor = System.Drawing.SystemColors.Window;
            this.listTimeSources.BackgroundImage = null;
            this.listTimeSources.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderComputerName,
            this.columnHeaderCurrentTime});
            this.listTimeSources.FullRowSelect = true;
            this.listTimeSources.GridLines = true;
            this.listTimeSources.HideSelection = false;
            this.listTimeSources.MultiSelect = false;
            this.listTimeSources.Name = "listTimeSources";
            this.listTimeSources.UseCompatibleStateImageBehavior = false;
            this.listTimeSources.View = System.Windows.Forms.View.Details;
            this.listTimeSources.SelectedIndexChanged += new System.EventHandler(this.listTimeSources_SelectedIndexChanged);
            // 
            // columnHeaderComputerName
            // 
            resources.ApplyResources(this.columnHeaderComputerName, "columnHeaderComputerName");
            // 
            // columnHeaderCurrentTime
            // 
            resources.ApplyResources(this.columnHeaderCurrentTime, "columnHeaderCurrentTime");
            // 
            // lblSyncWithFirstLabel
            // 
            this.lblSyncWithFirstLabel.AccessibleDescription = null;
            this.lblSyncWithFirstLabel.AccessibleName = null;
            resources.ApplyResources(this.lblSyncWithFirstLabel, "lblSyncWithFirstLabel");
            this.lblSyncWithFirstLabel.Font = null;
            this.lblSyncWithFirstLabel.Name = "lblSyncWithFirstLabel";
            // 
            // btnSyncNow
            // 
            this.btnSyncNow.AccessibleDescription = null;
            this.btnSyncNow.AccessibleName = null;
            resources.ApplyResources(this.btnSyncNow, "btnSyncNow");
            this.btnSyncNow.BackgroundImage = null;
            this.btnSyncNow.Font = null;
            this.btnSyncNow.Name = "btnSyncNow";
            this.btnSyncNow.UseVisualStyleBackColor = true;
            this.btnSyncNow.Click += new System.EventHandler(this.btnSyncNow_Click);
            // 
            // lblHoursLabel
            // 
            this.lblHoursLabel.AccessibleDescription = null;
            this.lblHoursLabel.AccessibleName = null;
            resources.ApplyResources(this.lblHoursLabel, "lblHoursLabel");
            this.lblHoursLabel.Font = null;
            this.lblHoursLabel.Name = "lblHoursLabel";
            // 
            // lblSyncEveryLabel
            // 
            this.lblSyncEveryLabel.AccessibleDescription = null;
            this.lblSyncEveryLabel.AccessibleName = null;
            resources.ApplyResources(this.lblSyncEveryLabel, "lblSyncEveryLabel");
            this.lblSyncEveryLabel.Font = null;
            this.lblSyncEveryLabel.Name = "lblSyncEveryLabel";
            // 
            // btnOK
            // 
            this.btnOK.AccessibleDescription = null;
            this.btnOK.AccessibleName = null;
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.BackgroundImage = null;
            this.btnOK.Font = null;
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.AccessibleDescription = null;
            this.btnCancel.AccessibleName = null;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.BackgroundImage = null;
            this.btnCancel.Font = null;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnApply
            // 
            this.btnApply.AccessibleDescription = null;
            this.btnApply.AccessibleName = null;
            resources.ApplyResources(this.btnApply, "btnApply");
            this.btnApply.BackgroundImage = null;
            this.btnApply.Font = null;
            this.btnApply.Name = "btnApply";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // FormConfig
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.Text = global::Torleren.PelnoVik.TimeSynchronization.Configuration.Properties.Strings.ApplicationTitle;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.helpLink);
            this.Controls.Add(this.groupClientConfig);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.groupServiceStatus);
            this.Name = "FormConfig";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Load += new System.EventHandler(this.FormConfig_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormConfig_FormClosing);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.FormConfig_HelpRequested);
            this.groupServiceStatus.ResumeLayout(false);
            this.groupServiceStatus.PerformLayout();
            this.groupClientConfig.ResumeLayout(false);
            this.groupClientConfig.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.GroupBox groupServiceStatus;
        private System.Windows.Forms.Label lblCurrentTimeLabel;
        private System.Windows.Forms.Label lblLastSyncTimeLabel;
        private System.Windows.Forms.Label lblServiceStatusLabel;
        private System.Windows.Forms.Label lblCurrentTime;
        private System.Windows.Forms.Label lblLastSyncTime;
        private System.Windows.Forms.Label lblServiceStatus;
        private System.Windows.Forms.Timer timerUpdateStatus;
        private System.Windows.Forms.Button btnStartService;
        private System.Windows.Forms.Label lblServiceStartupType;
        private System.Windows.Forms.ComboBox cmbStartupType;
        private System.Windows.Forms.Label lblStartupTypeDisabled;
        private System.Windows.Forms.CheckBox cbLogInformationEvents;
        private System.Windows.Forms.LinkLabel helpLink;
        private System.Windows.Forms.GroupBox groupClientConfig;
        private System.Windows.Forms.Button btnMoveDown;
        private System.Windows.Forms.Button btnMoveUp;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.Button btnAdd;
        private DoubleBufferedListView listTimeSources;
        private System.Windows.Forms.ColumnHeader columnHeaderComputerName;
        private System.Windows.Forms.ColumnHeader columnHeaderCurrentTime;
        private System.Windows.Forms.Label lblSyncWithFirstLabel;
        private System.Windows.Forms.Button btnSyncNow;
        private System.Windows.Forms.Label lblHoursLabel;
        private System.Windows.Forms.Label lblSyncEveryLabel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.CheckBox cbEnableTimeClient;
        private System.Windows.Forms.Button btnApply;
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.TextBox txtPollTime;

    }
}

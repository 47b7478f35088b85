/*
 * Shows a window listing the managed processes, one row each with CPU, process ID, name, type,
 * status and message, and a tray icon that brings the window back. InitializeListView builds the
 * rows from RuntimeManager.Instance.TorlerenProcesses, stores each process in its row's Tag and
 * subscribes to the process status events. Those events may arrive on other threads, so each
 * handler first re-posts itself to the UI thread and then finds its row by matching the
 * ProcessStatus reference. The startingAll and cancellingAll flags, together with the current
 * states, decide the all-processes button's text and enabled state, and when the window hides
 * itself. Closing only hides the window while any process is not Stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using System.Text;
using System.IO;
using Torleren.PelnoVik.RuntimeConfiguration;

namespace Torleren.PelnoVik.RuntimeManager
{
	public class UserInterface : System.Windows.Forms.Form
	{
		/// <summary>
		/// Resolved against the application's startup folder rather than the current directory;
		/// btnHelp_Click opens this file.
		/// </summary>
		private readonly string HelpFilePath = Path.Combine(Application.StartupPath, "RuntimeManager.chm");

		/// <summary>
		/// ListView whose only change is turning on DoubleBuffered, which is protected on Control
		/// and so can only be set from a subclass.
		/// </summary>
		private class BufferedListView : ListView
		{
			public BufferedListView()
			{
				//Enable Double Buffering for Flicker free performance.
				this.DoubleBuffered = true;
			}
		}

		/// <summary>
		/// Orders groups by header text with a culture-sensitive string.Compare.
		/// </summary>
		private class ListViewGroupHeaderSorter : IComparer<ListViewGroup>
		{
			public int Compare(ListViewGroup x, ListViewGroup y)
			{
				return string.Compare(x.Header, y.Header);
			}
		}

		/// <summary>
		/// Orders rows by the first column (CPU), then by the second (process ID), comparing both
		/// as text, so "10" sorts before "2".
		/// </summary>
		private class ListViewItemSorter : IComparer<ListViewItem>
		{
			public int Compare(ListViewItem x, ListViewItem y)
			{
				int result = 0;

				int cpuOrder = String.Compare(x.SubItems[0].Text, y.SubItems[0].Text);
				if (cpuOrder == 0)
				{
					result = String.Compare(x.SubItems[1].Text, y.SubItems[1].Text);
				}
				else
				{
					result = cpuOrder;
				}
				return result;
			}
		}
		/// <summary>
		/// Signatures match Initialize and InitializeListView so they can be passed to Invoke when
		/// called off the UI thread.
		/// </summary>
		delegate void InitializeDelegate(bool startProcesses);
		delegate void InitViewDelegate();

		/// <summary>
		/// Height allowed per group, plus one extra, when InitializeListView sizes the form.
		/// </summary>
		private const int grpHeaderHeight = 45;
		private const int colHeaderBuffer = 3;	// it seems there's always a buffer of 3 px
		/// <summary>
		/// 5 * 60 * 1000 = 300000 ms. MillisecondsInASecond is a const, so declaring it on a later
		/// line does not affect this value.
		/// </summary>
		private readonly int timeOutOfBalloonTip = 5 * 60 * MillisecondsInASecond;
		private const int MillisecondsInASecond = 1000;
		/// <summary>
		/// Set when the user cancels or shuts down all. While it is set, any process that reaches
		/// Running is stopped. updateButtonAll clears it once every row is Stopped.
		/// </summary>
		private bool cancellingAll = false;
		/// <summary>
		/// Starts true. InitializeListView clears it if any process is attached, and updateWindow
		/// clears it once every row is Running.
		/// </summary>
		private bool startingAll = true;

		System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Relative path, so File.Exists and Image.FromFile look in the current working directory.
		/// </summary>
		readonly string productLogo = "CRMSplash.bmp";
		System.Windows.Forms.TableLayoutPanel buttonLayoutPanel;
		System.Windows.Forms.Button btnAll;
		System.Windows.Forms.Button btnClose;
		System.Windows.Forms.Button btnHelp;
		System.Windows.Forms.ColumnHeader colHeaderCPU;
		System.Windows.Forms.ColumnHeader colHeaderProcess;
		System.Windows.Forms.ColumnHeader colHeaderStatus;
		System.Windows.Forms.ColumnHeader colHeaderMsg;
		System.Windows.Forms.PictureBox pictureBox;
		System.Windows.Forms.ContextMenuStrip contextMenuStripOnListView;
		System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
		System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
		System.Windows.Forms.NotifyIcon notifyIcon;
		System.Windows.Forms.ToolStripMenuItem restartToolStripMenuItem;
		System.Windows.Forms.ToolStripMenuItem cancelToolStripMenuItem;
		System.Windows.Forms.ToolTip toolTipRunningFor;
		System.Windows.Forms.Label buildLabel;
		System.Windows.Forms.ColumnHeader colHeaderProcessID;
		System.Windows.Forms.ContextMenuStrip contextMenuOnNotifyIconRightClick;
		System.Windows.Forms.ToolStripMenuItem showToolStripMenuItem;
		BufferedListView listView;
		System.Windows.Forms.ToolStripMenuItem kernelToolStripMenuItem;
		System.Windows.Forms.ColumnHeader colHeaderType;
		public bool CancellingAll
		{
			get { return cancellingAll; }
		}
		/// <summary>
		/// Main constructor
		/// </summary>

		public UserInterface()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			// Runs after InitializeComponent, so these resource strings replace the designer's
			// literal texts.
			Text = Resources.UIResources.strTitleText;

			//Set icon. Note that form icon is contained in Resources.UIResources collection
			Icon = Resources.UIResources.Icon;

			//Initialize Product logo
			if (File.Exists(productLogo)==true)
			{
				// Replaces the Resources.UIResources.Logo image set by the designer, but only when
				// the file is present.
				pictureBox.Image = Image.FromFile(productLogo);
			}
			
			//Column headers
			colHeaderCPU.Text			    = Resources.UIResources.strCPU;
			colHeaderProcess.Text		    = Resources.UIResources.strColHeaderProcessText;
			colHeaderStatus.Text		  = Resources.UIResources.strColHeaderStatusText;
			colHeaderMsg.Text			      = Resources.UIResources.strColHeaderMsgText;

			// The list has no rows yet, and areAllProcessesInStatus treats an empty list as all
			// Stopped, so this picks the Start All text; Initialize and updateButtonAll change it
			// later.
			btnAll.Text = this.areAllProcessesInStatus(InstanceStateEnum.Stopped) 
				? Resources.UIResources.strBtnStartAllText 
				: Resources.UIResources.strBtnShutdownAllText;

			btnClose.Text = Resources.UIResources.strBtnCloseText;
			btnHelp.Text = Resources.UIResources.strBtnHelpText;

			notifyIcon.Text = Resources.UIResources.strTitleText;
			notifyIcon.Icon = Resources.UIResources.Icon;

      // Release builds get a blue label and any other build type an orange-red one.
      var buildType = InterOpUtil.GetBuildType();

      buildLabel.ForeColor = (buildType == InterOpUtil.BuildType.Release) ? Color.MidnightBlue : Color.OrangeRed;
      buildLabel.Text = InterOpUtil.GetBuildLabel();
      buildLabel.Visible = true;

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Disposes the tooltip, notify icon and context menus created with this container,
			// then the form itself.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.contextMenuStripOnListView = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.cancelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.buttonLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.btnClose = new System.Windows.Forms.Button();
			this.btnHelp = new System.Windows.Forms.Button();
			this.btnAll = new System.Windows.Forms.Button();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenuOnNotifyIconRightClick = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.showToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolTipRunningFor = new System.Windows.Forms.ToolTip(this.components);
			this.buildLabel = new System.Windows.Forms.Label();
			this.kernelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.listView = new BufferedListView();
			this.colHeaderCPU = new System.Windows.Forms.ColumnHeader();
			this.colHeaderProcessID = new System.Windows.Forms.ColumnHeader();
			this.colHeaderProcess = new System.Windows.Forms.ColumnHeader();
			this.colHeaderType = new System.Windows.Forms.ColumnHeader();
			this.colHeaderStatus = new System.Windows.Forms.ColumnHeader();
			this.colHeaderMsg = new System.Windows.Forms.ColumnHeader();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
			this.buttonLayoutPanel.SuspendLayout();
			this.contextMenuOnNotifyIconRightClick.SuspendLayout();
			this.SuspendLayout();
			// 
			// pictureBox
			// 
			this.pictureBox.BackColor = System.Drawing.Color.White;
			this.pictureBox.Dock = System.Windows.Forms.DockStyle.Top;
			this.pictureBox.Image = Resources.UIResources.Logo;
			this.pictureBox.Location = new System.Drawing.Point(0, 0);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(414, 114);
			this.pictureBox.TabIndex = 0;
			this.pictureBox.TabStop = false;
			// 
			// contextMenuStripOnListView
			// 
			this.contextMenuStripOnListView.Name = "contextMenuStripOnListView";
			this.contextMenuStripOnListView.Size = new System.Drawing.Size(61, 4);
			this.contextMenuStripOnListView.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripOnListView_Opening);
			// 
			// startToolStripMenuItem
			// 
			this.startToolStripMenuItem.Name = "startToolStripMenuItem";
			this.startToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.startToolStripMenuItem.Text = Resources.UIResources.strToolStripMenuItemStart;
			this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
			// 
			// stopToolStripMenuItem
			// 
			this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
			this.stopToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.stopToolStripMenuItem.Text = Resources.UIResources.strToolStripMenuItemStop;
			this.stopToolStripMenuItem.Click += new System.EventHandler(this.stopToolStripMenuItem_Click);
			// 
			// restartToolStripMenuItem
			// 
			this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
			this.restartToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.restartToolStripMenuItem.Text = Resources.UIResources.strToolStripMenuItemRestart;
			this.restartToolStripMenuItem.Click += new System.EventHandler(this.restartToolStripMenuItem_Click);
			// 
			// cancelToolStripMenuItem
			// 
			this.cancelToolStripMenuItem.Name = "cancelToolStripMenuItem";
			this.cancelToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
			this.cancelToolStripMenuItem.Text = Resources.UIResources.strToolStripMenuItemCancel;
			this.cancelToolStripMenuItem.Click += new System.EventHandler(this.cancelToolStripMenuItem_Click);
			// 
			// buttonLayoutPanel
			// 
			this.buttonLayoutPanel.ColumnCount = 5;
			this.buttonLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 5F));
			this.buttonLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
			this.buttonLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
			this.buttonLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
			this.buttonLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 5F));
			this.buttonLayoutPanel.Controls.Add(this.btnClose, 2, 0);
			this.buttonLayoutPanel.Controls.Add(this.btnHelp, 3, 0);
			this.buttonLayoutPanel.Controls.Add(this.btnAll, 1, 0);
			this.buttonLayoutPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.buttonLayoutPanel.Location = new System.Drawing.Point(0, 464);
			this.buttonLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
			this.buttonLayoutPanel.Name = "buttonLayoutPanel";
			this.buttonLayoutPanel.RowCount = 1;
			this.buttonLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.buttonLayoutPanel.Size = new System.Drawing.Size(414, 38);
			this.buttonLayoutPanel.TabIndex = 9;
			// 
			// btnClose
			// 
			this.btnClose.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.btnClose.AutoSize = true;
			this.btnClose.Location = new System.Drawing.Point(166, 6);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(80, 25);
			this.btnClose.TabIndex = 3;
			this.btnClose.Text = Resources.UIResources.strBtnCloseText;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// btnHelp
			// 
			this.btnHelp.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.btnHelp.AutoSize = true;
			this.btnHelp.Location = new System.Drawing.Point(290, 6);
			this.btnHelp.Name = "btnHelp";
			this.btnHelp.Size = new System.Drawing.Size(80, 25);
			this.btnHelp.TabIndex = 4;
			this.btnHelp.Text = Resources.UIResources.strBtnHelpText;
			this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
			// 
			// btnAll
			// 
			this.btnAll.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.btnAll.AutoSize = true;
			this.btnAll.Location = new System.Drawing.Point(42, 6);
			this.btnAll.Name = "btnAll";
			this.btnAll.Size = new System.Drawing.Size(80, 25);
			this.btnAll.TabIndex = 2;
			this.btnAll.Text = Resources.UIResources.strBtnShutdownAllText;
			this.btnAll.Click += new System.EventHandler(this.btnAll_Click);
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenuStrip = this.contextMenuOnNotifyIconRightClick;
			this.notifyIcon.Icon = Resources.UIResources.Icon;
			this.notifyIcon.Text = "Runtime Manager";
			this.notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_Click);
			this.notifyIcon.BalloonTipClicked += new System.EventHandler(this.notifyIcon_BalloonTipClicked);
			// 
			// contextMenuOnNotifyIconRightClick
			// 
			this.contextMenuOnNotifyIconRightClick.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.showToolStripMenuItem});
			this.contextMenuOnNotifyIconRightClick.Name = "contextMenuOnNotifyIconRightClick";
			this.contextMenuOnNotifyIconRightClick.Size = new System.Drawing.Size(101, 26);
			// 
			// showToolStripMenuItem
			// 
			this.showToolStripMenuItem.Name = "showToolStripMenuItem";
			this.showToolStripMenuItem.Size = new System.Drawing.Size(100, 22);
			this.showToolStripMenuItem.Text = Resources.UIResources.strToolStripMenuItemShow;
			this.showToolStripMenuItem.Click += new System.EventHandler(this.showToolStripMenuItem_Click);
			// 
			// toolTipRunningFor
			// 
			this.toolTipRunningFor.AutomaticDelay = 1000;
			this.toolTipRunningFor.AutoPopDelay = 10000;
			this.toolTipRunningFor.InitialDelay = 1000;
			this.toolTipRunningFor.ReshowDelay = 500;
			// 
			// buildLabel
			// 
			this.buildLabel.BackColor = System.Drawing.Color.White;
			this.buildLabel.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.buildLabel.ForeColor = System.Drawing.Color.OrangeRed;
			this.buildLabel.Location = new System.Drawing.Point(12, 80);
			this.buildLabel.Name = "buildLabel";
			this.buildLabel.Size = new System.Drawing.Size(390, 31);
			this.buildLabel.TabIndex = 10;
			this.buildLabel.Text = "ERROR: Version string not set";
			this.buildLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// kernelToolStripMenuItem
			// 
			this.kernelToolStripMenuItem.Name = "kernelToolStripMenuItem";
			this.kernelToolStripMenuItem.Size = new System.Drawing.Size(104, 22);
			this.kernelToolStripMenuItem.Text = Resources.UIResources.strToolStripMenuItemKernel;
			this.kernelToolStripMenuItem.Click += new System.EventHandler(this.kernelToolStripMenuItem_Click);
			// 
			// listView
			// 
			this.listView.AllowColumnReorder = true;
			this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.colHeaderCPU,
				this.colHeaderProcessID,
				this.colHeaderProcess,
				this.colHeaderType,
				this.colHeaderStatus,
				this.colHeaderMsg});
			this.listView.ContextMenuStrip = this.contextMenuStripOnListView;
			this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView.FullRowSelect = true;
			this.listView.Location = new System.Drawing.Point(0, 114);
			this.listView.MultiSelect = false;
			this.listView.Name = "listView";
			this.listView.ShowGroups = false;
			this.listView.Size = new System.Drawing.Size(414, 350);
			this.listView.TabIndex = 1;
			this.listView.UseCompatibleStateImageBehavior = false;
			this.listView.View = System.Windows.Forms.View.Details;
			this.listView.ItemMouseHover += new System.Windows.Forms.ListViewItemMouseHoverEventHandler(this.listView_ItemMouseHover);
			// 
			// colHeaderCPU
			// 
			this.colHeaderCPU.Name = "colHeaderCPU";
			this.colHeaderCPU.Text = Resources.UIResources.strCPU;
			this.colHeaderCPU.Width = 40;
			// 
			// colHeaderProcessID
			// 
			this.colHeaderProcessID.Name = "colHeaderProcessID";
			this.colHeaderProcessID.Text = Resources.UIResources.strColHeaderProcessIDText;
			this.colHeaderProcessID.Width = 70;
			// 
			// colHeaderProcess
			// 
			this.colHeaderProcess.Name = "colHeaderProcess";
			this.colHeaderProcess.Text = Resources.UIResources.strColHeaderProcessText;
			this.colHeaderProcess.Width = 70;
			// 
			// colHeaderType
			// 
			this.colHeaderType.Name = "colHeaderType";
			this.colHeaderType.Text = Resources.UIResources.strColHeaderTypeText;
			// 
			// colHeaderStatus
			// 
			this.colHeaderStatus.Name = "colHeaderStatus";
			this.colHeaderStatus.Text = Resources.UIResources.strColHeaderStatusText;
			this.colHeaderStatus.Width = 70;
			// 
			// colHeaderMsg
			// 
			this.colHeaderMsg.Name = "colHeaderMsg";
			this.colHeaderMsg.Text = Resources.UIResources.strColHeaderMsgText;
			this.colHeaderMsg.Width = 240;
			// 
			// UserInterface
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(414, 502);
			this.Controls.Add(this.buildLabel);
			this.Controls.Add(this.listView);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.buttonLayoutPanel);
			this.DoubleBuffered = true;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Icon = Resources.UIResources.Icon;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(422, 250);
			this.Name = "UserInterface";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Runtime Manager";
			this.Resize += new System.EventHandler(this.listView_Resize);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.userInterface_FormClosing);
			this.Load += new System.EventHandler(this.userInterface_Load);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
			this.buttonLayoutPanel.ResumeLayout(false);
			this.buttonLayoutPanel.PerformLayout();
			this.contextMenuOnNotifyIconRightClick.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Initializes the UI
		/// </summary>
		/// <param name="startingProcesses">true if processes are starting, false otherwise</param>
		public void Initialize(bool startingProcesses)
		{
			// does this control require invoking a delegate (other thread running)
			if (this.InvokeRequired)
			{
				// Invoke blocks until the UI thread has run the call. Any exception, such as one
				// thrown when the window handle no longer exists, is swallowed and the update is
				// dropped.
				try
				{
					// create a delegate for a safe call
					InitializeDelegate del = new InitializeDelegate(Initialize);
					// invoke the delegate synchronously (wait for delegate to finish)
					this.Invoke(del, new object[] { startingProcesses });
				}
				catch
				{ }
				// Returning here ensures the body below only ever runs on the UI thread.
				return;
			}
			// While processes are starting, the button shows Cancel All but stays disabled until
			// updateButtonAll enables it.
			if (startingProcesses)
			{
				startingAll = true;
				this.btnAll.Enabled = false;
				this.btnAll.Text = Resources.UIResources.strBtnCancelAll;
			}
			else
			{
				startingAll = false;
				this.btnAll.Enabled = true;
				this.btnAll.Text = Resources.UIResources.strBtnStartAllText;
			}
		}
		/// <summary>
		/// Initializes the listview
		/// </summary>
		public void InitializeListView()
		{
			// does this control require invoking a delegate (other thread running)
			if (this.InvokeRequired)
			{
				try
				{
					// create a delegate for a safe call
					InitViewDelegate del = new InitViewDelegate(InitializeListView);
					// invoke the delegate synchronously (wait for delegate to finish)
					this.Invoke(del, new object[] { });
				}
				catch
				{ }
				return;
			}

			int n = 0;
			// The array is sized from Count and filled while enumerating the same collection.
			ListViewItem[]	itemArray = new ListViewItem[RuntimeManager.Instance.TorlerenProcesses.Count];

			foreach(ITorlerenProcess process in RuntimeManager.Instance.TorlerenProcesses)
			{
				// The element order must match the order of listView.Columns. Later code looks up
				// cells through colHeaderX.Index, the position in the collection, so a column the
				// user drags to a new place keeps its index.
				string[] colArray = new string[6];
				{
					colArray[0] = process.CPU.ToString();
					colArray[1] = process.ProcessIDString;
          colArray[2] = process.ToString();
					colArray[3] = process.TypeString;
					colArray[4] = processStateToString(process.ProcessStatus.State);
					// The message stays empty until the first state, message or gas event calls
					// updateMessage.
					colArray[5] = string.Empty;
				}

				ListViewItem item = new ListViewItem(colArray);
				item.Tag = process;

				// Hook up events
				process.ProcessStatus.StateChanged += new EventHandler(torlerenProcess_StateChanged);
				process.ProcessStatus.MessageChanged += new EventHandler(torlerenProcess_MessageChanged);
				process.ProcessStatus.GasChanged += new EventHandler(torlerenProcess_GasChanged);
				itemArray[n++] = item;

				// startingAll stays true only if no process is attached; one attached process
				// among four is enough to make it false.
				startingAll &= !process.AttachedProcess;
			}

			
			//Sort the items alphabetically
			Array.Sort(itemArray, new ListViewItemSorter());

			listView.Items.Clear();
			listView.Items.AddRange(itemArray);

			// Adjust the form height according to the number of groups & items
			{
				// Estimates the height the rows need. With no groups and four 17 px rows this
				// gives 45 + 68 = 113. Bounds are valid here because the items were just added.
				int listViewHeight = (listView.Groups.Count + 1) * grpHeaderHeight;
				foreach (ListViewItem item in listView.Items)
				{
					listViewHeight += item.Bounds.Height; 
				}

				// The list fills the form, so changing the form height by the difference resizes
				// the list to the estimate. A negative difference shrinks the form, and
				// MinimumSize sets the lower limit.
				this.Height += listViewHeight - listView.Height;
			}
		}
		/// <summary>
		/// An empty list counts as all in the state. Tags must be TorlerenProcess or null, since a
		/// direct cast is used; null tags are skipped.
		/// </summary>
		private bool areAllProcessesInStatus(InstanceStateEnum state)
		{
			bool allState = true;
			ITorlerenProcess process;
			foreach (ListViewItem item in listView.Items)
			{
				process = (TorlerenProcess)item.Tag;
				if (process != null)
				{
					if (process.ProcessStatus.State != state)
					{
						allState = false;
						break;
					}
				}
			}
			return allState;
		}
		/// <summary>
		/// Returns false on an empty list. The 'as' cast skips rows whose Tag is not a process.
		/// </summary>
		private bool existsProcessInStatus(InstanceStateEnum state)
		{
			bool exists = false;
			ITorlerenProcess process;
			foreach (ListViewItem item in listView.Items)
			{
				process = item.Tag as ITorlerenProcess;
				if (process != null)
				{
					if (process.ProcessStatus.State == state)
					{
						exists = true;
						break;
					}
				}
			}
			return exists;
		}

		// Brings this window in front of all other windows (with focus)
		private void bringToFront()
		{
			// If hidden, show normal
			if (this.Visible == false)
			{
				// A hidden form must be shown first, because Activate alone does not make it
				// visible.
				Show();
			}
			// Make window top-most
			Activate();
		}
		/// <summary>
		/// Maps a state to its display text; any state not listed gives an empty string.
		/// </summary>
		private string processStateToString(InstanceStateEnum state)
		{
			string stateString = string.Empty;
			switch (state)
			{
				case InstanceStateEnum.Stopped:
					stateString = Resources.UIResources.strStopped;
					break;
				case InstanceStateEnum.Starting:
					stateString = Resources.UIResources.strStarting;
					break;
				case InstanceStateEnum.Running:
					stateString = Resources.UIResources.strRunning;
					break;
				case InstanceStateEnum.Hanging:
					stateString = Resources.UIResources.strHanging;
					break;
				case InstanceStateEnum.Stopping:
					stateString = Resources.UIResources.strStopping;
					break;
				case InstanceStateEnum.Exception:
					stateString = Resources.UIResources.strException;
					break;
				default:
					break;
			}
			return stateString;
		}
		// Helper to change object relationships for a safe call
		// NOTE: Assumes TheItem is in a group already.
		private ListViewItem beginInvokeAndGetEventSender(object sender, EventArgs e, EventHandler handler)
		{
			// Staying null tells the caller to do nothing on this pass.
			ListViewItem theItem = null;

			// does this control require invoking a delegate (other thread running)
			if (this.InvokeRequired)
			{
				// On a worker thread, the same handler is posted to the UI thread without waiting
				// and null is returned. The posted call then runs this method again on the UI
				// thread and finds the row.
				try
				{
					// Critical!!!: Need to cast object because EventHAndler.Invoke does type 
					// checking and will throw ArguementExceptions...
					EventHandler del = new EventHandler(handler.Invoke);

					// Create a delegate for a safe call
					// invoke the delegate asynchronously (don't wait for delegate to finish)
					this.BeginInvoke(del, new object[] { sender, e });
				}
				catch
				{ }
				// Null here makes the worker-thread caller skip its body; the posted call does the
				// work.
				return theItem;
			} // done marshalling delegates
			  // All objects were created in thread the window was created - not threads
			  // for the dlls that notify us of Status state etc.

			// Find the entry
			ITorlerenProcess theProcess = null;
			// Rows are matched by ProcessStatus reference, so the sender must be the very status
			// object of a listed process.
			ProcessStatus theStatus = sender as ProcessStatus;
			foreach (ListViewItem item in listView.Items)
			{
				theProcess = item.Tag as ITorlerenProcess;
				// The object casts force a reference comparison, whatever == overloads the types
				// define. If no row matches, the method returns null.
				if ((object)theProcess.ProcessStatus == (object)theStatus)
				{
					// Yay! Found the one:
					theItem = item;
					break;
				}
			}

			// Return the process
			return theItem;
		}

		// NOTE: Assumes TheItem is in a group already.
		private void updateMessage(ITorlerenProcess ctProc, ProcessStatus procStat, ListViewItem theItem)
		{
			// Special messages
			if (procStat.State == InstanceStateEnum.Running)
			{
				// The first matching case wins: Running shows project information, Exception and
				// exceptional Stopped show fixed texts, and otherwise the status message shows
				// with the gas value when the gas is non-zero. For example, Stopping with gas 0
				// shows only the message.
				string runningMessage = string.Empty;
				if ((ctProc != null) && (string.IsNullOrEmpty(ctProc.ProjectName) == false))
				{
					// A CompileTime of DateTime.MinValue shows just the project name. Any other
					// value is formatted into strProjRunning together with the name.
					runningMessage = (ctProc.CompileTime == DateTime.MinValue)
						? ctProc.ProjectName
						: String.Format(Resources.UIResources.strProjRunning, ctProc.ProjectName, ctProc.CompileTime);
				}
				// With no process or an empty project name, a running row's message is blanked.
				theItem.SubItems[colHeaderMsg.Index].Text = runningMessage;
			}
			else if (procStat.State == InstanceStateEnum.Exception)
			{
				theItem.SubItems[colHeaderMsg.Index].Text = Resources.UIResources.strExceptionInProgressMessage;
			}
			else if (procStat.State == InstanceStateEnum.Stopped &&
				procStat.ExceptionExit == true)
			{
				theItem.SubItems[colHeaderMsg.Index].Text = Resources.UIResources.strExceptionCompletedMessage;
			}
			// All other messages:
			else if (procStat.Gas == 0)
			{
				theItem.SubItems[colHeaderMsg.Index].Text = procStat.Message;
			}
			else
			{
				string fmtString = string.Format(Resources.UIResources.strMessageWithGasText, procStat.Message, procStat.Gas);
				theItem.SubItems[colHeaderMsg.Index].Text = fmtString;
			}
		}

		/// <summary>
		/// Sets the all-processes button from the current row states and the two flags;
		/// updateWindow and the state handler rely on it running after every state change.
		/// </summary>
		private void updateButtonAll()
		{
			if (areAllProcessesInStatus(InstanceStateEnum.Stopped))
			{
				// Once everything is Stopped, cancelling is over and starting is offered again.
				cancellingAll = false;
				btnAll.Text = Resources.UIResources.strBtnStartAllText;
				btnAll.Enabled = true;
			}
			else if (startingAll || cancellingAll)
			{
				if (RuntimeManager.Instance.SystemShutdownFlag == false)
				{
					// While any row is still Starting or Stopping, the button offers Cancel All.
					// It is disabled if a cancel is already running or AccessCancel is off.
					if ((existsProcessInStatus(InstanceStateEnum.Starting)) || (existsProcessInStatus(InstanceStateEnum.Stopping)))
					{
						btnAll.Text = Resources.UIResources.strBtnCancelAll;
						btnAll.Enabled = !cancellingAll && RuntimeManager.Instance.TorlerenConfiguration.AccessCancel;
					}
					else
					{
						btnAll.Text = Resources.UIResources.strBtnShutdownAllText;
						// The shutdown flag is false in this branch, so enabling depends only on
						// AccessShutdown.
						btnAll.Enabled = !RuntimeManager.Instance.SystemShutdownFlag && RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
					}
				}
				else
				{
					btnAll.Text = Resources.UIResources.strBtnShutdownAllText;
					// The shutdown flag is true here, so !SystemShutdownFlag makes the button
					// disabled whatever AccessShutdown says.
					btnAll.Enabled = !RuntimeManager.Instance.SystemShutdownFlag && RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
				}
			}
			else
			{
				btnAll.Text = Resources.UIResources.strBtnShutdownAllText;
				btnAll.Enabled = !RuntimeManager.Instance.SystemShutdownFlag && RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
			}
		}


		/// <summary>
		/// When a start-all run finishes, with every row Running, the window hides itself and the
		/// button switches to Shutdown All.
		/// </summary>
		private void updateWindow()
		{
			if (startingAll && areAllProcessesInStatus(InstanceStateEnum.Running))
			{
				// Close the form and update the starting all flag:
				Hide();

				startingAll = false;
				btnAll.Text = Resources.UIResources.strBtnShutdownAllText;
				btnAll.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
			}

			// Set control box accordingly:
			ControlBox = areAllProcessesInStatus(InstanceStateEnum.Stopped);
		}
		// userInterface_FormClosing() is called when the user is trying to close the Runtime Manager window  and one or more components
		// are still running.  In this case the Runtime Manager should be hidden (not closed) and the
		// event cancelled.
		//
		// This event handler is called when user is attempting to close the form.
		private void userInterface_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Do we need to marshall this call?
			if (this.InvokeRequired)
			{
				// NB: type cast sender and e to the EventHandler params (Sender Object, e EventArgs)
				FormClosingEventHandler del = new FormClosingEventHandler(this.userInterface_FormClosing);

				// Send to current thread and wait
				this.Invoke(del, new object[] { sender, e });
				// Invoke waits, so e.Cancel set on the UI thread is seen when control returns to
				// the caller.
				return;
			}

			// Closing goes ahead only when every row is Stopped; otherwise the window is hidden
			// and the close is cancelled.
			if (!areAllProcessesInStatus(InstanceStateEnum.Stopped))
			{
				// A console is still running then hide the window and don't close:
				Hide();
				e.Cancel = true;
			}
		}
		private void torlerenProcess_StateChanged(object sender, EventArgs e)
		{
			// Null on the first, worker-thread pass; the posted UI-thread pass gets the row.
			ListViewItem theItem = beginInvokeAndGetEventSender(sender, e, new EventHandler(torlerenProcess_StateChanged));
			if (theItem != null)
			{
				ProcessStatus theStatus = sender as ProcessStatus;
				ITorlerenProcess theProcess = theItem.Tag as ITorlerenProcess;

				// Update Status and PID fields:
				string stat = processStateToString(theStatus.State);
				// The process ID cell is refreshed only when the status text changes. An ID of 0
				// shows as blank.
				if (stat != theItem.SubItems[colHeaderStatus.Index].Text)
				{
					theItem.SubItems[colHeaderStatus.Index].Text = stat;
					theItem.SubItems[colHeaderProcessID.Index].Text = (theProcess.ProcessID == 0) ? string.Empty : theProcess.ProcessID.ToString();
				}

				// Get the name of the process for some event messages...
				string pName = theItem.SubItems[colHeaderProcess.Index].Text;

				// Show balloon tooltips for possible problems
				if (theStatus.State == InstanceStateEnum.Hanging)
				{
					ShowBalloon(string.Format(Resources.UIResources.strBalloonTipHanging, pName), ToolTipIcon.Warning);
				}
				else if (theStatus.State == InstanceStateEnum.Stopped)
				{
					// Only show ballon tip if process has stopped in an abnormal way
					if (theStatus.AbnormalExit == true)
					{
						ShowBalloon(string.Format(Resources.UIResources.strBalloonTipStopped, pName), ToolTipIcon.Error);
					}
					else
					{
						if (theStatus.ExceptionExit == true)
						{
							ShowBalloon(string.Format(Resources.UIResources.strBalloonTipExceptionCompleted, pName), ToolTipIcon.Error);
						}
					}


					// Handle shutdown mode and auto-restarting
					if (RuntimeManager.Instance.SystemShutdownFlag)
					{
						theProcess.RestartFlag = false;
						RuntimeManager.Instance.DoShutdown();
					}
					else
					{
						// A user restart request or auto-restart starts the process again. The
						// flag is cleared first so the request runs once.
						if (theProcess.RestartFlag || theProcess.ShouldAutoRestart)
						{
							theProcess.RestartFlag = false;
							theProcess.Start();
						}
					}
				}
				else if (theStatus.State == InstanceStateEnum.Exception)
				{
					ShowBalloon(string.Format(Resources.UIResources.strBalloonTipExceptionInProgress, pName), ToolTipIcon.Error);
				}
				else  // Some other state
				{
					// Log the change of state
					RuntimeManager.Instance.EventLog.Information("Process " + theProcess.ProcessIDString + " " + theProcess.ToString() + " " + theStatus.State + ".");
				}

				// If cancelling all and some process just transitioned to running state
				// then stop it
				if (cancellingAll == true && theStatus.State == InstanceStateEnum.Running)
				{
					theProcess.Stop();
				}

				// Update message - status may have changed; update all of them the same time anyway
				updateMessage(theProcess, theStatus, theItem);
				updateButtonAll();
				updateWindow();
			}
		}

		/// <summary>
		/// Logs warnings and errors to the event log, shows the tray balloon for 300000 ms, then
		/// raises the window. Other icon kinds are shown but not logged.
		/// </summary>
		private void ShowBalloon(string tipText, ToolTipIcon icon)
		{
			RuntimeManager rm = RuntimeManager.Instance;
			if (icon == ToolTipIcon.Warning)
			{
				rm.EventLog.Warning(tipText);
			}
			else if (icon == ToolTipIcon.Error)
			{
				rm.EventLog.Error(tipText);
			}

			notifyIcon.ShowBalloonTip(timeOutOfBalloonTip, Resources.UIResources.strTitleText, tipText, icon);

			// Popup this window over the top of everything
			bringToFront();
		}

		private void torlerenProcess_MessageChanged(object sender, EventArgs e)
		{
			// Message and gas changes both re-render the whole message cell through updateMessage.
			ListViewItem theItem = beginInvokeAndGetEventSender(sender, e, new EventHandler(torlerenProcess_MessageChanged));
			if (theItem != null)
			{
				updateMessage(theItem.Tag as ITorlerenProcess, sender as ProcessStatus, theItem);
			}
		}

		private void torlerenProcess_GasChanged(object sender, EventArgs e)
		{
			ListViewItem theItem = beginInvokeAndGetEventSender(sender, e, new EventHandler(torlerenProcess_GasChanged));
			if (theItem != null)
			{
				updateMessage(theItem.Tag as ITorlerenProcess, sender as ProcessStatus, theItem);
			}
		}

		/// <summary>
		/// Rebuilds the menu every time it opens, from the selected row's state. Starting with
		/// Cancel set to true means the menu stays shut when no row is selected.
		/// </summary>
		private void contextMenuStripOnListView_Opening(object sender, CancelEventArgs e)
		{
			// Only opens if the right-clicked is over an item
			e.Cancel = true;
			if (listView.SelectedItems.Count > 0)
			{
				ContextMenuStrip menu = (ContextMenuStrip)sender;
				menu.Items.Clear();

				ListViewItem theItem = listView.SelectedItems[0];
				// The direct cast requires the tag to be a TorlerenProcess.
				ITorlerenProcess process = (TorlerenProcess)theItem.Tag;

				// Different menus for different states:
				switch (process.ProcessStatus.State)
				{
					// Stopped offers Start; Starting and Exception offer Cancel (if AccessCancel);
					// Running offers Restart and Stop (if AccessShutdown) and Kernel (if
					// AccessKernel); Hanging offers Restart always enabled.
					case (InstanceStateEnum.Stopped):
						menu.Items.Add(startToolStripMenuItem);
						startToolStripMenuItem.Enabled = true;
						break;

					case (InstanceStateEnum.Starting):
						menu.Items.Add(cancelToolStripMenuItem);
						cancelToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessCancel;
						break;

					case (InstanceStateEnum.Running):
						menu.Items.Add(restartToolStripMenuItem);
						restartToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;

						menu.Items.Add(stopToolStripMenuItem);
						stopToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
						if (RuntimeManager.Instance.TorlerenConfiguration.AccessKernel)
						{
							menu.Items.Add(kernelToolStripMenuItem);
							kernelToolStripMenuItem.Enabled = true;
						}
						break;

					case (InstanceStateEnum.Hanging):
						menu.Items.Add(restartToolStripMenuItem);
						restartToolStripMenuItem.Enabled = true;
						break;

					case (InstanceStateEnum.Exception):
						{
							menu.Items.Add(cancelToolStripMenuItem);
							cancelToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessCancel;
							break;
						}
					default:
						break;
				}

				// Can show the menu if at least one available item is present
				e.Cancel = menu.Items.Count <= 0;
			}
		}

		private void startToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Start and Restart go through checkOkToStart; Stop and Cancel do not.
			ITorlerenProcess proc = getSelectedProcess();
			if (proc != null)
			{
				if (checkOkToStart(proc))
					proc.Start();
			}
		}

		private void stopToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ITorlerenProcess proc = getSelectedProcess();
			if (proc != null)
			{
				proc.Stop();
			}
		}

		private void restartToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ITorlerenProcess proc = getSelectedProcess();
			if (proc != null)
			{
				if (checkOkToStart(proc))
					proc.Restart();
			}
		}

		private void cancelToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ITorlerenProcess proc = getSelectedProcess();
			if (proc != null)
			{
				// Cancelling a starting or exception-state process uses the same Stop call as
				// stopping a running one.
				proc.Stop();
			}
		}

		private void kernelToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ITorlerenProcess proc = getSelectedProcess();
			if (proc != null)
			{
				proc.ShowKernel();
			}
		}
		/// <summary>
		/// Returns null when nothing is selected or the selected row's Tag is not a process.
		/// </summary>
		private ITorlerenProcess getSelectedProcess()
		{
			ITorlerenProcess proc = null;
			if (listView.SelectedItems.Count > 0)
			{
				ListViewItem item = listView.SelectedItems[0];
				proc = item.Tag as ITorlerenProcess;
			}
			return proc;
		}

		/// <summary>
		/// Runs three checks in order: compiled, configuration unchanged, project unchanged. The
		/// first failure shows a stop message and returns false without running the later checks.
		/// </summary>
		private bool checkOkToStart(ITorlerenProcess process)
		{
			// Allow token to relay decisions up the chain
			DialogResult dlgRes = DialogResult.Yes;

			// Check configuration has been compiled
			if (!RuntimeManager.Instance.TorlerenConfiguration.Compiled)
			{
				MessageBox.Show(Resources.UIResources.strNoProjectSelected,
					Resources.UIResources.strTitleText,
					MessageBoxButtons.OK,
					MessageBoxIcon.Stop);
				dlgRes = DialogResult.No;
			}
			// dlgRes can only be yes or No.
			// And interrogation happens from left to right, NOT in parallel.
			else if (RuntimeManager.Instance.TorlerenConfiguration.HasConfigurationChanged())
			{
				MessageBox.Show(Resources.UIResources.strTorlerenConfigurationChanged,
					Resources.UIResources.strTitleText,
					MessageBoxButtons.OK,
					MessageBoxIcon.Stop);
				dlgRes = DialogResult.No;
			}
			// dlgRes can only be yes or No.
			// And interrogation happens from left to right, NOT in parallel.
			else if (RuntimeManager.Instance.TorlerenConfiguration.HasProjectChanged())
			{
				MessageBox.Show(Resources.UIResources.strStartChangedProjError,
					Resources.UIResources.strTitleText,
					MessageBoxButtons.OK,
					MessageBoxIcon.Stop);
				dlgRes = DialogResult.No;
			}

			// Check all changes
			return dlgRes == DialogResult.Yes;
		}

		private void btnAll_Click(object sender, EventArgs e)
		{
			// The action is chosen by comparing the button text, so the Start All, Shutdown All
			// and Cancel All resource strings must differ.
			if (btnAll.Text == Resources.UIResources.strBtnStartAllText)
			{
				try
				{
					// Disabled before starting so a second click cannot start twice; state events
					// re-enable it through updateButtonAll.
					btnAll.Enabled = false;
					RuntimeManager.Instance.StartCRM(true);
				}
				catch (InvalidConfigurationException ex)
				{
					RuntimeManager.Instance.EventLog.Error(ex.Message);
					// On a configuration error, the message is logged and shown, and the button is
					// reset from the current row states.
					RuntimeManager.Instance.EventLog.ShowError(ex.Message);

					// Reset to correct state:
					if (areAllProcessesInStatus(InstanceStateEnum.Stopped))
					{
						startingAll = false;
						btnAll.Text = Resources.UIResources.strBtnStartAllText;
					}
					else
					{
						btnAll.Text = Resources.UIResources.strBtnShutdownAllText;
					}

					btnAll.Enabled = true;
				}
			}
			else
			{
				startingAll = false;
				// Set for both Shutdown All and Cancel All, so any process that reaches Running
				// afterwards is stopped by the state handler.
				cancellingAll = true;
				btnAll.Enabled = false;
				if (btnAll.Text == Resources.UIResources.strBtnShutdownAllText)
				{
					RuntimeManager.Instance.StartShutdown(RuntimeManager.ShutdownModes.Shutdown);
				}
				else
				{
					// Reached when the button shows Cancel All.
					RuntimeManager.Instance.TorlerenProcesses.StopAll();
				}
			}
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			// Hides rather than closes; the tray icon can show the window again.
			this.Hide();
		}

		private void notifyIcon_Click(object sender, EventArgs e)
		{
			// Context menus are taken care of automatically
			if (((MouseEventArgs)e).Button != MouseButtons.Right)
			{
				bringToFront();
			}
		}

		private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
		{
			bringToFront();
		}

		private void showToolStripMenuItem_Click(object sender, EventArgs e)
		{
			bringToFront();
		}

		private void userInterface_Load(object sender, EventArgs e)
		{
			// The tray icon appears only once the form has loaded.
			this.notifyIcon.Visible = true;
		}

		private void btnHelp_Click(object sender, EventArgs e)
		{
			// Display a window without an active owner for OnlineHelp
			// This will ensure that Online Help appears in front of this dialog box
			try
			{
				// Any failure, such as a missing file, becomes a non-modal warning naming the
				// path.
				Help.ShowHelp(new Form(), this.HelpFilePath);
			}
			catch(Exception)
			{
				// If the file doesnt exist then answer
				string warningMsg = string.Format(Resources.UIResources.strHelpNotFound, this.HelpFilePath);
				RuntimeManager.Instance.EventLog.NonModalWarning(warningMsg);
			}
		}

		/// <summary>
		/// Attached to the form's Resize. The message column takes up the space left over: with a
		/// client width of 410 and column widths of 40+70+70+60+70+240 = 550, the leftover is 410 -
		/// 3 - 550 = -143, so the message column shrinks to 97.
		/// </summary>
		private void listView_Resize(object sender, EventArgs e)
		{
			// Expand MESSAGE to fill the available listview space:
			int xtra = listView.ClientSize.Width - colHeaderBuffer;	// always keeps a WIDTH buffer too
			foreach (ColumnHeader col in listView.Columns)
			{
				xtra -= col.Width;
			}
			colHeaderMsg.Width += xtra;
		}

		private void listView_ItemMouseHover(object sender, ListViewItemMouseHoverEventArgs e)
		{
			// Show process running for Tooltip
			ITorlerenProcess process = e.Item.Tag as ITorlerenProcess;
			// Shown only for rows whose process reports it is running.
			if (process != null && process.ProcessRunning)
			{
				TimeSpan timeDiff = (DateTime.Now - process.StartTime);

				StringBuilder sb = new StringBuilder();
				// Days and hours are added only when non-zero, and minutes always; seconds are
				// dropped. For example, 2 days 0 h 5 min gives the day and minute parts only, and
				// 1 day 3 h 25 min gives all three.
				if (timeDiff.Days > 0)
				{
					sb.AppendFormat(Resources.UIResources.strTimeDay + ", ", timeDiff.Days);
					timeDiff = timeDiff - new TimeSpan(timeDiff.Days, 0, 0, 0);
				}
				if (timeDiff.Hours > 0)
				{
					sb.AppendFormat(Resources.UIResources.strTimeHour + ", ", timeDiff.Hours);
					timeDiff = timeDiff - new TimeSpan(timeDiff.Hours, 0, 0);
				}
				sb.AppendFormat(Resources.UIResources.strTimeMinute, timeDiff.Minutes);

				toolTipRunningFor.Show(string.Format(Resources.UIResources.strRunningFor, sb.ToString()), listView);
			}
		}
	}
}

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// Displays a progress box with a progress bar which shows that something is happening.
    /// </summary>
    internal partial class FormProgressBox : Form
	{
		#region Private Members
        private ProgressWorker _worker;
		private object _args;
		#endregion


		#region Constructors
		/// <summary>
		/// Creates a form that calls the specified delegate, using the provided arguments.
		/// </summary>
		/// <param name="workFn">Method delegate that does the work.</param>
		/// <param name="args">Arguments that are passed to the method delegate.</param>
		public FormProgressBox(DoWorkEventHandler workFn, object args)
            : this(workFn, args, ConfigProgram.GetLocalizedString("PleaseWait") + "...")
		{
			
		}

		/// <summary>
		/// Creates a form that calls the specified delegate, using the provided arguments, and displays the provided 
		/// text while waiting.
		/// </summary>
		/// <param name="workFn">Method delegate that does the work.</param>
		/// <param name="args">Arguments that are passed to the method delegate.</param>
		/// <param name="waitText">The text to display while waiting.</param>
		public FormProgressBox(DoWorkEventHandler workFn, object args, string waitText)
            : this(workFn, args, waitText, ProgressBarStyle.Marquee)
		{
			
		}

        /// <summary>
        /// Creates a form that calls the specified delegate, using the provided arguments, and displays the provided 
        /// text while waiting.
        /// </summary>
        /// <param name="workFn">Method delegate that does the work.</param>
        /// <param name="args">Arguments that are passed to the method delegate.</param>
        /// <param name="waitText">The text to display while waiting.</param>
        /// <param name="style">The progress bar style.</param>
        public FormProgressBox(DoWorkEventHandler workFn, object args, string waitText,
            ProgressBarStyle style)
            : this(workFn, args, waitText, style, 1.0)
        {

        }

        /// <summary>
        /// Creates a form that calls the specified delegate, using the provided arguments, and displays the provided 
        /// text while waiting.
        /// </summary>
        /// <param name="workFn">Method delegate that does the work.</param>
        /// <param name="args">Arguments that are passed to the method delegate.</param>
        /// <param name="waitText">The text to display while waiting.</param>
        /// <param name="style">The progress bar style.</param>
        /// <param name="dialogWidthFactor">The factor by which to adjust the dialog box width.</param>
        public FormProgressBox(DoWorkEventHandler workFn, object args,
            string waitText, ProgressBarStyle style, double dialogWidthFactor)
            : this(workFn, args, waitText, style, dialogWidthFactor, false)
        {

        }

        /// <summary>
        /// Creates a form that calls the specified delegate, using the provided arguments, and displays the provided 
        /// text while waiting. There is also the option to display a cancel button.
        /// </summary>
        /// <param name="workFn">Method delegate that does the work.</param>
        /// <param name="args">Arguments that are passed to the method delegate.</param>
        /// <param name="waitText">The text to display while waiting.</param>
        /// <param name="style">The progress bar style.</param>
        /// <param name="dialogWidthFactor">The factor by which to adjust the dialog box width.</param>
        /// <param name="showCancelButton">True to display a cancel button, which requests cancellation of the work.</param>
        public FormProgressBox(DoWorkEventHandler workFn, object args,
            string waitText, ProgressBarStyle style, double dialogWidthFactor, bool showCancelButton)
		{
			// init the form
            InitializeComponent();
			
			// set display text
            lblWait.Text = waitText;

            // set progress bar properties
            progressBar.Style = style;

            // Override size
            Width = (int)(Width * dialogWidthFactor);

            // Cancel button
            btnCancel.Visible = showCancelButton;

            // Scale the form to the controls that are visible
            if (!showCancelButton)
            {
                // Without the button, the client area ends where the button would start, removing
                // its blank row.
                ClientSize = new Size(ClientSize.Width, btnCancel.Top);
            }
            else
            {
                btnCancel.Text = ConfigProgram.GetLocalizedString("Cancel");
            }
			
			// store parameters used by work
            // Give our service a ProgressWorker object that he can use to report his progress
            _worker = new ProgressWorker();
            // ProgressWorker reports through ReportProgress, which throws unless this is true.
            _worker.WorkerReportsProgress = true;
            // Required for CancelAsync in btnCancel_Click, which otherwise throws
            // InvalidOperationException.
            _worker.WorkerSupportsCancellation = true;
            // The work runs on a pool thread and receives args as e.Argument. Its sender is the
            // ProgressWorker, so it can cast it to report progress, and it must poll
            // CancellationPending to honour Cancel.
            _worker.DoWork += workFn; 
            _worker.ProgressChanged += Work_ProgressChanged; // Setup to receive our service progress updates
			// The dialog closes however the work ends, including on cancellation or an exception,
			// whose message is shown first. e.Cancelled is not read here.
			_worker.RunWorkerCompleted += Work_Completed;

			_args = args;
		}
		#endregion

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // CreateParams is read when the window handle is created, so window style changes
                // have to be made here.
                UserInterface.AddDropShadow(ref cp);
                return cp;
            }
        }

        /// <summary>
        /// Indicates whether the progress operation was cancelled.
        /// </summary>
        public bool Cancelled
        {
            get
            {
                bool result = false;

                if (_worker != null)
                {
                    // True only after the user clicked Cancel, since only the click handler
                    // disables the button. It does not tell whether the work actually stopped.
                    result = !btnCancel.Enabled;
                }

                return result;
            }
        }

		#region Form Events
		/// <summary>
		/// Started from Load so the worker captures the UI synchronization context and its events
		/// arrive on the UI thread.
		/// </summary>
		private void FormProgressBox_Load(object sender, EventArgs e)
		{
			// Call our service function asynchronously
			_worker.RunWorkerAsync(_args);
		}

		// this is triggered by our worker object queue'ing up messages!
        private void Work_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Strings come from sequenced progress reports and styles from SetProgressStyle.
            // Either way the bar value is set as well.
            if (e.UserState is string)
            {
                lblWait.Text = (string)e.UserState;
            }
            else if (e.UserState is ProgressBarStyle)
            {
                progressBar.Style = (System.Windows.Forms.ProgressBarStyle)e.UserState;
            }

            // Progress percent
            progressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Raised on the UI thread, so Close can be called directly. It also ends a ShowDialog
        /// call.
        /// </summary>
        private void Work_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("Error"), e.Error.Message, MessageBoxIcon.Error);
            }

            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The disabled button is what Cancelled reports, and it blocks repeated clicks.
            btnCancel.Enabled = false;
            
            btnCancel.Text = ConfigProgram.GetLocalizedString("Cancelling") + "...";

            // This only sets CancellationPending. The dialog stays open until the work returns.
            _worker.CancelAsync();
        }
		#endregion
    }
}

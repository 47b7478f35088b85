using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

using Torleren.PelnoVik.RuntimeManager.Resources;

namespace Torleren.PelnoVik.RuntimeManager
{
	/// <summary>
	/// Sends messages to the Windows Application event log and a trace file, with warning boxes as
	/// a fallback.
	/// </summary>
	public class ManagerEventLog
	{
		public ManagerEventLog()
		{
			try
			{
				applicationLog = new System.Diagnostics.EventLog("Application");
				applicationLog.Source = eventSource;
				// Check to see if the trace listener is already defined.
				textListener = System.Diagnostics.Trace.Listeners[logName] as System.Diagnostics.TextWriterTraceListener;
				if (textListener == null)
				{
                    // Write the log file to the log folder
                    StringBuilder buffer = new StringBuilder(DiskAid.MAX_PATH);
                    // Fills the buffer with the log folder, up to 260 characters; logFileName adds
                    // the backslash that comes before the file name.
                    DiskAid.GetTorlerenLogFolder(buffer, buffer.Capacity);
                    this.logFileNameFull = buffer.ToString() + logFileName;

					textListener = new System.Diagnostics.TextWriterTraceListener(logFileNameFull, logName);
					System.Diagnostics.Trace.Listeners.Add(textListener);
				}
			}
			catch (Exception)
			{
				NonModalWarning(UIResources.strErrorEventLogSetup);
			}
		}

		/// <summary>
		/// Flushes and takes its own trace listener off the shared list, then stops the warning
		/// thread. Errors are ignored so this can run from the finalizer.
		/// </summary>
		public void Dispose()
		{
			try
			{
				// Only the instance that added the listener has a file name; one that reused
				// another's leaves it in place.
				if (textListener != null && logFileNameFull != null)
				{
					System.Diagnostics.Trace.Listeners.Remove(textListener);
					textListener.Flush();
					textListener.Dispose();
					textListener = null;
				}

				if (nonModalThread != null && nonModalThread.IsAlive)
				{
					nonModalThread.Abort();
				}
			}
			catch (Exception)
			{
			}
		}

		~ManagerEventLog()
		{
			Dispose();
			// Remove log file if empty
			try
			{
				// An instance that reused another's listener has no file name, so this throws and
				// nothing is deleted.
				FileStream fs = File.OpenRead(logFileNameFull);
				long fileSize = fs.Length;
				fs.Close();
				if (fileSize == 0)
					File.Delete(logFileNameFull);
			}
			catch (Exception)
			{
			}
		}

		public void Warning(string message)
		{
			try
			{
				applicationLog.WriteEntry(message, System.Diagnostics.EventLogEntryType.Warning);
				// The event log entry is always written, while the trace line depends on the level
				// of the "General" switch.
				System.Diagnostics.Trace.WriteLineIf(traceSwitch.TraceWarning, DateTime.Now + " Warning: " + message);
			}
			catch (Exception)
			{
				NonModalWarning(UIResources.strErrorEventLogWrite + ":\n" + message);
			}
		}

		public void Error(string message)
		{
			try
			{
				applicationLog.WriteEntry(message, System.Diagnostics.EventLogEntryType.Error);
				System.Diagnostics.Trace.WriteLineIf(traceSwitch.TraceError, DateTime.Now + " Error: " + message);
			}
			catch (Exception)
			{
				NonModalWarning(UIResources.strErrorEventLogWrite + ":\n" + message);
			}
		}

		public void Information(string message)
		{
			System.Diagnostics.Trace.WriteLineIf(traceSwitch.TraceInfo, DateTime.Now + " Info: " + message);
		}

		/// <summary>
		/// Queues the message and starts a dialog thread only if none is running; a running thread
		/// will show it as well. Both are done under the queue's lock, so the dialog thread is the
		/// only one that takes from the queue.
		/// </summary>
		public void NonModalWarning(string message)
		{
			// Create warning messages dialog and message list
			// Assume shortly all dialogs will be closed and messages previously in list cleared
            lock (nonModalMessages)
            {
                nonModalMessages.Enqueue(message);

				if (nonModalThread == null || !nonModalThread.IsAlive)
				{
					try
					{
						nonModalThread = new System.Threading.Thread(new System.Threading.ThreadStart(warningDialog));
						nonModalThread.Start();
					}
					catch (Exception)
					{
					}
				}
            }
		}

		/// <summary>
		/// A call from another thread, such as the start run's, shows the box on the window's thread:
		/// Mono's ShowDialog disables and enables every open form from the thread that shows the
		/// box, and from another thread that raced the window's own painting and froze the manager.
		/// </summary>
		public void ShowError(string message)
		{
			Form window = RuntimeManager.Instance.CrmGui;
			if (window != null && window.IsHandleCreated && window.InvokeRequired)
			{
				window.Invoke(new Action<string>(ShowError), message);
				return;
			}
			MessageBox.Show(message, 
				UIResources.strTitleText, 
				MessageBoxButtons.OK, 
				MessageBoxIcon.Error);
		}

		private void warningDialog()
		{
            // The count is read outside the lock, so a message queued just as the loop ends waits
            // until the next NonModalWarning call starts a new thread.
            while (nonModalMessages.Count > 0)
            {
                // Keep dialog open until all current messages actioned
                string message;
                lock(nonModalMessages)
                {
				    message = nonModalMessages.Dequeue();
                }

				MessageBox.Show(message, 
					UIResources.strTitleText, 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Warning, 
					MessageBoxDefaultButton.Button1, 
					MessageBoxOptions.DefaultDesktopOnly);
			} 
		}

		#region Private instance variable
		private string logFileNameFull;
		private const string eventSource = "Torleren Runtime Manager";
        private const string logFileName = "\\RuntimeManager.log";
        private const string logName = "RuntimeManagerLog";
		private System.Diagnostics.EventLog applicationLog;
		private System.Diagnostics.TextWriterTraceListener textListener;

        private static System.Diagnostics.TraceSwitch traceSwitch = new System.Diagnostics.TraceSwitch("General", "Entire Application");

		private System.Threading.Thread nonModalThread;
		private Queue<string> nonModalMessages = new Queue<string>();
		#endregion
	}
}

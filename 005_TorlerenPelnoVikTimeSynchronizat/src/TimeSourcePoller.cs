using System;
using System.ComponentModel;
using System.Threading;
using Torleren.PelnoVik.TimeSynchronization.Networking;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// Thread will be notified when time sources are available and to retrieve the time accordingly.
    /// </summary>
    internal class TimeSourcePoller : IDisposable
    {
        #region Events
        /// <summary>
        /// Occurs when a remote time source has been changed.
        /// </summary>
        public event EventHandler<RemoteTimeChangedArgs> RemoteTimeChanged;
        #endregion

        #region Private Members
        private TimeClient _timeClient;
        /// <summary>
        /// Auto-reset, so each wait consumes one signal. Several Wakeup calls before the thread
        /// waits give a single poll.
        /// </summary>
        private AutoResetEvent _remoteTimeSourceThreadEvent;
        private Thread _remoteTimeSourceThread;
        private bool _bRunning;
        private bool _disposed;
        #endregion

        // constructor
        public TimeSourcePoller(string timeSourceName, int portNumber)
        {
            _timeClient = new TimeClient(timeSourceName, portNumber);

            // used to notify thread when there is a remote time source available.
            _remoteTimeSourceThreadEvent = new AutoResetEvent(false);

            // start thread
            _remoteTimeSourceThread = new Thread(GetRemoteTimeThread);
            // Host and port in the name tell poller threads apart in a debugger.
            _remoteTimeSourceThread.Name = string.Format("GetRemoteTimeThread_{0}_{1}", timeSourceName, portNumber);
            
            // The thread starts at once and then blocks until the first Wakeup.
            Start();
        }

        /// <summary>
        /// Dispose(false) releases nothing, so the thread keeps running unless Dispose() or Stop()
        /// is called.
        /// </summary>
        ~TimeSourcePoller()
        {
            Dispose(false);
        }

        /// <summary>
        /// Called for cleaning up managed and unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // important for subclasses - use whole Dispose/Dispose(bool) pattern
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Stop comes first because the thread uses the client and the event, which are
                    // released below.
                    Stop(); // signal stop to get remote time thread

                    if (_timeClient != null)
                    {
                        _timeClient.Dispose();
                        _timeClient = null;
                    }

                    if (_remoteTimeSourceThreadEvent != null)
                    {
                        _remoteTimeSourceThreadEvent.Close();
                        _remoteTimeSourceThreadEvent = null;
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Start time source thread.
        /// </summary>
        public void Start()
        {
            // A Thread can be started only once, so calling Start after Stop throws
            // ThreadStateException.
            if (!_bRunning)
            {
                _bRunning = true;

                _remoteTimeSourceThread.Start();
            }
        }

        /// <summary>
        /// Stop time source thread.
        /// </summary>
        public void Stop(Object sender, DoWorkEventArgs e)
        {
            // Matches DoWorkEventHandler, so stopping can run as the work of a FormProgressBox.
            Stop();
        }
        public void Stop()
        {
            // Cleared before Wakeup so the released thread sees false and leaves its loop.
            _bRunning = false;

            Wakeup(); // Allow stop event in time source thread to succeed

            _timeClient.Disconnect();

            // Waits with no timeout, so this blocks until any poll in progress returns.
            _remoteTimeSourceThread.Join();
        }

        /// <summary>
        /// Each call asks for one poll. After Dispose it does nothing because the event is gone.
        /// </summary>
        public void Wakeup()
        {
            if (_remoteTimeSourceThreadEvent != null)
            {
                _remoteTimeSourceThreadEvent.Set();
            }
        }

        /// <summary>
        /// Called after having notified thread that new name of time source to connect to.
        /// </summary>
        protected void GetRemoteTimeThread()
        {
            // WaitOne has no timeout, so polls happen only on Wakeup and the loop ends only after
            // Stop's wakeup.
            while (_bRunning)
            {               
                // Wait for a notification
                if (_remoteTimeSourceThreadEvent.WaitOne())
                {
                    // Do if running and someone is subscribing to this to be notified.
                    if (_bRunning && RemoteTimeChanged != null)
                    {
                        // With no subscribers, a wakeup is consumed without contacting the server.
                        bool success = false;

                        SystemTime remoteTime = default(SystemTime); // should be initialised since function will follow

                        // Connects on every poll. A failed connect or read falls into the
                        // not-available branch.
                        if (_timeClient.Connect())
                        {
                            success = _timeClient.GetRemoteTime(ref remoteTime);
                        }

                        if (success)
                        {
                            DateTime time = CommonTimeMethods.SystemTimeToDateTime(remoteTime).ToLocalTime();

                            // If the listening object is closed by the user during this time,
                            // then an exception will be thrown. Hence, check null references
                            // again before raising RemoteTimeChanged.
                            if (RemoteTimeChanged != null && _timeClient != null)
                            {
                                // Raised on the poller thread, so UI subscribers must marshal to
                                // their own thread. time.ToString uses the current culture's
                                // format.
                                RemoteTimeChanged(this, new RemoteTimeChangedArgs(_timeClient.TimeSourceHostName, time.ToString()));
                            }
                        }
                        else
                        {
                            // Dropping the connection makes the next poll connect afresh.
                            _timeClient.Disconnect();

                            if (RemoteTimeChanged != null && _timeClient != null)
                            {
                                RemoteTimeChanged(this, new RemoteTimeChangedArgs(_timeClient.TimeSourceHostName, ConfigProgram.GetLocalizedString("NotAvailable")));
                            }
                        }
                    }
                }
            }

            if (_timeClient.Connected)
            {
                _timeClient.Disconnect();
            }
        }

    }

    /// <summary>
    /// Time is display text: either the formatted local time or the localized NotAvailable string.
    /// </summary>
    internal class RemoteTimeChangedArgs : EventArgs
    {
        public string RemoteTimeSourceName;
        public string Time;

        public RemoteTimeChangedArgs(string remoteTimeSourceName, string time)
        {
            RemoteTimeSourceName = remoteTimeSourceName;
            Time = time;
        }
    }
}

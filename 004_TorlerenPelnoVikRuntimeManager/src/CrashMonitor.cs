using System;
using System.Timers;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Class for monitoring the torleren process for crashes
    /// </summary>
    public class CrashMonitor
    {
        readonly int MESSAGE_TIMEOUT = (1000 * 30); // Default to 30 seconds        
        TorlerenProcess process;
        Timer timer;
        int retry;
        InstanceStateEnum previousState;
        bool monitoring;

        ElapsedEventHandler timeout;
        MessageReceivedEventHandler messageReceived;

        /// <summary>
        /// Constructor taking TorlerenProcess object instance
        /// </summary>
        /// <param name="process">TorlerenProcess instance</param>
        public CrashMonitor(TorlerenProcess process) : this()
        {
            this.process = process;
        }

        CrashMonitor()
        {
            retry = 0;

            timer = new Timer();
            // Single-shot so each timeout is handled once and then rearmed explicitly.
            timer.AutoReset = false;
            // Set up the timer interval with the message timeout value
            timer.Interval = MESSAGE_TIMEOUT;

            // Prepare event handlers
            timeout = new ElapsedEventHandler(timerElapsed);
            messageReceived = new MessageReceivedEventHandler(instanceMessageReceived);            
        }

        // Used in unit testing
        CrashMonitor(TorlerenProcess process, int messageTimeout) : this(process)
        {
            MESSAGE_TIMEOUT = messageTimeout;
            timer.Interval = MESSAGE_TIMEOUT;
        }

        /// <summary>
        /// InstanceState associated with the process before stopping monitoring
        /// </summary>
        public InstanceStateEnum PreviousState
        {
            get
            {
                return this.previousState;
            }
        }

        /// <summary>
        /// No of time the process be have been tried
        /// </summary>
        public int Retry
        {
            get
            {
                return this.retry;
            }
        }

        /// <summary>
        /// The value of time out set by message in monitoring
        /// </summary>
        public int MessageTimeout
        {
            get
            {
                return this.MESSAGE_TIMEOUT;
            }
        }

        /// <summary>
        /// Starts the monitoring of the torleren process
        /// </summary>
        public void Start()
        {
            retry = 0;
            // Reset the timer interval
            timer.Interval = MESSAGE_TIMEOUT;

            // The flag keeps handlers from being attached twice when Start is called again; a
            // second Start only resets the retry count and timer.
            if (!monitoring)
            {
                // Setup event hanlders
                process.InstanceMessageReceived += messageReceived;
                timer.Elapsed += timeout;
                monitoring = true;
            }

            timer.Start();
        }

        /// <summary>
        /// Stops the monitoring of the torleren process
        /// </summary>
        public void Stop()
        {
            timer.Stop();

            if (monitoring)
            {
                // Remove event hanlders
                process.InstanceMessageReceived -= messageReceived;
                timer.Elapsed -= timeout;
                monitoring = false;
            }
        }

        /// <summary>
        /// Event thrown when a message is received from the running process
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">MessageRecievedEventArgs arguments</param>
        private void instanceMessageReceived(Object sender, MessageReceivedEventArgs e)
        {
            // Any message proves the process is alive, so the retry count and timer are reset.
            retry = 0;
            timer.Interval = MESSAGE_TIMEOUT;
            timer.Start();

            // If the process was hanging and there was a message received, 
            // restore the process's state to the previous state
            if (process.ProcessStatus.State == InstanceStateEnum.Hanging)
            {
                process.ProcessStatus.State = previousState;
            }
        }

        /// <summary>
        /// Timer out event thrown if the process has not sent a message
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">ElapsedEventCallback arguments</param>
        private void timerElapsed(Object sender, ElapsedEventArgs e)
        {
            // Only perform an action if the process is not in an exeception state
            if (process.ProcessStatus.State != InstanceStateEnum.Exception)
            {
                // With the default 30 seconds and 3 retries, Hanging is set after about 2 minutes
                // of silence: the first timeout plus 3 retries.
                if (retry < RuntimeManager.Instance.TorlerenConfiguration.NotRespondingRetries)
                {
                    if (process.ProcessRunning)
                    {
                        // Just reset the timer
                        retry++;
                        timer.Start();
                    }
                    else
                    {
                        // If process no longer running set state to stopped
                        process.ProcessStatus.State = InstanceStateEnum.Stopped;
                    }
                }
                else
                {
                    // If the maximum number of tries has been met, set to appropriate state
                    previousState = process.ProcessStatus.State;
                    process.ProcessStatus.State = (process.ProcessRunning ?
                        InstanceStateEnum.Hanging : InstanceStateEnum.Stopped);
                }
            }
        }        
    }    
}

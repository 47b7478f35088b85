/*
 * Runs the manager as a single-instance Windows Forms application and keeps its shared state in
 * one static instance. Main attaches the form Load and second-launch handlers before Run. On form
 * load, the code either starts the configured processes or, when a Torleren process already runs,
 * only rebuilds configuration, the list view and a status broadcast. StartCRM loads configuration,
 * builds a new process collection and may start every process. Shutdown has two phases:
 * StartShutdown records one mode under a lock and stops all processes, then DoShutdown, once every
 * process is Stopped, acts on that mode and resets it to None.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Singleton instance class
    /// </summary>
    
    public class RuntimeManager : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {        
        /// <summary>
        /// Shutdown modes of Runtime Manager
        /// </summary>
        public enum ShutdownModes
        {
            /// <summary>
            /// The numeric value of each mode is passed on the command line by spawnRsCite32, so
            /// member order matters: None is 0, Reboot is 4 and PowerOff is 7.
            /// </summary>
            None,
            Shutdown,
            Restart,
            LogOff, 
            Reboot,
            AsYouWish,
            NotOriginator,
            PowerOff      
        }		

        /// <summary>
        /// Singleton Object of RuntimeManager class
        /// </summary>
        public static readonly RuntimeManager Instance = new RuntimeManager();

        /// <summary>
        /// Replaced with a new collection on every configuration load, so anything holding an older
        /// reference keeps the previous processes.
        /// </summary>
        TorlerenProcessCollection torlerenProcesses;
        TorlerenConfiguration configuration;
        ManagerEventLog log;
        ICommunication communication;
        string[] commandLineArgs;        
        /// <summary>
        /// Guards shutdownMode and systemShutdownFlag while StartShutdown records a request and
        /// DoShutdown consumes it.
        /// </summary>
        object shutdownModeLock = new Object();	
        /// <summary>
        /// Starts as None, meaning no shutdown is pending; StartShutdown accepts a new mode only
        /// while it is None.
        /// </summary>
        ShutdownModes shutdownMode;
        /// <summary>
        /// Set when a shutdown is requested; cleared by DoShutdown once all processes have stopped,
        /// and by StartCRM.
        /// </summary>
        bool systemShutdownFlag;
        
        /// <summary>
        /// Constructor for RuntimeManager class
        /// </summary>
        RuntimeManager()
        {            
            // In single-instance mode a second launch hands its command line to the running
            // instance through StartupNextInstance, which crmStartupNextInstance handles.
            IsSingleInstance = true;
            EnableVisualStyles = true;            
            torlerenProcesses = new TorlerenProcessCollection();           
        }

        /// <summary>
        /// Collection of TorlerenProcess objects
        /// </summary>
        public TorlerenProcessCollection TorlerenProcesses
        {
            get
            {
                return this.torlerenProcesses;
            }
        }

        /// <summary>
        /// TorlerenConfiguration object
        /// </summary>
        public TorlerenConfiguration TorlerenConfiguration
        {
            get
            {
                // Created lazily from commandLineArgs on first access; loadConfiguration later
                // reuses or resets this same object.
                if (configuration == null)
                {
                    configuration = new TorlerenConfiguration(this.commandLineArgs);
                }
                return configuration;
            }
        }

        /// <summary>
        /// ManagerEventLog Object
        /// </summary>
        public ManagerEventLog EventLog
        {
            get
            {
                // Created only when nothing was assigned, so a log set through the setter is kept.
                if (this.log == null)
                {
                    this.log = new ManagerEventLog();
                }

                return this.log;
            }
            set
            {
                //used in Unit testing
                this.log = value;
            }
        }

        /// <summary>
        /// Communication Object
        /// </summary>
        public ICommunication Communication
        {
            get
            {
                // Lazily creates the window-message implementation unless one was assigned;
                // crmGuiLoad replaces it directly at form load.
                if (this.communication == null)
                {
                    this.communication = new WindowMessageCommunication();
                }

                return this.communication;
            }
            // Using an interface object used in Unit Testing
            set
            {
                this.communication = value;
            }
        }

        /// <summary>
        /// CRM GUI Object
        /// </summary>
        public UserInterface CrmGui
        {
            get
            {
                // Returns null when MainForm is not a UserInterface.
                return this.MainForm as UserInterface;
            }
            set
            {
                this.MainForm = value;
            }
        }

        /// <summary>
        /// Whether shutdown flag is set 
        /// </summary>
        public bool SystemShutdownFlag
        {
            get
            {
                return this.systemShutdownFlag;
            }
        }

        /// <summary>
        /// Main Function handler for the Application
        /// </summary>
        /// <param name="args">arguments to application</param>
        [STAThread]
        public static void Main(string[] args)
        {            
            // Startup exceptions are logged and shown here, so the event log below is still
            // disposed.
            try
            {
                // Handlers are attached before Run, because Run raises the form's Load event and
                // forwards later launches to StartupNextInstance.
                Instance.StartupNextInstance += new Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventHandler(crmStartupNextInstance);
                // Stored so that the lazy TorlerenConfiguration getter and loadConfiguration read
                // the launch arguments.
                Instance.commandLineArgs = args;
                Instance.MainForm = new UserInterface();
                Instance.MainForm.Load += new EventHandler(crmGuiLoad);                
                Instance.Run(args);   
            }
            catch (Exception ex)
            {
                // An exception escaping startup or the message loop is logged and shown, and
                // execution still reaches the disposal below.
                Instance.EventLog.Error(ex.Message);
                Instance.EventLog.ShowError(ex.Message);
            }

            // Any exception from disposal is swallowed so that exit continues.
            try
            {
                // dispose manager event log
                if (Instance.log != null)
                {
                    Instance.log.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts running of CRM Application
        /// </summary>
        /// <param name="forceRun">Whether force running of CRM</param>
        public void StartCRM(bool forceRun)
        {			
			// Clears a flag left by a shutdown; Restart calls this method after all processes have
			// stopped.
			systemShutdownFlag = false;    
            // Throws InvalidConfigurationException for a bad configuration before the GUI or any
            // process is touched; the callers catch it.
            initializeRuntimeManager();
            // forceRun overrides the configured StartProcesses, so Restart, which passes true,
            // brings the processes back even if they are configured not to start.
            this.CrmGui.Initialize(forceRun || TorlerenConfiguration.StartProcesses);
            // start the configured processes
            if (forceRun || TorlerenConfiguration.StartProcesses)
            {
                torlerenProcesses.StartAll();        
            }       
        }

        /// <summary>
        /// Starts the steps to shut down CRM
        /// </summary>
        /// <param name="nShutdownMode">Specifies the shutdown mode</param>
        public void StartShutdown(ShutdownModes nShutdownMode)
        {
            // The lock makes the check and the set atomic. Of concurrent requests, only the first
            // one made while the mode is None is recorded; later ones are ignored until DoShutdown
            // resets the mode.
            lock (this.shutdownModeLock)
            {
                if (this.shutdownMode == ShutdownModes.None)
                {
                    this.shutdownMode = nShutdownMode;
                    this.systemShutdownFlag = true;
                    // Only asks the processes to stop; the action for the mode runs later in
                    // DoShutdown, once every process is Stopped.
                    torlerenProcesses.StopAll();
                }
            }
        }

        /// <summary>
        /// Performs the actions to shut down CRM
        /// </summary>
        public void DoShutdown()
        {
            // Has no effect while any process is not yet Stopped, so only a call made after the
            // last process stops acts on the mode.
            if (areAllTorlerenProcessesExited())
            {
                lock (shutdownModeLock)
                {
					this.systemShutdownFlag = false;
                    // Handle every shutdown mode
                    switch (this.shutdownMode)
                    {
                        case ShutdownModes.Shutdown:
                        case ShutdownModes.AsYouWish:
                            this.shutdownMode = ShutdownModes.None;
                            // When ExitAfterShutdown is false, the application keeps running with
                            // no processes and can be started again.
                            if (configuration.ExitAfterShutdown)
                            {
                                Application.Exit();
                            }
                            break;

                        case ShutdownModes.Restart:
                            this.shutdownMode = ShutdownModes.None;
                            // Reloads configuration and starts all processes whatever the
                            // StartProcesses setting says.
                            StartCRM(true);
                            break;

                        case ShutdownModes.LogOff:
                        case ShutdownModes.Reboot:
                        case ShutdownModes.PowerOff:
                            // Receives the current mode before it is reset; for example, Reboot
                            // produces the argument -m4.
                            spawnRsCite32(shutdownMode);
                            this.shutdownMode = ShutdownModes.None;
                            Application.Exit();                            
                            break;

                        case ShutdownModes.None:
                            break;

                        // NotOriginator reaches this branch. It is only logged and shutdownMode
                        // stays set, so StartShutdown ignores new requests until the mode returns
                        // to None.
                        default:
                            EventLog.Information(String.Format("Unknown Shutdown Mode - {0}.", this.shutdownMode));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves a value indicating whether in any Torleren Process is running
        /// </summary>
        /// <returns></returns>
        public static bool IsTorlerenRunning()
        {
            // Returns true if any running process yields a name string whose first comma-separated
            // field is a valid component string; processes without a string are skipped.
            bool isRunning = false;

            // Any exception, for example from enumerating processes, is swallowed; the method then
            // returns false, since a match would already have ended the loop.
            try
            {
                // Get all process names
                Process[] allProcesses = Process.GetProcesses();
                string[] processKeys;
                
                // Iterate all processes
                foreach (Process p in allProcesses)
                {
                    // Check for a Torleren process name
                    string name = InterOpUtil.GetTorlerenProcessString(p.Id); 
                    // Identify the process name
                    if (name != null)
                    {
						processKeys = name.Split(',');
                        // The assignment sits inside the condition, so the loop stops at the first
                        // valid match with isRunning true; otherwise it ends false.
                        if (isRunning = TorlerenComponent.IsValidComponentString(processKeys[0]))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return isRunning;
        }

        private void loadConfiguration(string[] args)
        {
            if (configuration == null)
            {
                configuration = new TorlerenConfiguration(args);
            }
            else
            {
                TorlerenConfiguration.ResetConfiguration(args);
            }

            // Throw appropriate exceptions based on configuration
            string exceptionMessage;
            // An empty or missing project path ends loading before Communication or the process
            // collection is touched.
            if (String.IsNullOrEmpty(configuration.ProjectPath))
            {
                exceptionMessage = Resources.UIResources.strNoProjectSelected;
                throw new InvalidConfigurationException(exceptionMessage);
            }

            // Removes every current MessageReceived subscriber, so only handlers attached from
            // this point on see incoming messages.
            Communication.ClearMessageReceived();
            torlerenProcesses = new TorlerenProcessCollection();
            List<TorlerenProcessDetails> details = configuration.ProcessDetails;

            foreach (TorlerenProcessDetails detail in details)
            {
                // Valid CPU indexes run from 0 to ProcessorCount - 1. With 4 processors, Cpu 4
                // throws and the message reports 3 as the highest index.
                if (detail.Cpu < 0 || detail.Cpu >= Environment.ProcessorCount)
                {
                    exceptionMessage = String.Format(Resources.UIResources.strInvalidCpuConfiguration,
                        detail.Cpu, (Environment.ProcessorCount - 1));
                    throw new InvalidConfigurationException(exceptionMessage);
                }
                torlerenProcesses.Add(new TorlerenProcess(configuration.CommandLineArgs,
                        detail.Components.ToArray(), detail.Cpu, detail.ProcessId));
            }

            // Runs last, after every per-process CPU check has passed.
            configuration.CheckDuplicateServer();
        }
        
        private void spawnRsCite32(ShutdownModes shutdownMode)
        {        
            Process process = new Process();

            process.StartInfo.FileName = Path.Combine(configuration.BinPath, "RsCite32.exe");
            // Passes the mode number, the INI path in quotes so spaces survive, and this process's
            // id; for Reboot the arguments begin with -m4.
            process.StartInfo.Arguments = String.Format("-m{0} -I\"{1}\" -H{2}",
                (int)shutdownMode, configuration.INIPath, Process.GetCurrentProcess().Id);
            // Started without waiting; DoShutdown exits the application right after this call.
            process.Start();
        }

        private void initializeRuntimeManager()
        {
            // Loading comes first because it replaces the process collection and can throw before
            // the list view is rebuilt or anything is broadcast.
            loadConfiguration(commandLineArgs);            
            CrmGui.InitializeListView();
            // Broadcast to all windows as a Status message; SendMessage puts this manager's hidden
            // window handle in WParam, so every receiver gets that handle.
            Communication.SendMessage(new CommunicationMessage(null, CommunicationMessage.BroadCastID, CommunicationMessageTypeEnum.Status, 0, string.Empty));
        }

        private static void crmStartupNextInstance(object sender, Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs e)
        {            
            // Setting TopMost and then clearing it brings the existing window to the front without
            // leaving it pinned above other windows.
            Instance.MainForm.TopMost = true;
            Instance.MainForm.Show();
            Instance.MainForm.Activate();
            Instance.MainForm.TopMost = false;

            try
            {
                // Arguments from the new launch are adopted only when no Torleren process runs;
                // otherwise the window is just shown.
                if (!RuntimeManager.IsTorlerenRunning())
                {
                    // e.CommandLine is a read-only collection, so it is copied into a new array.
                    Instance.commandLineArgs = new string[e.CommandLine.Count];
                    e.CommandLine.CopyTo(Instance.commandLineArgs, 0);
                    Instance.StartCRM(false);
                }
            }
            catch (InvalidConfigurationException ex)
            {
                Instance.EventLog.Error(ex.Message);
                Instance.EventLog.ShowError(ex.Message);
            }            
        }

        private static void crmGuiLoad(object sender, System.EventArgs e)
        {
            // Assigned directly rather than through the lazy getter, so the form load always
            // starts with a fresh instance.
            Instance.communication = new WindowMessageCommunication();
            try
            {
                // When processes are already running, configuration, the list view and the status
                // broadcast are redone but nothing is started.
                if (!RuntimeManager.IsTorlerenRunning())
                {
                    Instance.StartCRM(false);
                }
                else
                {
                    Instance.initializeRuntimeManager();
                }
            }
            catch (InvalidConfigurationException ex)
            {
                Instance.EventLog.Error(ex.Message);
                Instance.EventLog.ShowError(ex.Message);
                // A bad configuration at first load ends the application after the error is shown.
                Application.Exit();
            }            
        }

        /// <summary>
        /// Determines whether the torleren processes have exited
        /// </summary>
        /// <returns>True if the processes have exit, false otherwise</returns>
        private bool areAllTorlerenProcessesExited()
        {
            // Starts true, so an empty collection counts as all exited; otherwise every process
            // must be in the Stopped state.
            bool allStopped = true;
            foreach (ITorlerenProcess process in torlerenProcesses)
            {
                allStopped = allStopped && process.ProcessStatus.State == InstanceStateEnum.Stopped;
            }

            return allStopped;
        }
    }
}

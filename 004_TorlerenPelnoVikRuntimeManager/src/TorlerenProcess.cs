using System;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Text;

using Torleren.PelnoVik.RuntimeManager.Resources;

namespace Torleren.PelnoVik.RuntimeManager
{
	/// <summary>
	/// Torleren Process wrapper class.  Used to detect application crashes and PelnoVik instantiations.
	/// </summary>
	public class TorlerenProcess : ITorlerenProcess
	{
		#region Member variables

		// fields
		private const string SCADA_EXE = "Torleren32.exe";
		private const string CONNECTOR_EXE = "Connector.exe";

		private string[] commandLineArgs;
		private ProcessStatus status;
		private CrashMonitor crashMonitor;

		// Citec executable details
		private readonly TorlerenComponent[] components;
		private readonly int cpu;
		
		private string projectName			= string.Empty;
		private DateTime compileTime		= DateTime.MinValue;

		private DateTime startTime			= DateTime.MinValue;

		private readonly string binPath		= string.Empty;

		/// <summary>
		/// Process associated with the PelnoVik process started by this instance of the Runtime Manager
		/// </summary>
		private Process procInfo;
		private bool attached				= false;
		private bool restartFlag			= false;

		private EventHandler processExited;

		private Thread exitThread;

		// Guards the manager's processor affinity while a child is started on its CPU
		private static readonly object affinityLock = new object();

		// constants
		private readonly char textSeperator	= ',';
		#endregion

		#region Constructors

		public TorlerenProcess(string[] commandArgs, TorlerenComponent[] components, int cpu, int winProcId) : this(commandArgs, components, cpu)
		{
			attachToProcess(winProcId);
		}

		public TorlerenProcess(string[] commandArgs, TorlerenComponent[] components, int cpu) : this()
		{
			this.commandLineArgs = commandArgs;

			this.components = components;
			this.cpu = cpu;

			RuntimeManager.Instance.Communication.MessageReceived += new MessageReceivedEventHandler(communicationMessageReceived);
		}

		private TorlerenProcess()
		{
			this.commandLineArgs = new string[0];

			this.components = new TorlerenComponent[0];
			this.cpu = 0;

			procInfo = new Process();	

			status = new ProcessStatus(this);

			crashMonitor = new CrashMonitor(this);

			processExited = new EventHandler(procInfoExited);

			this.binPath				= RuntimeManager.Instance.TorlerenConfiguration.BinPath;
		}

		#endregion
		
		#region Operators

		/// <summary>
		/// Return the string representation of this class.
		/// The string returned is a delimited string of the component names
		/// </summary>
		/// <returns>Comma seperated list of component names</returns>
		public override string ToString()
		{
			StringBuilder sbMain = new StringBuilder();

			foreach(TorlerenComponent torlerenComponent in components)
			{
				if(sbMain.Length > 0)
				{
					sbMain.Append(this.textSeperator);
				}
				sbMain.Append(torlerenComponent.Name);
			}

			return sbMain.ToString();
		}

		public bool Contains(TorlerenComponent[] torlerenComponents)
		{
			return TorlerenComponent.IsSameComponents(this.components, torlerenComponents);

		}

		#endregion

		#region Public Interface

		public event MessageReceivedEventHandler InstanceMessageReceived;

		/// <summary>
		/// Status Object for the given process
		/// </summary>
		public ProcessStatus ProcessStatus
		{
			get
			{
				return status;
			}
		}

		/// <summary>
		/// Gets the CPU of the process
		/// </summary>
		public int CPU
		{
			get
			{
				return cpu;
			}
		}

		/// <summary>
		/// Indiciates if the process is currently running or not
		/// </summary>
		public bool ProcessRunning
		{
			get
			{
				try
				{
					// Id and HasExited throw InvalidOperationException when no process is
					// associated, which is reported as not running.
					return (attached ? ((procInfo.Id != 0)  && (!procInfo.HasExited)) : false);
				}
				catch (InvalidOperationException)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Returns the current Windows Process ID of the running process (If running)
		/// </summary>
		public int ProcessID
		{
			get
			{
				try
				{
					return (attached ? procInfo.Id : 0);
				}
				catch (System.Exception)
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// Returns the current Windows Process ID of the running process (If running) as a string
		/// </summary>
		public string ProcessIDString
		{
			get
			{
				int pID = this.ProcessID;

				if(pID == 0)
				{
					return string.Empty;
				}
				else
				{
					return pID.ToString();
				}
			}
		}

		/// <summary>
		/// Returns the last process ID (regardless if it is running or not)
		/// </summary>
		public int SavedProcessID
		{
			get
			{
				try
				{
					// Reads the Id even after detaching, so the last known ID survives an exit;
					// procInfo has no process after a failed attach, which lands in the catch and
					// gives 0.
					return this.procInfo.Id;
				}
				catch (System.Exception)
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// Returns the process/application identifier (Object)
		/// </summary>
		public object Identity
		{
			get 
			{
				return this;
			}
		}

		/// <summary>
		/// Come seperated list of the components associated with this process
		/// </summary>
		public string ComponentString
		{
			get
			{
				StringBuilder componentString = new StringBuilder(128);

				foreach(TorlerenComponent torlerenComponent in components)
				{
					if(componentString.Length > 0)
					{
						componentString.Append(',');
					}

					componentString.Append(torlerenComponent.ToString());
				}

				return componentString.ToString();
			}
		}

		/// <summary>
		/// Name of the project currently running
		/// </summary>
		public string ProjectName
		{
			get
			{
				return projectName;
			}
		}

		/// <summary>
		/// The date the project was last compiled
		/// </summary>
		public DateTime CompileTime
		{
			get
			{
				return compileTime;
			}
		}

		/// <summary>
		/// The date and time that this process was started
		/// </summary>
		public DateTime StartTime
		{
			get
			{
				return startTime;
			}
		}

		/// <summary>
		/// Indicates whether or not the process was started by the Runtime Manager or if the 
		/// process was stared by a different Runtime Manager
		/// </summary>
		public bool AttachedProcess
		{
			get
			{
				return this.attached;
			}
		}

		/// <summary>
		/// Indicates whether or not to auto restart the process
		/// </summary>
		public bool ShouldAutoRestart
		{
			get 
			{ 
				return autoRestart(); 
			}
		}

		/// <summary>
		/// Whether the process needs to be restarted once the process is stopped
		/// If this is true, when the process stops the Runtime Manager should attemp to restart again
		/// </summary>
		public bool RestartFlag
		{
			get 
			{ 
				return restartFlag; 
			}
			set
			{ 
				restartFlag = value;
			}
		}

		public string TypeString
		{
			get
			{
				string strType = string.Empty;

				if(components.Length == 1)
				{
					strType = TorlerenComponents.EnumToLocalisedString( components[0].Type );
				}
				else if(components.Length > 1)
				{
					strType = UIResources.strMixed;
				}

				return strType;
			}
		}


		/// <summary>
		/// Starts the instance
		/// </summary>
		public void Start()
		{
			if(ProcessRunning)
			{
				RuntimeManager.Instance.EventLog.Information("Start command ignored as process is already started.");
				return;
			}

			if (components == null || components.Length <= 0)
			{
				RuntimeManager.Instance.EventLog.Information( "Start command ignored as process has no component specified.");
				return;
			}

			// Only the first component decides which executable is launched; the rest are passed
			// through on the command line.
			if (TorlerenComponentEnum.Connector == components[0].Type)
			{
				startConnector();
			}
			else
			{
				startSCADA();
			}

			// Start time is captured before the Exited handler and crash monitor are attached. It
			// is the baseline restartAfterTime measures elapsed run time from.
			startTime	= procInfo.StartTime;

			// The handler is detached again in procInfoExited, so each start adds exactly one
			// subscription.
			procInfo.Exited += processExited;

			crashMonitor.Start();
		}

		/// <summary>
		/// Stops the instance
		/// </summary>
		public void Stop()
		{
			// A running exit thread, a process that is not running, or a stop already in progress
			// all make this call a no-op apart from correcting a stale state.
			if( (exitThread != null && exitThread.IsAlive) || 
				(!ProcessRunning) ||
				(status.State == InstanceStateEnum.Stopping) ||
				(status.State == InstanceStateEnum.Stopped) )
			{
				// Set the state to stopped if, for some reason, it is still set. 
				if (( !ProcessRunning ) &&
					(status.State != InstanceStateEnum.Stopped) )
				{
					status.State = InstanceStateEnum.Stopped;	
				}

				RuntimeManager.Instance.EventLog.Information("Stop command ignored as process is already stopped.");
				return;
			}

			// If the state of the process is hanging then just kill it
			if (ProcessRunning && status.State == InstanceStateEnum.Hanging)
			{
				this.procInfo.Kill();
				return;
			}

			StopTypeEnum	stopType;

			// A stop during start-up is sent with a different stop type so the process can abort
			// its start sequence.
			if(status.State == InstanceStateEnum.Starting)
			{
				stopType = StopTypeEnum.Start;
			}
			else
			{
				stopType = StopTypeEnum.Normal;
			}

			try
			{
				CommunicationMessage message = new CommunicationMessage(this.Identity, this.ProcessID, CommunicationMessageTypeEnum.Stop, (int)stopType, string.Empty);

				RuntimeManager.Instance.Communication.SendMessage(message);
			}
			catch (Exception)
			{
				status.Message = string.Format(UIResources.strShutDownErr, this.ToString());
				RuntimeManager.Instance.EventLog.Warning(status.Message);
				RuntimeManager.Instance.EventLog.NonModalWarning(status.Message);
			}
		}

		/// <summary>
		/// Restarts the instance (stops it and schedules it to be started again)
		/// </summary>
		public void Restart()
		{
			// Set before Stop so the flag is already visible when the exit is handled.
			restartFlag = true;

			Stop();
		}

		/// <summary>
		/// Shows the instances kernel window
		/// </summary>
		public void ShowKernel()
		{
			try
			{
				CommunicationMessage message = new CommunicationMessage(this.Identity, this.ProcessID, CommunicationMessageTypeEnum.Kernel, 1, string.Empty);

				// Lets the target process bring its window to the foreground. Windows otherwise
				// blocks focus changes from a background process.
				InterOpUtil.AllowSetForegroundWindow(this.ProcessID);

				RuntimeManager.Instance.Communication.SendMessage(message);
			}
			catch (Exception)
			{
				status.Message = string.Format(UIResources.strShowKernelErr, this.ToString());
				RuntimeManager.Instance.EventLog.Warning(status.Message);
				RuntimeManager.Instance.EventLog.NonModalWarning(status.Message);
			}
		}

		/// <summary>
		/// This is the start method that starts SCADA 
		/// </summary>
		public void startSCADA()
		{
			string pelnoVik = getPelnoVikPath();
											
			// Set the COMPILE DATE/TIME and PROJECT NAME
			this.projectName = RuntimeManager.Instance.TorlerenConfiguration.ProjectName;

			try
			{
				// The project timestamp is a Windows file time; an unparsable or missing value
				// leaves the compile time at MinValue.
				long stamp	= long.Parse( RuntimeManager.Instance.TorlerenConfiguration.ProjectTimestamp );
				compileTime = DateTime.FromFileTime(stamp);
			}
			catch (Exception)
			{
				compileTime = DateTime.MinValue;
			}

			// Setup process start info
			procInfo.StartInfo.FileName			= pelnoVik;
			// Arguments are the caller's arguments, then the component list in brackets, then the
			// CPU number. For example a component string of "A,B" on cpu 2 appends " /R[A,B]
			// /C:2".
			procInfo.StartInfo.Arguments		= string.Join(" ",commandLineArgs);
			procInfo.StartInfo.Arguments	   += string.Format(" /R[{0}]",this.ComponentString);
			procInfo.StartInfo.Arguments	   += string.Format(" /C:{0}",this.cpu);
			procInfo.StartInfo.UseShellExecute	= false;
			// Without this the Exited event never fires and the stop and crash handling never
			// runs.
			procInfo.EnableRaisingEvents		= true;

			// Set processor affinity
			lock(affinityLock)
			{
				IntPtr currentAffinity	= Process.GetCurrentProcess().ProcessorAffinity;

				try
				{
					Process.GetCurrentProcess().ProcessorAffinity	= new IntPtr(processorAffinity);
				}
				catch (Exception)
				{
					string strMessage = string.Format(UIResources.strProcessorAffinityError, 
						this.cpu, this.ToString() );

					RuntimeManager.Instance.EventLog.Warning(strMessage);
					RuntimeManager.Instance.EventLog.NonModalWarning(strMessage);
				}

				try
				{
					// Attached only when Start reports that a new process was launched.
					// ProcessRunning and ProcessID read false and 0 until then.
					this.attached					= procInfo.Start();
				}
				finally
				{
					// Restored even when setting the affinity or starting the process failed.
					Process.GetCurrentProcess().ProcessorAffinity	= currentAffinity;
				}
			}
		}

		/// <summary>
		/// This is the start method for Connector
		/// </summary>
		public void startConnector()
		{
			string connector							= getConnectorPath();

			procInfo.StartInfo.FileName					= connector;
			procInfo.StartInfo.Arguments				= string.Join(" ",commandLineArgs);
			procInfo.StartInfo.Arguments			   += string.Format(" /R[{0}]",this.ComponentString);
			procInfo.StartInfo.UseShellExecute			= false;
			procInfo.EnableRaisingEvents				= true;
			this.attached								= procInfo.Start();
		}

		#endregion

		#region Private Properties and Helpers

		/// <summary>
		/// Processor affinity mask in integer form (for SetProcessorAffinity)
		/// </summary>
		private int processorAffinity 
		{ 
			get 
			{ 
				// Bit mask with only the bit for this CPU set, e.g. cpu 0 gives 1, cpu 3 gives 8.
				// A cpu of 31 or more does not give a usable single-CPU mask in an int.
				return (1 << cpu); 
			} 
		}

		#endregion
		
		#region Event-handling methods

		/// <summary>
		/// Every instance receives every message, so each one filters on its own identity first.
		/// </summary>
		private void communicationMessageReceived(object sender, MessageReceivedEventArgs e)
		{
			// Is this the correct TorlerenProcess
			if( ! this.Identity.Equals(e.Message.ID) )
			{
				// Not this process
				return;
			}
			
			if(e.Message.MsgType == CommunicationMessageTypeEnum.Start)
			{
				// A Start message from a different process ID re-binds this wrapper to that
				// process. This covers a process that was started outside this manager.
				if ((!this.ProcessRunning) || (this.ProcessID != e.Message.ProcessID))
				{
					procInfo.Exited -= processExited;
					attachToProcess(e.Message.ProcessID);
				}
			}

			if (e.Message.MsgType == CommunicationMessageTypeEnum.RestartProcess)
			{
				Restart();
			}

			// A Stop message from the process asks the whole manager to shut down in the given
			// mode. It is not passed on to ProcessStatus, while all other messages are.
			if(e.Message.MsgType == CommunicationMessageTypeEnum.Stop)
			{
				// This is done in the Runtime Manager itself
				RuntimeManager.ShutdownModes	mode	= (RuntimeManager.ShutdownModes)e.Message.IntField;
				
				RuntimeManager.Instance.StartShutdown(mode);
			}
			else if(this.InstanceMessageReceived != null)
			{
				this.InstanceMessageReceived(this, e);
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread raised by Process. The state update is handed to a separate
		/// thread, and only one such thread runs at a time, so repeated exit events do not overlap.
		/// </summary>
		private void procInfoExited(object sender, EventArgs e)
		{
			attached = false;
			// attached is cleared first so ProcessRunning reads false before any state change is
			// observed.
			procInfo.Exited -= processExited;

			if((exitThread == null) || (exitThread.IsAlive == false))
			{
				try 
				{
					exitThread = new Thread(new ThreadStart(setProcessStopped));
					exitThread.Start();
				} 
				catch (Exception exceptionMsg) 
				{
					RuntimeManager.Instance.EventLog.Error("Unable to start thread: " + exceptionMsg );
				}
			}
		}

		/// <summary>
		/// Stopping the crash monitor first keeps it from reporting the exit as a crash after the
		/// state becomes Stopped.
		/// </summary>
		private void setProcessStopped()
		{
			crashMonitor.Stop();
			
			// Don't set the processs to stopped if the process was in an exception state, otherwise
			// you would lose the State information displayed in the GUI
			if (this.ProcessStatus.State != InstanceStateEnum.Exception) 
			{ 
				this.ProcessStatus.State	= InstanceStateEnum.Stopped;  
			}	
		}

		#endregion
		
		#region Auto restart

		/// <summary>
		/// Helper to determine if the process should attempt a restart
		/// </summary>
		/// <returns>True if the process should be set for auto restart, false if it shouldn't be restarted.</returns>
		private bool autoRestart()
		{
			bool shouldRestart = false;

			// If the process exited with an exception or abnormal ending (not requested by the 
			// user)
			if (this.ProcessStatus.AbnormalExit || this.ProcessStatus.ExceptionExit)
			{
				// If this instance hasn't been explictly cancelled
				if ((! RuntimeManager.Instance.CrmGui.CancellingAll) &&  
					(this.restartAfterTime()))
				{
					// If we haven't changed the configuration then
					if (! RuntimeManager.Instance.TorlerenConfiguration.HasConfigurationChanged() &&
						// and we haven't changed the project then
						! RuntimeManager.Instance.TorlerenConfiguration.HasProjectChanged() &&
						// and it is compiled
						RuntimeManager.Instance.TorlerenConfiguration.Compiled)
					{
						shouldRestart = true;
					}
				}
			}

			return shouldRestart;
		}

		/// <summary>
		/// Indicates whether or not we should restart the process based on the 
		/// amount of time the process has been running (to prevent constant restarts
		/// of processes that exit almost immediately after starting)
		/// </summary>
		/// <returns>True if the elapsed time since the process was started is more than the expected timeframe, false otherwise</returns>
		private bool restartAfterTime()
		{
			return (RuntimeManager.Instance.TorlerenConfiguration.AutoRestartTrigger != TimeSpan.MinValue &&
				DateTime.Now - this.StartTime > RuntimeManager.Instance.TorlerenConfiguration.AutoRestartTrigger );
		}

		#endregion

		#region Helpers

		private string getPelnoVikPath()
		{
			string pelnoVik	= System.IO.Path.Combine(this.binPath, SCADA_EXE);

			if(! System.IO.File.Exists(pelnoVik))
			{
				throw new FileNotFoundException("PelnoVik executable not found", pelnoVik);
			}

			return pelnoVik;
		}

		private string getConnectorPath()
		{
			string connector	= System.IO.Path.Combine(this.binPath, CONNECTOR_EXE);

			if(! System.IO.File.Exists(connector))
			{
				throw new FileNotFoundException("Connector executable not found", connector);
			}

			return connector;
		}

		/// <summary>
		/// A pid of 0 is ignored. A failed lookup, such as a process that has already exited,
		/// leaves a new procInfo with no process associated, not attached.
		/// </summary>
		private void attachToProcess( int pid )
		{
			if(pid != 0)
			{
				try 
				{
					// Retrieve the process by id
					procInfo						= Process.GetProcessById(pid);
					
					procInfo.EnableRaisingEvents	= true;
					procInfo.Exited				   += processExited;

					attached						= true;

					// Now set project name and compile date to nulls since we did not start the process
					projectName						= string.Empty;
					compileTime						= DateTime.MinValue;

					startTime						= procInfo.StartTime;
				}
				catch (Exception)
				{
					procInfo						= new Process();
					attached						= false;
				}
			}
		}

		#endregion
	}
}

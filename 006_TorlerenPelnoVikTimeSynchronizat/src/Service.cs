namespace Torleren.PelnoVik.TimeSynchronization.Service
{
    #region References

    using System;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.Globalization;
    using System.ServiceProcess;
    using System.Threading;
    using Microsoft.Win32;
    using Torleren.PelnoVik.TimeSynchronization.Configuration;
    using Torleren.PelnoVik.TimeSynchronization.Networking;

    #endregion

    /// <summary>
    /// Service program main class.
    /// </summary>
    internal static class ServiceProgram
    {
    #region Main

        /// <summary>
        /// The main entry point for the service.
        /// </summary>
        static void Main()
        {
            // Instantiate the Service.
            using (TimeSyncService timeSyncService = new TimeSyncService())
            {
                // Run the service.
                ServiceBase.Run(timeSyncService);
            }
        }
    #endregion

    #region Event logging

    #region WriteLog

        /// <summary>
        /// Logs the specified message to the event log.
        /// </summary>
        /// <param name="message">message with details of the event</param>
        /// <param name="type">event type (see <see cref="EventLogEntryType"/>)</param>
        /// <param name="eventID">ID of the event</param>
        public static void WriteLog(string message,
                                    EventLogEntryType type,
                                    int eventID)
        {
            // Write the message only if the event is not an info type or we're configured to log info events.
            if ((type != EventLogEntryType.Information) || ShouldLogInformationEvents())
            {
                try
                {
                    // The source name must match the one registered by TimeSyncServiceInstaller,
                    // otherwise the write can fail; a failure is swallowed so logging never breaks
                    // the caller.
                    EventLog.WriteEntry(TimeSyncService.SERVICE_NAME, message, type, eventID);
                }
                catch (Win32Exception)
                {
                    // It's no big deal
                    // Event log write failed
                }
            }
        }

    #endregion

    #region ShouldLogInformationEvents

		/// <summary>
		/// Determines whether we should log informations events.
		/// </summary>
		/// <returns>true when informational events must be logged, false when not</returns>
		private static bool ShouldLogInformationEvents()
		{
			// The registry is read again on every information event, so a change to
			// LogInformationEvents takes effect without a restart, at the cost of one registry
			// load per event.
			ServiceSettings serviceSettings = new ServiceSettings();
			serviceSettings.LoadRegistrySettings();
			return serviceSettings.LogInformationEvents;
		}

		#endregion

	#endregion
   }

	/// <summary>
	/// Time sync Service base class.
	/// </summary>
	internal class TimeSyncService : ServiceBase
	{
	#region Constants
		//
		//  String constants.
		//
		internal const string SERVICE_NAME				= "TimeSyncService";

	#endregion

	#region Enumerations
		/// <summary>
		/// Event log IDs.
		/// </summary>
		public enum EventLogID
		{
			/// <summary>Service started.</summary>
			ID_SERVICE_STARTED = 0,
			/// <summary>Service stopped.</summary>
			ID_SERVICE_STOPPED = 1,
			/// <summary>Service not started.</summary>
			ID_SERVICE_NOT_STARTED = 2,
			/// <summary>Service command received.</summary>
			ID_SERVICE_COMMAND_RECEIVED = 3,
			/// <summary>Service command unknown.</summary>
			ID_SERVICE_COMMAND_UNKNOWN = 4,
			/// <summary>Service command in progress.</summary>
			ID_SERVICE_COMMAND_IN_PROGRESS = 5,
			/// <summary>Service synchronization successful.</summary>
			ID_SERVICE_SYNC_SUCCESSFUL = 6,
			/// <summary>Service synchronization failed due to no response.</summary>
			ID_SERVICE_SYNC_FAILED_NO_RESPONSE = 7,
			/// <summary>Service synchronization failed due to localhost.</summary>
			ID_SERVICE_SYNC_FAILED_LOCALHOST = 8,
			/// <summary>Service couldn't load config file.</summary>
			ID_SERVICE_CONFIG_LOAD_FAILED = 9,
			/// <summary>Service config check event triggered.</summary>
			ID_SERVICE_CONFIG_CHECK_EVENT_TRIGGERED = 10,
			/// <summary>Service config check event ignored.</summary>
			ID_SERVICE_CONFIG_CHECK_EVENT_IGNORED = 11,
			/// <summary>Service config sync event triggered.</summary>
			ID_SERVICE_SYNC_EVENT_TRIGGERED = 12,
			/// <summary>Service sync event ignored.</summary>
			ID_SERVICE_SYNC_EVENT_IGNORED = 13,
		}

	#endregion

	#region Data members
		private TimeSynchronizer		_timeSynchronizer				= null;
		private TimeServer				_timeServer						= null;

		/// <summary>
		/// Shared by OnCustomCommand and Dispose; guards _timeSynchronizer against use while it is
		/// being stopped.
		/// </summary>
		private object					_commandLock					= new object();
		private bool					_disposed						= false;

		private IContainer				components						= null;

        #endregion

	#region Constructor & Destructor

		/// <summary>
        /// Class constructor.
		/// </summary>
		public TimeSyncService()
		{
			// The base class writes no start/stop entries of its own; the service logs through
			// WriteLog, which drops information events unless the settings enable them.
			AutoLog = false;
			InitializeComponent();
		}
		
		/// <summary>
        /// Class destructor.
		/// </summary>
		~TimeSyncService()
		{
			// Finalizer path: with disposing false only the flag is set, and no managed member is
			// touched.
			Dispose(false);
		}

	#endregion

	#region InitializeComponent

		/// <summary>
		/// Initializes the service components.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
			ServiceName = SERVICE_NAME;
		}

	#endregion

	#region Dispose(bool)

		/// <summary>
		/// Releases the unmanaged resources used by the Service and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only
		/// unmanaged resources</param>
		protected override void Dispose(bool disposing)
		{
			// OnStop and OnShutdown both call StopService, and Main's using disposes again; the
			// flag turns later calls into no-ops for these fields, while base.Dispose still runs
			// each time.
			if (!_disposed)
			{
				// Clean-up managed resources.
				if (disposing == true)
				{
                    if (_timeServer != null)
                    {
                        _timeServer.Stop();
						_timeServer.Dispose();
                        _timeServer = null;
                    }

					// Taken as a command takes it, so no command uses the synchronizer while it is stopped.
					lock (_commandLock)
					{
						if (_timeSynchronizer != null)
						{
							_timeSynchronizer.Stop();
							_timeSynchronizer.Dispose();
							_timeSynchronizer = null;
						}
					}
					
					// IMPORTANT: Free all dependent components from the global container (the parent).
					if (components != null) 
					{
						components.Dispose();
						components = null;
					}
				}

				_disposed = true;
			}

	    	base.Dispose(disposing);
		}

	#endregion

	#region Service Events

	#region OnStart

		/// <summary>
		/// Sets things in motion so your service can do its work.
		/// </summary>
        /// <param name="args">arguments passed to the service</param>
		protected override void OnStart(string[] args)
		{
            ServiceSettings serviceSettings = new ServiceSettings();
			try
			{
                // Settings are read once here and handed to the synchronizer, which keeps its own
                // copy of them.
                serviceSettings.LoadRegistrySettings();
                _timeServer = new TimeServer(serviceSettings.ServicePort);
                _timeServer.Start();
                _timeSynchronizer = new TimeSynchronizer(serviceSettings);
                _timeSynchronizer.Start();
				
				ServiceProgram.WriteLog(ConfigProgram.GetLocalizedString("ServiceStarted"), 
                    EventLogEntryType.Information, (int)EventLogID.ID_SERVICE_STARTED);
			}
			catch (Exception ex)
			{
                // The localized text is expected to hold a {0} placeholder for the exception
                // message.
                ServiceProgram.WriteLog(String.Format(CultureInfo.CurrentCulture, 
                    ConfigProgram.GetLocalizedString("ServiceNotStarted"), ex.Message), EventLogEntryType.Warning, (int)EventLogID.ID_SERVICE_NOT_STARTED);
				// Rethrown so the service control manager sees the start as failed; objects
				// already placed in the fields are left for Dispose to release.
				throw;
			}
		}
	#endregion

	#region OnStop

		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop()
		{
			StopService();
		}

	#endregion

	#region OnShutdown

		/// <summary>
		/// Shuts this service down.
		/// </summary>
		protected override void OnShutdown()
		{
			// Called when the system is shutting down.
			StopService();
		}

	#endregion

	#region OnCustomCommand

		/// <summary>
		/// Executes a custom command on the Service.
		/// </summary>
		/// <param name="command">a custom command for the service to execute</param>
		protected override void OnCustomCommand(int command)
		{
			string commandDescription = GetCommandDescription(command);

			ServiceProgram.WriteLog(String.Format(CultureInfo.CurrentCulture, "{0} '{1}'...",
                ConfigProgram.GetLocalizedString("ReceivedCommand"), commandDescription),
                EventLogEntryType.Information, (int)EventLogID.ID_SERVICE_COMMAND_RECEIVED);

			// Only allow one command to be active at any given time.
			if(Monitor.TryEnter(_commandLock))
			{
				switch((ServiceCommand)command)
				{
					case ServiceCommand.SyncNow:
						Thread syncNowThread = new Thread(new ThreadStart(RunSyncNowCommand));
						syncNowThread.Name = "RunSyncNowCommandThread";
						syncNowThread.Start();
						// The lock taken by TryEnter stays held on this thread until the worker
						// finishes, so a second command arriving meanwhile gets the "in progress"
						// warning instead of running alongside this one.
						WaitForThreadToStop(syncNowThread);
						break;
					
					case ServiceCommand.ConfigChanged:
						Thread configChangedThread = new Thread(new ThreadStart(RunConfigChangedCommand));
						configChangedThread.Name = "RunConfigChangedCommandThread";
						configChangedThread.Start();
						WaitForThreadToStop(configChangedThread);
						break;
					
					default:
						ServiceProgram.WriteLog(String.Format(CultureInfo.CurrentCulture, "{0} '{1}'...",
                            ConfigProgram.GetLocalizedString("IgnoringUnknownCommand"), commandDescription),
                            EventLogEntryType.Error, (int)EventLogID.ID_SERVICE_COMMAND_UNKNOWN);
						break;
				}
				// Monitor locks belong to the thread that took them, so the release has to happen
				// here, after the wait, and not on the worker thread.
				Monitor.Exit(_commandLock);
			}
			else
			{
                ServiceProgram.WriteLog(String.Format(CultureInfo.CurrentCulture, "{0} '{1}' {2}.",
                    ConfigProgram.GetLocalizedString("IgnoringCommandMessage1"), commandDescription, 
                    ConfigProgram.GetLocalizedString("IgnoringCommandMessage2")), EventLogEntryType.Warning, (int)EventLogID.ID_SERVICE_COMMAND_IN_PROGRESS);
			}
		}

	#endregion

	#endregion

	#region StopService

		/// <summary>
		/// Stops the service.
		/// </summary>
		private void StopService()
		{
			// Logging still works after Dispose because WriteLog is static and opens the settings
			// and event log itself.
			Dispose(true);
            ServiceProgram.WriteLog(ConfigProgram.GetLocalizedString("ServiceStopped"), EventLogEntryType.Information, (int)EventLogID.ID_SERVICE_STOPPED); 
		}
		
	#endregion

	#region WaitForThreadToStop

		/// <summary>
		/// Waits for the specified thread to stop running.
		/// </summary>
		/// <param name="thread">thread to wait for</param>
		private static void WaitForThreadToStop(Thread thread) 
		{
			// Polls every 100 ms with no time limit, so the command handler stays blocked for as
			// long as the sync or config read takes.
			while(thread.ThreadState != System.Threading.ThreadState.Stopped)
			{
				Thread.Sleep(100);
			}
		}

	#endregion

	#region RunSyncNowCommand

		/// <summary>
		/// Forces the service to perform a synchronization by invoking the synchronization thread that is already
		/// running.
		/// </summary>
		private void RunSyncNowCommand()
		{
			// Null before OnStart succeeded or after Dispose.
			if (_timeSynchronizer != null)
			{
				// Passing true forces a sync even when the settings are unchanged; false means
				// another config read or sync already holds the synchronizer's lock.
				if (_timeSynchronizer.ReadServiceConfig(true) == false)
				{
                    ServiceProgram.WriteLog(String.Format(CultureInfo.CurrentCulture, "{0} '{1}' {2}.",
                        ConfigProgram.GetLocalizedString("IgnoringCommandMessage1"), GetCommandDescription((int)ServiceCommand.SyncNow), 
                        ConfigProgram.GetLocalizedString("IgnoringCommandMessage3")), EventLogEntryType.Warning, (int)EventLogID.ID_SERVICE_COMMAND_IN_PROGRESS);
				}
			}
		}
		
		#endregion

	#region RunConfigChangedCommand

		/// <summary>
		/// Forces the service to re-read the current configration by invoking the read configuration
		/// functionality that is already running.
		/// </summary>
		private void RunConfigChangedCommand()
		{
			if (_timeSynchronizer != null)
			{
				// Passing false only acts when the settings differ from the ones in use.
				if (_timeSynchronizer.ReadServiceConfig(false) == false)
				{
                    ServiceProgram.WriteLog(String.Format(CultureInfo.CurrentCulture, "{0} '{1}' {2}.",
                        ConfigProgram.GetLocalizedString("IgnoringCommandMessage1"), GetCommandDescription((int)ServiceCommand.ConfigChanged), 
                        ConfigProgram.GetLocalizedString("IgnoringCommandMessage3")), EventLogEntryType.Warning, (int)EventLogID.ID_SERVICE_COMMAND_IN_PROGRESS);
				}
			}
		}
		
		#endregion

	#region GetCommandDescription

		/// <summary>
		/// Returns the description of the specified command.
		/// </summary>
		/// <param name="command">service control command code</param>
		/// <returns>command description</returns>
		private static string GetCommandDescription(int command)
		{
			string commandDescription;

			// Any int can be cast to the enum, including codes it does not define.
			ServiceCommand cmd = (ServiceCommand)command;

			try
			{
				// GetName yields null for an undefined code, which String.Format prints as an
				// empty string.
				commandDescription = Enum.GetName(typeof(ServiceCommand), cmd);
			}
			catch (ArgumentException)
			{
				commandDescription = string.Empty;
			}

			return commandDescription;
		}
		
		#endregion
	}

	#region TimeSyncServiceInstaller Class

	/// <summary>
	/// Specifies the installation parameters for the service.
	/// </summary>
	[RunInstaller(true)]
	public class TimeSyncServiceInstaller : Installer
	{
	#region Constants

		/// <summary>
		/// Default time source port number to be used.
		/// </summary>
		private const int DefaultPort			= 2088;
		/// <summary>
		/// Matches the key that ServiceInstaller creates for ServiceName, so it only exists once
		/// the service is installed.
		/// </summary>
		private const string RegPathService		= @"System\CurrentControlSet\Services\" + TimeSyncService.SERVICE_NAME;
		private const string RegKeyConfig		= "Config";

	#endregion

	#region Data members
		private EventLogInstaller			_eventLogInstaller		= null;
		private ServiceInstaller			_serviceInstaller		= null;
		private ServiceProcessInstaller		_serviceProcessInstaller= null;

		#endregion

	#region Constructor

		/// <summary>
		/// Class constructor
		/// </summary>
		public TimeSyncServiceInstaller()
		{
			_serviceInstaller = new ServiceInstaller();
			_serviceProcessInstaller = new ServiceProcessInstaller();

			// Service will have Local System privileges.
			_serviceInstaller.ServiceName	= TimeSyncService.SERVICE_NAME;
			_serviceInstaller.DisplayName	= "Torleren Time Synchronization Service";
			_serviceInstaller.Description	= "Synchronizes the local computer's clock against a specified time source, or acts as a time source.";
			// The service does not start with the system; it has to be started explicitly.
			_serviceInstaller.StartType		= ServiceStartMode.Manual;
			Installers.Add(_serviceInstaller);

			_serviceProcessInstaller.Account	= ServiceAccount.LocalSystem;
			// No credentials are used with the LocalSystem account.
			_serviceProcessInstaller.Username	= null;
			_serviceProcessInstaller.Password	= null;
			Installers.Add(_serviceProcessInstaller);

			_eventLogInstaller = new EventLogInstaller();
			// Registers the same source name that WriteLog writes with.
			_eventLogInstaller.Source = TimeSyncService.SERVICE_NAME;
			_eventLogInstaller.Log = "Application";
			Installers.Add(_eventLogInstaller);
		}

	#endregion

	#region Install/Uninstall events

	#region Install

		/// <summary>
		/// Do installation operations.
		/// </summary>
		/// <param name="stateSaver">saved state of service</param>
		public override void Install(System.Collections.IDictionary stateSaver)
		{
			// Must run first: the base installers create the service key under Services that the
			// Config subkey is written beneath.
			base.Install(stateSaver);

			Exception caughtException = null;

			//
			//  We want to create the Config subkey with some default values.
			//
			try
			{
				using RegistryKey serviceRegKey = Registry.LocalMachine.OpenSubKey(RegPathService, true);
				using RegistryKey configRegKey = serviceRegKey.CreateSubKey(RegKeyConfig);

				// Publish the configuration file via registry.
				configRegKey.SetValue("ConfigFilePath", 
                    string.Empty, RegistryValueKind.String);
				// Do not log information events by default.
				configRegKey.SetValue("LogInformationEvents", 
                    0, RegistryValueKind.DWord);
                // Store the last sync time.
                configRegKey.SetValue("LastSyncTime", 
                    0L, RegistryValueKind.QWord);
                // Time client disabled by default.
                configRegKey.SetValue("TimeClientEnabled", 
                    0, RegistryValueKind.DWord);
				// Default service port.
                configRegKey.SetValue("ServicePort", 
                    DefaultPort, RegistryValueKind.DWord);
			}
			catch (ObjectDisposedException ex)
			{
				// Only these two failures are reported here; install then completes without the
				// Config defaults, and any other exception type propagates and fails the install.
				caughtException = ex;
			}
			catch (System.Security.SecurityException ex)
			{
				caughtException = ex;
			}

			if (caughtException != null)
			{
				// The original colour is restored so the installer's later console output is not
				// left red.
				ConsoleColor originalColor = Console.ForegroundColor;
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine(caughtException.Message);
				Console.Write(caughtException.StackTrace);
				Console.ForegroundColor = originalColor;
			}
		}

	#endregion

	#region Uninstall

		/// <summary>
		/// Undo installation operations.
		/// </summary>
		/// <param name="savedState">saved state of service</param>
		public override void Uninstall(System.Collections.IDictionary savedState)
		{
			Exception caughtException = null;

			//
			//  Let's rid our Config subkey.
			//
			try
			{
				using RegistryKey serviceRegKey = Registry.LocalMachine.OpenSubKey(RegPathService, true);
				// Must happen before base.Uninstall, which removes the service key this subkey
				// lives under.
				serviceRegKey.DeleteSubKey(RegKeyConfig);
				
				// Reached only when the subkey deletion did not throw.
				EventLog.DeleteEventSource(TimeSyncService.SERVICE_NAME);
			}
			catch (ObjectDisposedException ex)
			{
				caughtException = ex;
			}
			catch (System.Security.SecurityException ex)
			{
				caughtException = ex;
			}
			catch (InvalidOperationException ex)
			{
				caughtException = ex;
			}
			catch(UnauthorizedAccessException ex)
			{
				caughtException = ex;
			}

			if (caughtException != null)
			{
				ConsoleColor originalColor = Console.ForegroundColor;
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine(caughtException.Message);
				Console.Write(caughtException.StackTrace);
				Console.ForegroundColor = originalColor;
			}

			// Runs last, after the Config subkey and event source were handled, and even when that
			// cleanup failed.
			base.Uninstall(savedState);
		}

	#endregion

	#endregion
	}

#endregion
}

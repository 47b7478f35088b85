using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using Torleren.PelnoVik.TimeSynchronization.Configuration;
using Torleren.PelnoVik.TimeSynchronization.Networking;

namespace Torleren.PelnoVik.TimeSynchronization.Service
{
#region TimeSynchronizer Class

	/// <summary>
	/// Implaments the main synconization service logic. This class is used by the Timesync service (see Service.cs)
	/// </summary>
	internal class TimeSynchronizer : IDisposable
	{
	#region Timesync service configuration file constants

		/// <summary>
		/// Maximum number of times to query the time source before taking the best attempt response.
		/// </summary>
		private const int MAX_TIMESYNC_TRIES = 5;

        /// <summary>
        /// Quickest response time from time source that is plausible.
        /// (Time resolution is at best a few milliseconds so send and response time < 20ms is implausible.)
        /// </summary>
        private const int MIN_TIMESYNC_RESPONSE_MS = 20;

        /// <summary>
        /// 64-bit integer representation of 1 millisecond.
        /// </summary>
        private const Int64 I64_ONE_MSEC = 10000L;

        /// <summary>
        /// 64-bit integer maximum value.
        /// </summary>
        private const Int64 I64_MAX = Int64.MaxValue;

        /// <summary>
        /// Configuration check period in milliseconds.
        /// </summary>
        private const int CONFIG_CHECK_PERIOD_MS = 300000;		// 5 minutes

	#endregion

	#region Data members

		/// <summary>
		/// List of time clients allocated to the time sync service
		/// </summary>
		private List<TimeClient>			_timeClients			= new List<TimeClient>();
		
		/// <summary>
		/// Lock access to the configuration file.
		/// </summary>
		private object						_readConfigLock			= new object();
		
		/// <summary>
		/// Timer trigger for regular time synchronization
		/// </summary>
		private Timer						_syncTimer;
		
		/// <summary>
		/// Timer trigger for configuration check (triggered every 5 minutes)
		/// </summary>
		private Timer						_configCheckTimer;
		
		private ServiceSettings				_serviceSettings;

		private bool						_performingSync		= false;
		private bool						_stopRequested		= false;
		private bool					    _disposed			= false;

	#endregion

	#region Constructor

		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="serviceSettings">settings to be used by the service</param>
		public TimeSynchronizer(ServiceSettings serviceSettings)
		{
			_serviceSettings = new ServiceSettings(serviceSettings);
		}

		/// <summary>
		/// Class destructor.
		/// </summary>
		~TimeSynchronizer()
		{
			Dispose(false);
		}

	#endregion

	#region Dispose & Dispose(bool)

		/// <summary>
		/// Clean-up allocated resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// Dispose all the open connections.
					foreach(TimeClient timeClient in _timeClients)
					{
						timeClient.Disconnect();
						timeClient.Dispose();
					}
					_timeClients.Clear();

					if (_syncTimer != null)
                    {
						_syncTimer.Dispose();
                        _syncTimer = null;
                    }

                    if (_configCheckTimer != null)
                    {
                        _configCheckTimer.Dispose();
                        _configCheckTimer = null;
                    }
				}

				_disposed = true;
			}
		}

	#endregion

	#region IsBusy

		/// <summary>
		/// This property is used to determine if timer driven syncing is currently taking place.
		/// </summary>
		public bool IsBusy
		{
			get { return _performingSync; }
		}

	#endregion 

	#region Start

		/// <summary>
		/// Starts the timer components of the synchronization service.
		/// </summary>
		public void Start()
		{
			// Only invoke the timers if they have NOT been started.
			if ((_syncTimer == null) && (_configCheckTimer == null))
			{
				// Allow our Service Timers to invoke their events.
				_stopRequested	= false;
				_performingSync = false;

				// If the service is ok to start.
				_disposed		= false;


				// Timer dues is used to specify the amount of time to wait before firing the timer for the 1st time.
				int timerDueMs = Timeout.Infinite;	// -1 = infinite.

				// Timer period is used to specify the amount of time to wait between each firing of the timer.
				int timerPeriodMs = Timeout.Infinite;	// -1 = infinite.


				// If the time client is to be activated.
				if (_serviceSettings.TimeClientEnabled == true)
				{
					// Start sync after waiting for 1 second, then wait for pool time, then repeat...
					timerDueMs = 1000;
					timerPeriodMs = CommonTimeMethods.HoursToMilliseconds(_serviceSettings.PollTime);
				}


				// Create a time sync timer. The timer has a specific amount of time set for it to wait before performing its first synchronization.(timerDueMs).
				// After this initial wait, it will call the syncTime_Event every timerPeriodMs.
				_syncTimer = new Timer(new TimerCallback(syncTime_Event), null, timerDueMs, timerPeriodMs);

                // Create a Service Configuration re-check the config file every 5 minutes for changes, independent of client sync or time source settings.
				_configCheckTimer = new Timer(new TimerCallback(configCheck_Event), null, CONFIG_CHECK_PERIOD_MS, CONFIG_CHECK_PERIOD_MS);
			}
		}
		
	#endregion

	#region Stop

		/// <summary>
		/// Stops the timer components of the synchronization service.
		/// </summary>
		public void Stop()
		{
			_stopRequested = true;
            while (IsBusy == true)
            {
                Thread.Sleep(100);
            }
			Dispose();
		}

	#endregion

	#region ReadServiceConfig

		public bool ReadServiceConfig(bool syncIfNotChanged)
		{
			bool locked = false;

			if (Monitor.TryEnter(_readConfigLock) == true)
            {
                try
                {
                    _performingSync = true;
                    locked = true;
                    ServiceSettings newServiceSettings = new ServiceSettings();

                    if (TryLoadSettings(ref newServiceSettings) == true)
                    {
						// When the 'time client' is enabled it changes to a synchronization service.
						if (newServiceSettings.TimeClientEnabled == true)
						{
							// Test to see IF the settings have changed? Or we must RE-Sync just because the client wants a re-syn.
							// Because the settings have changed, clear the sync events list so that they
							// are refreshed. Restart performing the synchronization event.
							if (_serviceSettings.Equals(newServiceSettings) == false)
							{
								// The settings have been changed.
								// Retrieve the 'pollTime' and concert to a ms value for the spacing between polls.
								_serviceSettings = (ServiceSettings) newServiceSettings.Clone();
								int pollTimeMilliseconds = CommonTimeMethods.HoursToMilliseconds(_serviceSettings.PollTime);
						
								// The service and timers are enabled, call the 'syncTime_Event' every 'pollTimeMilliseconds'.
								_syncTimer.Change(pollTimeMilliseconds, pollTimeMilliseconds);

								// Synchronize with the time logger.
								PerformSynchronization(_serviceSettings.TimeSources);
							}
							// If the setting have NOT changed, but the client wants us to re-sync.
							else if (syncIfNotChanged == true)
							{
								// Synchronize with the time logger.
								PerformSynchronization(_serviceSettings.TimeSources);
							}
						}
						// The service timers are NOT enabled. Careful! we could be stopping a valid sync session!
						else
						{
							// Stop the pending Timer event.
							_syncTimer.Change(Timeout.Infinite, Timeout.Infinite);
							// Kept as stopped, so that enabling the same settings again restarts the timer.
							_serviceSettings.TimeClientEnabled = false;
						}
					}
					//The configuration file did NOT exist.
					else
					{
						// Stop the pending Timer event.
						_syncTimer.Change(Timeout.Infinite, Timeout.Infinite);
						_serviceSettings.TimeClientEnabled = false;
					}
                }
                finally
                {
                    _performingSync = false;
                    Monitor.Exit(_readConfigLock);
                }
			}

			return locked;
		}

	#endregion

	#region PerformSynchronization

		/// <summary>
		/// Synchronizes the local system clock with a specified time source.
		/// </summary>
		/// <param name="timeSourceNames"></param>
		private void PerformSynchronization(List<string> timeSourceNames)
		{
			DateTime lastSyncTime = DateTime.MinValue;

			foreach(string timeSourceName in timeSourceNames)
			{
				// Ask if thie STOP EVENT has been raised for this thread.
				// We check each time a sync event is to be raised for changes.
				if (_stopRequested == true)
				{
					return;
				}

				// Ignore empty time source names (that is if there were more timesource array elements than values in the string.
				if (string.IsNullOrEmpty(timeSourceName) == false)
				{
					// Ensure that the time source is not this local computer.
                    // Ignore this check for Mono
                    bool isTimeSourceLocal = true;
#if !__MonoCS__
                    isTimeSourceLocal = CommonTimeMethods.IsTimeSourceLocal(timeSourceName);
#endif
					if (isTimeSourceLocal == false)
					{
						// Locate the network stream object to use with this connection.
                        TimeClient timeClient = GetTimeClient(timeSourceName, _serviceSettings.ServicePort);

						// Ask if thie STOP EVENT has been raised for this thread, before we carry out the sync event.
						// We check each time a sync event is to be raised.
						if (_stopRequested == false)
						{
							// Synchronize our local clock to that of the timelogger.
							if (Synchronize(timeClient, ref lastSyncTime) == true)
							{
                                ServiceProgram.WriteLog(string.Format(CultureInfo.CurrentCulture, "{0} '{1}'.",	
                                    ConfigProgram.GetLocalizedString("SyncSuccessful"),
                                    timeSourceName),
                                    System.Diagnostics.EventLogEntryType.Information, (int)TimeSyncService.EventLogID.ID_SERVICE_SYNC_SUCCESSFUL);

								break;
							}
							else
							{
                                ServiceProgram.WriteLog(string.Format(CultureInfo.CurrentCulture, "{0} '{1}'.\n\n{2}: {3}",
                                    ConfigProgram.GetLocalizedString("SyncFailed"),
                                    timeClient.TimeSourceHostName,
                                    ConfigProgram.GetLocalizedString("Error"),
                                    ConfigProgram.GetLocalizedString("SyncFailedMessage1")),
                                    System.Diagnostics.EventLogEntryType.Warning, (int)TimeSyncService.EventLogID.ID_SERVICE_SYNC_FAILED_NO_RESPONSE);
							}
						}
					}
					else
					{
                        ServiceProgram.WriteLog(string.Format(CultureInfo.CurrentCulture, "{0} '{1}'.\n\n{2}: {3}",
                            ConfigProgram.GetLocalizedString("SyncFailed"),
                            timeSourceName,
                            ConfigProgram.GetLocalizedString("Error"),
                            ConfigProgram.GetLocalizedString("SyncFailedMessage2")),
                            System.Diagnostics.EventLogEntryType.Warning, (int)TimeSyncService.EventLogID.ID_SERVICE_SYNC_FAILED_LOCALHOST);
					}
				}
			}

			if (lastSyncTime != DateTime.MinValue)
			{
				// Save the last sync time - no exceptions so no one cares if the write fails.
				_serviceSettings.LastSyncTime = lastSyncTime;
				_serviceSettings.SaveRegistrySettings();
			}
		}
		

	#endregion

	#region Synchronize

		/// <summary>
		/// Performs the actual synchronizations of the local clock with the time source.
		/// </summary>
        /// <param name="timeClient"></param>
		/// <param name="lastSyncTime"></param>
		/// <returns></returns>
		private bool Synchronize(TimeClient timeClient,
								ref DateTime lastSyncTime)
		{
			bool retVal = false;

			    //Now lets try connecting to our server
                if (timeClient.Connect() == true)
                {
                    //do we have a valid connection?
				bool success;
				Int64 bestShotIntervalTicks = I64_MAX;

				// Call the time source with several packets and retrieve the best result in terms of roundtrip delay.
				for (ushort timeSyncTryCount = 0; timeSyncTryCount < MAX_TIMESYNC_TRIES; timeSyncTryCount++)
				{
					SystemTime remoteTime = new SystemTime();
					LargeInteger localQueryTimeBeforeSend, localQueryTimeAfterReceive, remoteTimeOnReceive;

					// Get our computer's (local) time.
					localQueryTimeBeforeSend = CommonTimeMethods.SystemTimeToInt64(CommonTimeMethods.GetLocalSystemTime());

					// Ask the time logger for its time.
					if (timeClient.GetRemoteTime(ref remoteTime) == false)
					{
						break;
                    }

					// Get our computer's time now after the time source responded .
					localQueryTimeAfterReceive = CommonTimeMethods.SystemTimeToInt64(CommonTimeMethods.GetLocalSystemTime());

					// Remote time on receive.
					remoteTimeOnReceive = CommonTimeMethods.SystemTimeToInt64(remoteTime);

					// Round trip time difference, in system ticks.
					Int64 shotIntervalTicks = (localQueryTimeAfterReceive.QuadPart - localQueryTimeBeforeSend.QuadPart);

					// If this round-trip is better than the best one so far (i.e. it's the shortest so far)
					if (shotIntervalTicks < bestShotIntervalTicks)
					{
						// Prepare to store the new local time.
						LargeInteger correctedLocalTime = new LargeInteger();

						// Remember this best round-trip time.
						bestShotIntervalTicks = shotIntervalTicks;

						// Assume that the perceived time of the remote clock was generated at the instant the local clock received
						// the reply message from the server after the round trip from the server, which is estimated by the half
						// the elapsed time to carry the request from the local computer and receive to reply from the remote computer.
						// Therefore, add half of the round trip delay to the remote clock values, to estimate the remote clock's time
						// at the instant when the reply arrived at the local computer.
						correctedLocalTime.QuadPart = (remoteTimeOnReceive.QuadPart + (shotIntervalTicks / 2));

						// Update the local system clock with the remote time + roundtrip delay which represents the
						// expected time of the remote computer (time source)'s clock when responding
						CommonTimeMethods.SetLocalSystemTime(CommonTimeMethods.Int64ToSystemTime(correctedLocalTime));
						// Bug MDT TSAPC-00003: refresh date/time cached infomation, eg when asking DateTime.Now
						//					    https://msdn.microsoft.com/en-us/library/system.globalization.culturetimeinfo.tryclearcachedata(v=vs.110).aspx			
						CultureInfo.CurrentCulture.ClearCachedData();
						lastSyncTime = DateTime.Now;
					}

					// Firstly, some time source negotiation has occured, regardless whether the time source was precise enough.
					retVal = true;
					success = ((bestShotIntervalTicks <= (MIN_TIMESYNC_RESPONSE_MS * I64_ONE_MSEC)) || (_stopRequested == true));

					if (success == true)
					{
						break;
					}
					
				}

				// Disconnect the connection after querying the time source to obtain the best round-trip time.
				timeClient.Disconnect();
			}

			return retVal;
		}

	#endregion

	#region TryLoadSettings

        /// <summary>
        /// Attempt to load the registry settings and also the XML configuration settings if a valid path was found.
        /// Only in the case where the registry does not contain a valid path to the configuration file would we switch
        /// to the XML configuration settings for the service properties.
        /// </summary>
        /// <param name="settings">Time sync service settings</param>
        /// <returns>true when successful, false otherwise</returns>
        private static bool TryLoadSettings(ref ServiceSettings settings)
        {
            bool retVal = false;
            settings.LoadRegistrySettings();

            if (settings.ConfigFilePath.Length > 0)
            {
                try
                {
                    settings.LoadFileSettings(settings.ConfigFilePath);
                    retVal = true;
                }
                catch (LoadSettingsException ex)
                {
                    ServiceProgram.WriteLog(ex.Message, System.Diagnostics.EventLogEntryType.Error, (int)TimeSyncService.EventLogID.ID_SERVICE_CONFIG_LOAD_FAILED);
                }
            }

            return retVal;
        }

	#endregion

	#region GetTimeClient

		/// <summary>
		/// Returns a client object associated with the time source.
		/// </summary>
		/// <param name="timeSourceName"></param>
		/// <param name="portNumber"></param>
		/// <returns></returns>
		private TimeClient GetTimeClient(string timeSourceName, int portNumber)
		{
			// For perfomance and to reduce resource overhead, first see if any 
			// existing (established) connections exist for the current thread.
			foreach (TimeClient timeClient in _timeClients)
			{
				if (String.Compare(timeClient.TimeSourceHostName, timeSourceName, StringComparison.OrdinalIgnoreCase) == 0)
				{
					// Return this connection.
					return timeClient;
				}
			}

			// No connection in the connection list existed for the current thread,
			// so a new connection needs to created.
			// Then create a new connection in the list of connections, and then return the new connection.
			TimeClient newTimeClient = new TimeClient(timeSourceName, portNumber);
			_timeClients.Add(newTimeClient);
			return newTimeClient;
		}
		
	#endregion

	#region Event handlers

		#region syncTime_Event

		/// <summary>
		/// Timer callback that triggers the time source verification/synchronization exchange.
		/// </summary>
		/// <param name="sender">not used</param>
		private void syncTime_Event(Object sender)
		{
            ServiceProgram.WriteLog(ConfigProgram.GetLocalizedString("PerformingSync"), 
                System.Diagnostics.EventLogEntryType.Information, (int)TimeSyncService.EventLogID.ID_SERVICE_SYNC_EVENT_TRIGGERED);

            if (ReadServiceConfig(true) == false)
            {
                ServiceProgram.WriteLog(ConfigProgram.GetLocalizedString("SyncNotPerformed"),
                    System.Diagnostics.EventLogEntryType.Information, (int)TimeSyncService.EventLogID.ID_SERVICE_SYNC_EVENT_IGNORED);
            }
		}

		#endregion

		#region configCheck_Event

		/// <summary>
		/// Callback is fired every 5 minutes.
		/// </summary>
		/// <param name="sender">not used</param>
		private void configCheck_Event(Object sender)
        {
            ServiceProgram.WriteLog(ConfigProgram.GetLocalizedString("ReReadingServiceConfig"),
                System.Diagnostics.EventLogEntryType.Information, (int)TimeSyncService.EventLogID.ID_SERVICE_CONFIG_CHECK_EVENT_TRIGGERED);

            if (ReadServiceConfig(false) == false)
            {
                ServiceProgram.WriteLog(ConfigProgram.GetLocalizedString("ConfigNotReRead"),
                    System.Diagnostics.EventLogEntryType.Information, (int)TimeSyncService.EventLogID.ID_SERVICE_CONFIG_CHECK_EVENT_IGNORED);
            }
        }

	#endregion
	#endregion
	}

#endregion
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Torleren.PelnoVik.TimeSynchronization.Configuration.Properties;
using System.Globalization;
using Torleren.PelnoVik.TimeSynchronization.Networking;
using Torleren.PelnoVik.TimeSynchronization.Networking.Messages;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    internal partial class FormConfig : Form
    {
        #region Member variables

        // Remote time change event
        private delegate void SetTimeDelegate(string remoteTimeSourceName, string time);
        private SetTimeDelegate _setTimeDelegate = null;
        private bool _controlsInitialized = false;
        private const int _maxTimeSources = 4; 
        private const int _serviceStartTimeoutMs = 30000;

        // Service Settings
        private ServiceSettings _serviceSettings = null;

        // Service Proxy
        ServiceProxy _serviceProxy = null;

        // Time Source -> Time Source Poller
        Dictionary<string, TimeSourcePoller> _remoteTimeSources = 
            new Dictionary<string, TimeSourcePoller>(StringComparer.CurrentCultureIgnoreCase);

        // The last known service status
        string _lastServiceStatusString = "";

        // The event handler for the remote time changed event.
        System.EventHandler<RemoteTimeChangedArgs> _remoteTimeChangedEventHandler;

        // Startup Types
        Dictionary<string, ServiceStartupType> _serviceStartupTypes = new Dictionary<string, ServiceStartupType>();

        #endregion

        #region Constructor/Destructors

		/// <summary>
		/// Constructs the main configuraion form.
		/// </summary>
		/// <param name="settings">The initial settings to use.</param>
        public FormConfig(ServiceSettings settings)
        {
            _serviceSettings = settings;
            _serviceProxy = new ServiceProxy();
            _setTimeDelegate = new SetTimeDelegate(SetCurrentTime);
            // The handler is kept in a field so that the same instance can be unsubscribed when a
            // time source is removed.
            _remoteTimeChangedEventHandler = new System.EventHandler<RemoteTimeChangedArgs>(
                TimeSourcePoller_RemoteTimeChanged);

            // With no configured path, TimeSyncConfig.xml in the config folder is used. If that
            // folder is "", Path.Combine yields just the file name.
            if(_serviceSettings.ConfigFilePath.Length == 0)
            {
                _serviceSettings.ConfigFilePath = Path.Combine(GetConfigFolder(), "TimeSyncConfig.xml");
            }

            InitializeComponent();
        }

        /// <summary>
        /// Override to add the drop shadow to the border of the form.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get 
            {
                CreateParams cp = base.CreateParams;
                // The CreateParams are passed by ref so that AddDropShadow can change the window
                // styles before they are returned.
                UserInterface.AddDropShadow(ref cp);
                return cp;
            }
        }

        #endregion

        #region Private Methods

		/// <summary>
		/// Sets the time for a time source.
		/// </summary>
		/// <param name="timeSourceName">The name of the time source who's time is being set.</param>
		/// <param name="time">The current time of the time source.</param>
        private void SetCurrentTime(string timeSourceName, string time)
        {
            if (listTimeSources.Enabled)
            {
                // The string indexer looks an item up by its key and returns null when no item has
                // that key.
                ListViewItem item = listTimeSources.Items[timeSourceName];

                if (item != null)
                {
                    item.SubItems[1].Text = time;
                }
            }
        }

		/// <summary>
		/// Adds a new time source to the list of time sources.
		/// </summary>
		/// <param name="timeSource">The name of the time source to add.</param>
        private void AddTimeSource(string timeSource)
        {
            if(string.IsNullOrEmpty(timeSource))
            {
                return;
            }

			int port;
			// If the port text does not parse, the poller is created with port 0.
			if (!int.TryParse(txtPort.Text, out port))
			{
				port = 0;
			}

            // create the time source poller and monitor it.
			TimeSourcePoller timeSourcePoller = new TimeSourcePoller(timeSource, port);
			timeSourcePoller.RemoteTimeChanged += _remoteTimeChangedEventHandler;
			// Dictionary.Add throws if the name is already present. Names are compared
			// case-insensitively in the current culture, so callers must reject duplicates first.
			_remoteTimeSources.Add(timeSource, timeSourcePoller);
            
            // create the list item for the time source
            TimeSourceListItem item = new TimeSourceListItem(timeSource);
			listTimeSources.Items.Add(item);
            
            // update the UI
			UpdateUI();
			// This runs after UpdateUI, so the list's Enabled state already reflects whether the
			// time client is on.
			item.EnableStatusUpdates(listTimeSources.Enabled);
        }

        /// <summary>
        /// Display the current service settings in the UI.
        /// </summary>
        private void DisplayServiceSettings()
        {
            // Boot and System are left out of the choices.
            foreach (ServiceStartupType type in Enum.GetValues(typeof(ServiceStartupType)))
            {
                if((type != ServiceStartupType.Boot) &&
                    (type != ServiceStartupType.System))
                {
                    cmbStartupType.Items.Add(ConfigProgram.GetLocalizedString(Enum.GetName(typeof(ServiceStartupType), type)));
                    // The localized name is both the combo text and the key, so
                    // SaveServiceStartupType can map the selected text back to the enum value.
                    _serviceStartupTypes.Add(
                        ConfigProgram.GetLocalizedString(Enum.GetName(typeof(ServiceStartupType), type)),
                        type);
                }
            }

			// This label is shown instead of the combo while the service's startup type is
			// Disabled.
			lblStartupTypeDisabled.Text = ConfigProgram.GetLocalizedString(
				Enum.GetName(typeof(ServiceStartupType), ServiceStartupType.Disabled));
			
			cbLogInformationEvents.Checked = _serviceSettings.LogInformationEvents;

			lblLastSyncTime.Text = _serviceSettings.LastSyncTimeString;
            txtPort.Text = _serviceSettings.ServicePort.ToString(CultureInfo.InvariantCulture);
            cbEnableTimeClient.Checked = _serviceSettings.TimeClientEnabled;
			txtPollTime.Text = _serviceSettings.PollTime.ToString(CultureInfo.InvariantCulture);

            // This runs once, from Load. A second call would add the same startup-type keys to
            // _serviceStartupTypes again, and Dictionary.Add throws on duplicates.
            listTimeSources.Items.Clear();
            // AddTimeSource calls UpdateUI, which does nothing here because _controlsInitialized
            // is set only after this method returns.
            foreach (string timeSource in _serviceSettings.TimeSources)
            {
                AddTimeSource(timeSource);
            }
        }

		#region ListView utilities
		/// <summary>
		/// Move a list view item up.
		/// </summary>
		/// <param name="listView">The list view to move the item in.</param>
		private static void MoveUpSelectedItem(ListView listView)
		{
			if (listView.SelectedIndices.Count > 0)
			{
				int selectedIndex = listView.SelectedIndices[0];

				// The top item cannot move up.
				if(selectedIndex > 0)
				{
					ListViewItem item = listView.Items[selectedIndex];
					listView.Items.Remove(item);
					listView.Items.Insert(selectedIndex - 1, item);
				}

				listView.EnsureVisible(listView.SelectedIndices[0]);
			}

			// Focus returns to the list so the selection stays highlighted for further moves.
			listView.Focus();
		}

		/// <summary>
		/// Move a list view item down.
		/// </summary>
		/// <param name="listView">The list view to move the item in.</param>
		private static void MoveDownSelectedItem(ListView listView)
		{
			if (listView.SelectedIndices.Count > 0)
			{
				int selectedIndex = listView.SelectedIndices[0];

				// The bottom item cannot move down.
				if(selectedIndex < (listView.Items.Count-1))
				{
					ListViewItem item = listView.Items[selectedIndex];
					listView.Items.Remove(item);
					listView.Items.Insert(selectedIndex + 1, item);
				}

				listView.EnsureVisible(listView.SelectedIndices[0]);
			}

			listView.Focus();
		}

        /// <summary>
        /// Remove a list view item from the list.
        /// </summary>
        private void RemoveSelectedItem()
        {
            if (listTimeSources.SelectedIndices.Count > 0)
            {
                int selectedIndex = listTimeSources.SelectedIndices[0];
                // The cast holds because AddTimeSource is the only place that adds items to this
                // list.
                TimeSourceListItem item = (TimeSourceListItem)listTimeSources.Items[selectedIndex];

                // clear the time source poller for this item
                TimeSourcePoller timeSourcePoller = _remoteTimeSources[item.Text];
                timeSourcePoller.RemoteTimeChanged -= _remoteTimeChangedEventHandler;

                // stop the poller in the worker thread so we don't block the UI
                if (timeSourcePoller != null)
                {
                    using (FormProgressBox progressBox = new FormProgressBox(timeSourcePoller.Stop, null, ConfigProgram.GetLocalizedString("ClosingConnections") + "...",
                        ProgressBarStyle.Marquee))
                    {
                        progressBox.ShowDialog();
                    }

                    // The poller is disposed only after Stop has run in the progress box.
                    timeSourcePoller.Dispose();
                }

                // remove it from the dictionary
                _remoteTimeSources.Remove(item.Text);

                listTimeSources.Items.Remove(item);

                // restore the selection
                if (listTimeSources.Items.Count > selectedIndex)
                {
                    listTimeSources.SelectedItems.Clear();
                    listTimeSources.Items[selectedIndex].Selected = true;
                    listTimeSources.Select();
                    listTimeSources.EnsureVisible(listTimeSources.SelectedIndices[0]);
                }
                else if (listTimeSources.Items.Count > 0)
                {
                    listTimeSources.SelectedItems.Clear();
                    listTimeSources.Items[listTimeSources.Items.Count - 1].Selected = true;
                    listTimeSources.Select();
                    listTimeSources.EnsureVisible(listTimeSources.SelectedIndices[0]);
                }
            }

            UpdateUI();
        }
		#endregion

        /// <summary>
        /// Validates the form data, and displays a message (if one is
        /// required) to let the user know.
        /// </summary>
        /// <returns>
        /// A bool specifying whether or not the form data is valid.
        /// </returns>
        private bool ValidateFormData()
        {
            int port = 0;

            // Only ports from 1 to 65534 pass this check. UInt16.MaxValue is 65535 and is itself
            // rejected.
            if (!int.TryParse(txtPort.Text, out port) ||
                (port <= 0) ||
                (port >= UInt16.MaxValue))
            {
                UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidServicePort"),
                    ConfigProgram.GetLocalizedString("InvalidServicePortMessage"), MessageBoxIcon.Error);

                return false;
            }

            // Poll time and sources are checked only when the client is enabled. A disabled client
            // can be saved with no sources.
            if (cbEnableTimeClient.Checked)
            {
                // pollTime stays 0 when parsing fails, so bad text falls through to the range
                // check below.
                int pollTime = 0;
                try
                {
                    pollTime = int.Parse(txtPollTime.Text, CultureInfo.CurrentCulture);
                }
                catch (FormatException)
                {
                    // Nothing to do, validation is performed below
                }
                catch (OverflowException)
                {
                    // Nothing to do, validation is performed below
                }
                // The valid range is 1 to 168 hours, where 168 is one week.
                if( (pollTime <= 0) || (pollTime > 168))
                {
                    UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidPollTime"),
                        ConfigProgram.GetLocalizedString("InvalidPollTimeMessage"), MessageBoxIcon.Warning);
                    txtPollTime.Focus();
                    txtPollTime.SelectAll();
                    return false;
                }

                if (listTimeSources.Items.Count == 0)
                {
                    UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("NoTimeSources"),
                        ConfigProgram.GetLocalizedString("NoTimeSourcesMessage"), MessageBoxIcon.Warning);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Saves settings to registery and config file.
        /// </summary>
        /// <returns>
        /// A boolean specifying whether or not the settings have been saved.
        /// </returns>
        private bool SaveSettings()
        {
            // Changes go into a new ServiceSettings. _serviceSettings is replaced only at the end,
            // after both saves succeed, so a failed save leaves the baseline used by
            // SettingsModified and the port comparison unchanged.
            ServiceSettings settings = new ServiceSettings(_serviceSettings);

            // retrieve new settings
            settings.TimeClientEnabled = cbEnableTimeClient.Checked;
            int pollTime;
            // When the text does not parse, which can happen while the client is disabled and
            // unvalidated, the previous poll time is kept.
            if (!int.TryParse(txtPollTime.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out pollTime))
            {
                pollTime = _serviceSettings.PollTime;
            }
            settings.PollTime = pollTime;

			settings.TimeSources.Clear();
			foreach (ListViewItem timeSourceItem in listTimeSources.Items)
			{
				settings.TimeSources.Add(timeSourceItem.Text);
			}

            // int.Parse throws on text that is not a number, so ValidateFormData must pass before
            // this method is called, as CommitChanges does.
            settings.ServicePort = int.Parse(txtPort.Text, CultureInfo.CurrentCulture);
			settings.LogInformationEvents = cbLogInformationEvents.Checked;
			
			// save settings
			try
			{
				// The file is written before the registry. If the registry save fails, the file
				// has already been changed.
				settings.SaveFileSettings(settings.ConfigFilePath);
			}
			catch (SaveSettingsException e)
			{
    			UserInterface.ShowMessage(
    				ConfigProgram.GetLocalizedString("ErrorSavingConfiguration"), 
    				e.Message, 
    				MessageBoxIcon.Error);
    			
    			return false;
			}
			
			try
			{
			    settings.SaveRegistrySettings();
			}
			catch (SaveSettingsException e)
			{
			    UserInterface.ShowMessage(
			        ConfigProgram.GetLocalizedString("ErrorSavingConfiguration"), 
			        e.Message, 
			        MessageBoxIcon.Error);
			        
			    return false;
			}

			// restart service if port has changed and it is running
			if ((_serviceSettings.ServicePort != settings.ServicePort) &&
				(_serviceProxy.StatusType == ServiceStatusType.Running))
			{
                RestartServiceSynchronous();
			}

			_serviceSettings = settings;
            return true;
        }

        /// <summary>
        /// Helper method to restart the service.
        /// </summary>
        private void RestartServiceSynchronous()
        {
            // stop the service
            using (FormProgressBox progressBox = new FormProgressBox(StopServiceSynchronous, null, ConfigProgram.GetLocalizedString("StoppingService"), 
                ProgressBarStyle.Marquee))
            {
                progressBox.ShowDialog();
            }

            // start the service
            using (FormProgressBox progressBox = new FormProgressBox(StartServiceSynchronous, null, ConfigProgram.GetLocalizedString("StartingService"), 
                ProgressBarStyle.Marquee))
            {
                progressBox.ShowDialog();
            }
        }


        private void StopServiceSynchronous(object sender, DoWorkEventArgs e)
        {
            // This blocks in 100 ms steps with no timeout until the service reports Stopped. It
            // runs as the progress box's work.
            _serviceProxy.Stop();

            while (_serviceProxy.StatusType != ServiceStatusType.Stopped)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        private void StartServiceSynchronous(object sender, DoWorkEventArgs e)
        {
            // This blocks in 100 ms steps until the service reports Running, or gives up after
            // _serviceStartTimeoutMs when the service does not start (its port is taken, say).
            _serviceProxy.Start();

            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while ((_serviceProxy.StatusType != ServiceStatusType.Running) &&
                (stopwatch.ElapsedMilliseconds < _serviceStartTimeoutMs))
            {
                System.Threading.Thread.Sleep(100);
            }
        }

		#region UI State
        /// <summary>
        /// Update the UI.
        /// </summary>
        private void UpdateUI()
        {
            // Event handlers fire while InitializeComponent and DisplayServiceSettings set control
            // values. Until Load sets this flag, those calls must not read the controls or the
            // settings.
            if (_controlsInitialized)
            {
                UpdateServiceStatusUI();
                UpdateTimeClientUI();

                // Apply button is enabled manually
                btnApply.Enabled = btnApply.Enabled || (_serviceProxy.ServiceIsInstalled && SettingsModified());
            }
        }
		
        private void UpdateTimeClientUI()
        {
			// Without an installed service, the whole client group stays disabled, because the
			// checkbox is disabled and timeClientEnabled becomes false.
			cbEnableTimeClient.Enabled = _serviceProxy.ServiceIsInstalled;

			// check if the time client is enabled
			bool timeClientEnabled = cbEnableTimeClient.Enabled && cbEnableTimeClient.Checked;
			UpdateTimeClientConfig(timeClientEnabled);

            if (timeClientEnabled)
            {
                // Add button is enabled manually
                btnAdd.Enabled = (listTimeSources.Items.Count < _maxTimeSources);
                // A sync needs a running service and at least one source.
                btnSyncNow.Enabled = (_serviceProxy.StatusType == ServiceStatusType.Running) && 
                    (listTimeSources.Items.Count > 0);

				// enable the up/down button if an item is selected
                if (listTimeSources.SelectedItems.Count > 0)
                {
                    btnMoveDown.Enabled = (listTimeSources.SelectedItems[0].Index != (listTimeSources.Items.Count - 1));
                }
                else
                {
                    btnMoveDown.Enabled = false;
                }

                btnMoveUp.Enabled = ((listTimeSources.SelectedItems.Count > 0) && (listTimeSources.SelectedItems[0].Index != 0));
				btnRemove.Enabled = (listTimeSources.SelectedItems.Count > 0);
            }
        }

		/// <summary>
		/// Enables/disables time client UI.
		/// </summary>
		/// <param name="enabled">Whether or not to enable client UI.</param>
		private void UpdateTimeClientConfig(bool enabled)
		{
			// This includes the labels, the list and the text box, so a disabled list also stops
			// the time updates and wakeups.
			foreach (Control control in groupClientConfig.Controls)
			{
				// the checkbox is never disabled
				if (control != cbEnableTimeClient)
				{
					control.Enabled = enabled;
				}
			}
		}

        /// <summary>
        /// Updates the service status UI.
        /// </summary>
        private void UpdateServiceStatusUI()
        {
            // clear the cached date just in case it has changed
            CultureInfo.CurrentCulture.ClearCachedData();

            // update the current time
            lblCurrentTime.Text = DateTime.Now.ToString();

            // update last sync time
            lblLastSyncTime.Text = _serviceSettings.LastSyncTimeString;

            // update the service status
            lblServiceStatus.Text = ConfigProgram.GetLocalizedString(_serviceProxy.StatusType.ToString());

            ServiceStatusType status = _serviceProxy.StatusType;
            bool serviceInstalled = _serviceProxy.ServiceIsInstalled;

            btnStartService.Text = (status == ServiceStatusType.Running ? ConfigProgram.GetLocalizedString("StopService") : ConfigProgram.GetLocalizedString("StartService"));

            cbLogInformationEvents.Enabled = serviceInstalled;
            cmbStartupType.Enabled = serviceInstalled;
            if (serviceInstalled &&
                (_serviceProxy.StartupType != ServiceStartupType.Disabled))
            {
                // The combo is set from the service's current startup type only when it becomes
                // visible. If it were set on every timer tick, the user's pending choice would be
                // overwritten each second.
                if (!cmbStartupType.Visible)
                {
                    // FindStringExact returns -1 when no item matches, which leaves the combo with
                    // no selection.
                    int selectedIndex = cmbStartupType.FindStringExact(ConfigProgram.GetLocalizedString(_serviceProxy.StartupType.ToString()));
                    cmbStartupType.SelectedIndex = selectedIndex;
                }

                cmbStartupType.Visible = true;
            }
            else
            {
                cmbStartupType.Visible = false;
            }

            // Exactly one of the combo and the "Disabled" label is visible at any time.
            lblStartupTypeDisabled.Visible = !cmbStartupType.Visible;
        }
		#endregion

        /// <summary>
        /// Verifies if settings have been modified by the user.
        /// </summary>
        private bool SettingsModified()
        {
            if (cbEnableTimeClient.Checked != _serviceSettings.TimeClientEnabled)
            {
                return true;
            }

            // The field is trimmed and compared with the invariant-culture form of the saved
            // value, so surrounding spaces alone do not count as a change.
            if (txtPollTime.Text.Trim() != _serviceSettings.PollTime.ToString(CultureInfo.InvariantCulture))
            {
                return true;
            }

			// The count check must stay ahead of the per-index loop below, which reads
			// TimeSources[i] for every list index and relies on both lists having the same length.
			if (listTimeSources.Items.Count != _serviceSettings.TimeSources.Count)
			{
				return true;
			}
			
			if (cbLogInformationEvents.Checked != _serviceSettings.LogInformationEvents)
			{
				return true;
			}

			if (txtPort.Text != _serviceSettings.ServicePort.ToString(CultureInfo.InvariantCulture))
			{
				return true;
			}

			// The startup type is compared only when the service is installed, because the combo
			// is disabled otherwise.
			if (_serviceProxy.ServiceIsInstalled &&
				(cmbStartupType.Text != ConfigProgram.GetLocalizedString(_serviceProxy.StartupType.ToString())))
			{
				return true;
			}

			// The order of sources matters: the same names in a different order count as a change.
			// Case is ignored.
			for (int i=0; i < listTimeSources.Items.Count; i++)
			{
				if (string.Compare(
						listTimeSources.Items[i].Text, 
						_serviceSettings.TimeSources[i], 
						StringComparison.CurrentCultureIgnoreCase) != 0)
				{
					return true;
				}
			}

            return false;
        }

        /// <summary>
        /// Updates the remote status.
        /// </summary>
        private void UpdateRemoteStatus()
        {
            // Pollers are woken only while the time client is enabled.
            if (listTimeSources.Enabled)
            {
                foreach (TimeSourcePoller poller in _remoteTimeSources.Values)
                {
                    poller.Wakeup();
                }
            }
        }

        /// <summary>
        /// Update the local status.
        /// </summary>
        private void UpdateLocalStatus()
        {
            UpdateServiceStatusUI();

            // On the first tick there is no earlier status to compare with. After that, the time
            // client UI is refreshed only when the status text changes.
            if (_lastServiceStatusString.Length > 0)
            {
                if (ConfigProgram.GetLocalizedString(_serviceProxy.StatusType.ToString()) != _lastServiceStatusString)
                {
                    // update the UI if the service state has changed
                    UpdateTimeClientUI();
                }
            }

            _lastServiceStatusString = ConfigProgram.GetLocalizedString(_serviceProxy.StatusType.ToString());
        }

        /// <summary>
        /// Save the service startup type.
        /// </summary>
        private void SaveServiceStartupType()
        {
            if (_serviceProxy.ServiceIsInstalled && (_serviceProxy.StartupType != ServiceStartupType.Disabled))
            {
                int selectedIndex = cmbStartupType.SelectedIndex;
                string startupTypeString = (string)cmbStartupType.Items[selectedIndex];

                // Text that has no mapping leaves the startup type unchanged.
                if (!_serviceStartupTypes.ContainsKey(startupTypeString))
                {
                    return;
                }

                ServiceStartupType startupType = _serviceStartupTypes[startupTypeString];

                // The service is written only when the type actually differs.
                if (startupType != _serviceProxy.StartupType)
                {
                    _serviceProxy.StartupType = startupType;
                }
            }
        }

        /// <summary>
        /// Gets the config folder or returns "".
        /// </summary>
        /// <returns>A string with the config folder</returns>
        private static string GetConfigFolder()
        {
            string configFolder = "";
            // Without a valid ini the folder is always "".
            if (ConfigProgram.ValidIniSpecified)
            {
                StringBuilder buffer = new StringBuilder(DiskAid.MAX_PATH);

                /*
                    * Adding a try catch so that this will work on platforms that
                    * do not have this function. If the function is not there, 
                    * just use the executing directory.
                    */
                try
                {
                    // The buffer is used only when the call returns a positive value. Otherwise
                    // the folder stays "".
                    if (DiskAid.GetConfigFolder(buffer, buffer.Capacity) > 0)
                    {
                        configFolder = buffer.ToString();
                    }
                }
                catch (DllNotFoundException)
                {
                }
            }
            return configFolder;
        }

        /// <summary>
        /// Clear the remote time sources.
        /// </summary>
        private void ClearRemoteTimeSources()
        {
            if (_remoteTimeSources.Count > 0)
            {
                // show a progress box while we cleanly close connections in the worker thread
                using (FormProgressBox progressBox = new FormProgressBox(StopMonitoring, null,
                    ConfigProgram.GetLocalizedString("ClosingConnections") + "...", ProgressBarStyle.Marquee))
                {
                    progressBox.ShowDialog();
                }
            }

            // The dictionary is cleared after the pollers are disposed, whether or not any
            // existed.
            _remoteTimeSources.Clear();
        }

        /// <summary>
        /// Stops monitoring the time sources that the user added.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StopMonitoring(object sender, DoWorkEventArgs e)
        {
            foreach (TimeSourcePoller poller in _remoteTimeSources.Values)
            {
                poller.Dispose();
            }
        }

        /// <summary>
        /// Commit any changes we have made to the data
        /// </summary>
        /// <param name="closeForm">Should the form be closed</param>
        private bool CommitChanges(bool closeForm)
        {
            // The startup type is written to the service before validation, so it changes even
            // when the other settings fail to validate.
            SaveServiceStartupType();

            if (ValidateFormData() && SaveSettings())
            {
                // A sync is requested only after both the file and the registry saves succeed.
                _serviceProxy.SyncIfConfigChanged();

                if (closeForm)
                {
                    Close();
                }

                return true;
            }

            return false;
        }

        private bool ApplySettings()
        {
            bool committed = CommitChanges(false);
            // This runs whether or not the commit succeeded. The UpdateUI below enables Apply
            // again if the form still differs from the saved settings.
            btnApply.Enabled = false;

            UpdateUI();
            return committed;
        }

        #endregion

        #region UI Event Handlers

        private void btnOK_Click(object sender, EventArgs e)
        {
            CommitChanges(true);
        }

        /// <summary>
        /// Handles click events generated by the apply button.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            ApplySettings();
        }

        private void FormConfig_Load(object sender, EventArgs e)
        {
            DisplayServiceSettings();

            // set this to true so that we can safely call update UI
            _controlsInitialized = true;
            UpdateUI();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

		/// <summary>
		/// Event handler for the add box control button.
		/// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
			bool complete = false;
			// The same variable is passed by ref on every retry, so the prompt reopens showing the
			// text the user last entered.
			string newTimeSource = "";

			while(!complete)
			{
				if (UserInterface.AskForInput(ConfigProgram.GetLocalizedString("NewTimeSource"),
					ConfigProgram.GetLocalizedString("NewTimeSourceMessage"), 
					ref newTimeSource) ==
                    DialogResult.OK)
				{
				    // Spaces and slashes are stripped from both ends. For example, "\\\\srv/ "
				    // becomes "srv".
				    newTimeSource = newTimeSource.Trim(' ', '\\', '/');

					if(CommonTimeMethods.IsTimeSourceLocal(newTimeSource))
					{
						UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidTimeSource"),
							string.Format(CultureInfo.CurrentCulture, "'{0}'\n\n{1}", newTimeSource, ConfigProgram.GetLocalizedString("InvalidTimeSourceMessage")), MessageBoxIcon.Error);
					}
					else if(_remoteTimeSources.ContainsKey(newTimeSource))
					{
						UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidTimeSource"),
							string.Format(CultureInfo.CurrentCulture, "'{0}'\n\n{1}", newTimeSource, ConfigProgram.GetLocalizedString("TimeSourceExistsMessage")), MessageBoxIcon.Error);
					}
					else
					{
                        // add the new time source
						AddTimeSource(newTimeSource);
						complete = true;
					}
				}
				else
				{
					complete = true;
				}
			}
        }

        private void btnMoveUp_Click(object sender, EventArgs e)
        {
            MoveUpSelectedItem(listTimeSources);
            UpdateUI();
        }

        private void btnMoveDown_Click(object sender, EventArgs e)
        {
            MoveDownSelectedItem(listTimeSources);
            UpdateUI();
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            RemoveSelectedItem();
            listTimeSources.Focus();
        }

        private void FormConfig_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This also runs on Cancel, so pollers are always disposed when the form closes.
            ClearRemoteTimeSources();
        }

        private void btnStartService_Click(object sender, EventArgs e)
        {
            // start the service if it is stopped
            if (_serviceProxy.StatusType == ServiceStatusType.Stopped)
            {
                try
                {
                    _serviceProxy.Start();
                }
                catch (InvalidOperationException ex)
                {
                    UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("SyncUnableToStart"), ex.Message, MessageBoxIcon.Error);
                }
            }
            else if (_serviceProxy.StatusType == ServiceStatusType.Running)
            {
                _serviceProxy.Stop();
            }
        }

        private void btnSyncNow_Click(object sender, EventArgs e)
        {
            // if settings have been modified, ask the user if they want to save 
            // the changes before doing a sync
            if (SettingsModified())
            {
                DialogResult result = UserInterface.AskQuestion(ConfigProgram.GetLocalizedString("SaveConfig"),
                    ConfigProgram.GetLocalizedString("SaveConfigMessage"), MessageBoxButtons.YesNoCancel, MessageBoxDefaultButton.Button1);

                switch (result)
                {
                    case DialogResult.Yes:
                        // No sync is started when the settings could not be saved.
                        if (ValidateFormData() && ApplySettings())
                        {
                            _serviceProxy.SyncNow();
                        }
                        break;
                    // The sync uses the saved settings, and unsaved edits stay in the form.
                    case DialogResult.No:
                        _serviceProxy.SyncNow();
                        break;
                    // Cancel leaves everything as it is, and no sync is started.
                    default:
                        break;
                }
            }
            else
            {
                _serviceProxy.SyncNow();
            }
        }

        private void listTimeSources_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        private void helpLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            UserInterface.ShowHelp(this);
        }

        /// <summary>
        /// Event handler for the global help context-sensitive help button.
        /// </summary>
        private void FormConfig_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            UserInterface.ShowHelp(this);
        }

        private void timerUpdateStatus_Tick(object sender, EventArgs e)
        {
            // Local status is updated first, so the client UI reflects the current service state
            // before the remote pollers are woken.
            UpdateLocalStatus();
            UpdateRemoteStatus();
        }

        private void cbLogInformationEvents_CheckedChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        private void cbEnableTimeClient_CheckedChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        private void txtPollTime_TextChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        private void txtPort_TextChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        public void TimeSourcePoller_RemoteTimeChanged(object sender, RemoteTimeChangedArgs args)
        {
            // Invoke runs SetCurrentTime on the thread that owns the form and waits for it to
            // finish. Only that thread may touch the list view.
            Invoke(_setTimeDelegate, new object[] {args.RemoteTimeSourceName, args.Time});
        }
        #endregion

        private void cmbStartupType_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }
    }
}

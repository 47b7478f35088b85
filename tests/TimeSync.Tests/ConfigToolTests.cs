/*
 * Checks the configuration tool end to end: each case sets up the shared fixture (saved settings,
 * configuration file, time sources), runs a ConfigTool in this process, drives its controls, and
 * then checks what the tool shows, what it saved, the service's status and start type, the
 * fixture's event log IDs or how close the clock is to the source's. The cases share one fixture
 * through the "TimeSync" collection, so each configures what it needs first. Disposing each tool
 * stops the service and sets Manual again, which is why later cases expect "Stopped" and "Manual".
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ServiceControl;
using Torleren.PelnoVik.TimeSynchronization.Configuration;
using Torleren.PelnoVik.TimeSynchronization.Networking;
using Xunit;

namespace TimeSync.Tests
{
    /// <summary>
    /// The configuration tool's jobs, against the service run by the stand-in service control manager.
    /// </summary>
    [Collection("TimeSync")]
    public class ConfigToolTests
    {
        /// <summary>
        /// Shared by every case in the collection; nothing is reset between cases except what each
        /// case configures and what ConfigTool.Dispose undoes.
        /// </summary>
        private readonly TimeSyncFixture _fixture;

        public ConfigToolTests(TimeSyncFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void StartShowsTheSavedSettingsTheTimeAndTheServiceStatus()
        {
            // The expected values below show how Configure's arguments come back in the tool: the
            // flag as the Enable Time Client check box, and the addresses as the source rows, in
            // order.
            _fixture.Configure(true, _fixture.SourceAddress, "second");
            DateTime lastSyncTime = new DateTime(2020, 1, 2, 3, 4, 5);
            // A fresh ServiceSettings stores the last sync time, and the tool shows it with
            // DateTime.ToString, so the comparison below uses the same local format.
            new ServiceSettings().LastSyncTime = lastSyncTime;
            using (ConfigTool tool = new ConfigTool())
            {
                // Value gives a bool for check boxes and the Text otherwise, so the expected array
                // mixes strings and booleans in the same order as the control names.
                Assert.Equal(new object[] { _fixture.Port.ToString(), true, true, "24", lastSyncTime.ToString(), "Stopped", "Manual" },
                    new[] { "txtPort", "cbLogInformationEvents", "cbEnableTimeClient", "txtPollTime", "lblLastSyncTime", "lblServiceStatus", "cmbStartupType" }.Select(tool.Value));
                Assert.Equal(new[] { _fixture.SourceAddress, "second" }, tool.Rows().Select(row => row[0]));
                // The clock label is parsed back and may lag by at most 2 s; a label ahead of now
                // gives a negative difference and fails as well.
                Assert.InRange(DateTime.Now - DateTime.Parse((string)tool.Value("lblCurrentTime")), TimeSpan.Zero, TimeSpan.FromSeconds(2));
            }
        }

        [Theory]
        [InlineData(null, "does not exist")]
        [InlineData("<ServiceFileSettings><PollTime>", "could not be loaded")]
        public void AConfigurationFileThatCannotBeLoadedGivesTheDefaults(string content, string message)
        {
            // With null the file is only deleted, so the tool reports that it does not exist; the
            // truncated XML leaves a file that fails to parse. Either way the source Configure
            // gave must not appear.
            _fixture.Configure(true, _fixture.SourceAddress);
            File.Delete(_fixture.ConfigFile);
            if (content != null)
            {
                File.WriteAllText(_fixture.ConfigFile, content);
            }
            using (ConfigTool tool = new ConfigTool())
            {
                // Answer gives "caption: text", so only the message part is matched.
                Assert.Contains(message, tool.Answer(DialogResult.OK));
                Assert.Empty(tool.Rows());
            }
        }

        [Fact]
        public void AnIniGivenMustBeValidAndItsFolderHoldsTheConfigurationFile()
        {
            // A missing INI is refused with a box, and the tool then ends on its own; WaitForEnd
            // proves Main returned, so Dispose has nothing to close.
            using (ConfigTool tool = new ConfigTool("-i" + Path.Combine(_fixture.Folder, "missing.ini")))
            {
                Assert.Contains("INI file is not valid", tool.Answer(DialogResult.OK));
                tool.WaitForEnd();
            }

            string folder = Path.Combine(_fixture.Folder, "ini");
            Directory.CreateDirectory(folder);
            // An empty INI is accepted, and with ConfigFilePath blanked in the registry the INI's
            // folder is the only place left for the file.
            File.WriteAllText(Path.Combine(folder, "Torleren.ini"), "");
            _fixture.Configure(false);
            // Loading first keeps the other registry values, so only the path is blanked when they
            // are saved again.
            ServiceSettings settings = new ServiceSettings();
            settings.LoadRegistrySettings();
            settings.ConfigFilePath = "";
            settings.SaveRegistrySettings();
            using (ConfigTool tool = new ConfigTool("-i" + Path.Combine(folder, "Torleren.ini")))
            {
                tool.Set("cbLogInformationEvents", false);
                tool.Click("btnApply");
                TimeSyncFixture.WaitFor(() => File.Exists(Path.Combine(folder, "TimeSyncConfig.xml")), "the file in the INI's folder");
                // WaitForSaved retries reads that meet the registry being rewritten, until the
                // saved path points into the INI's folder.
                ConfigTool.WaitForSaved(settings => settings.ConfigFilePath == Path.Combine(folder, "TimeSyncConfig.xml"), "its path");
            }
        }

        [Fact]
        public void TheButtonStartsAndStopsTheServiceAndTheStatusFollows()
        {
            _fixture.Configure(false);
            using (ConfigTool tool = new ConfigTool())
            {
                // One button toggles the service; its text tells which action the next click
                // takes.
                Assert.Equal("Start Service", tool.Value("btnStartService"));
                tool.Click("btnStartService");
                tool.WaitFor("lblServiceStatus", "Running");
                // Only the last event log ID is checked: 0 after the start and 1 after the stop.
                Assert.Equal(0, TimeSyncFixture.EventIds(_fixture.EventLogFolder).Last());
                Assert.Equal("Stop Service", tool.Value("btnStartService"));
                tool.Click("btnStartService");
                tool.WaitFor("lblServiceStatus", "Stopped");
                Assert.Equal(1, TimeSyncFixture.EventIds(_fixture.EventLogFolder).Last());
            }
        }

        [Fact]
        public void TheStartupTypeIsSavedOnApplyAndOkAndADisabledServiceDoesNotStart()
        {
            _fixture.Configure(false);
            using (ConfigTool tool = new ConfigTool())
            {
                // Set picks SelectedItem, so the value must equal one of the combo box's items.
                tool.Set("cmbStartupType", "Automatic");
                tool.Click("btnApply");
                // Apply is posted without waiting, so the registry is polled; OK ends the tool, so
                // after WaitForEnd a single read is enough.
                TimeSyncFixture.WaitFor(() => StartupType() == ServiceStartupType.Automatic, "Automatic");
                tool.Set("cmbStartupType", "Disabled");
                tool.Click("btnOK");
                tool.WaitForEnd();
                Assert.Equal(ServiceStartupType.Disabled, StartupType());
            }
            // The first tool's Dispose set the start type back to Manual, so Disabled is set again
            // before the second tool loads it.
            ServiceControlManager.SetStartType(ConfigTool.ServiceName, (int)ServiceStartupType.Disabled);
            using (ConfigTool tool = new ConfigTool())
            {
                // A disabled service hides the combo box and shows a label in its place; starting
                // then fails with the service control manager's message.
                Assert.Equal(new[] { false, true }, tool.Ui(() => new[] { tool.Find("cmbStartupType").Visible, tool.Find("lblStartupTypeDisabled").Visible }));
                tool.Click("btnStartService");
                Assert.Contains("Unable to Start the Service: The service TimeSyncService is disabled.", tool.Answer(DialogResult.OK));
            }
        }

        [Theory]
        [InlineData("txtPort", "0", "from 1 to 65534")]
        [InlineData("txtPort", "65535", "from 1 to 65534")]
        [InlineData("txtPort", "port", "from 1 to 65534")]
        [InlineData("txtPollTime", "0", "from 1 to 168")]
        [InlineData("txtPollTime", "169", "from 1 to 168")]
        [InlineData("txtPollTime", "hours", "from 1 to 168")]
        [InlineData("txtPollTime", "24", "Add at least one time source")]
        public void InvalidSettingsAreRefusedAndNotSaved(string control, string value, string message)
        {
            // The client is enabled with no sources, so even a valid poll time of 24 is refused,
            // asking for a time source.
            _fixture.Configure(true);
            using (ConfigTool tool = new ConfigTool())
            {
                // The log flag, cleared in the same edit, is the marker: it must still be true in
                // the saved settings, proving nothing of the refused edit was saved.
                tool.Set("cbLogInformationEvents", false);
                tool.Set(control, value);
                tool.Click("btnApply");
                Assert.Contains(message, tool.Answer(DialogResult.OK));
            }
            Assert.True(ConfigTool.SavedSettings().LogInformationEvents);
        }

        [Fact]
        public void TheLogFlagAndPortAreSavedAndAPortChangeRestartsTheRunningService()
        {
            _fixture.Configure(false);
            // The service runs before the change, so Apply must restart it; the client keeps
            // trying to connect until the service listens on the new port.
            ConfigTool.StartService();
            int port = TimeSyncFixture.FreePort();
            using (ConfigTool tool = new ConfigTool())
            using (TimeClient client = new TimeClient(_fixture.HostAddress, port))
            {
                tool.Set("cbLogInformationEvents", false);
                tool.Set("txtPort", port.ToString());
                tool.Click("btnApply");
                TimeSyncFixture.WaitFor(client.Connect, "the service on the new port");
                ServiceSettings saved = ConfigTool.SavedSettings();
                Assert.Equal(port, saved.ServicePort);
                Assert.False(saved.LogInformationEvents);

                // On a port that is taken the service cannot start again, and the tool stops waiting for it.
                TcpListener taken = new TcpListener(IPAddress.Any, TimeSyncFixture.FreePort());
                taken.Start();
                tool.Set("txtPort", ((IPEndPoint)taken.LocalEndpoint).Port.ToString());
                tool.Click("btnApply");
                // The sleep lets the tool give up on the restart before OK is clicked; afterwards
                // the service must be found Stopped.
                Thread.Sleep(TimeSpan.FromSeconds(25));
                tool.Click("btnOK");
                tool.WaitForEnd();
                taken.Stop();
                Assert.Equal(ServiceControlManager.Stopped, ServiceControlManager.GetStatus(ConfigTool.ServiceName));
            }
        }

        [Fact]
        public void TheStatusTimerReadsTheStartupTypeWhileAProgressBoxPollsTheStatus()
        {
            // ServiceProxy is internal, so it is found by name and created through its nonpublic
            // constructor. One thread reads StatusType 10000 times, as a progress box's polling
            // does, while this thread keeps reading StartupType; every read must give Manual.
            Type proxyType = typeof(ProgressWorker).Assembly.GetType("Torleren.PelnoVik.TimeSynchronization.Configuration.ServiceProxy");
            object proxy = Activator.CreateInstance(proxyType, true);
            Thread progressBoxWork = new Thread(() =>
            {
                for (int i = 0; i < 10000; i++)
                {
                    proxyType.GetProperty("StatusType").GetValue(proxy);
                }
            });
            progressBoxWork.Start();
            while (progressBoxWork.IsAlive)
            {
                Assert.Equal(ServiceStartupType.Manual, proxyType.GetProperty("StartupType").GetValue(proxy));
            }
        }

        [Fact]
        public void AProgressBoxShowsNestedProgressAndItsCancelButtonAndReportsACancel()
        {
            _fixture.Configure(false);
            using (ConfigTool tool = new ConfigTool())
            {
                // Outer sequence 1 of 4 done, middle 0 of 2, inner 1 of 2: 25 + 50 / 8.
                DoWorkEventHandler work = (sender, e) =>
                {
                    // Outer step 1 of 4 gives 25; the inner step 1 of 2 inside middle step 0 of 2
                    // adds a quarter of a half of a half, 6.25, so 31.25 is shown as 31.
                    ProgressWorker worker = (ProgressWorker)sender;
                    worker.StartSequence(4);
                    worker.StepCompleted();
                    worker.StartSequence(2);
                    worker.StartSequence(2);
                    worker.StepCompleted();
                    // The work stays in this loop until Cancel, so the bar keeps its value while
                    // the test reads it.
                    while (!worker.CancellationPending)
                    {
                        Thread.Sleep(100);
                    }
                };
                Type boxType = typeof(ProgressWorker).Assembly.GetType("Torleren.PelnoVik.TimeSynchronization.Configuration.FormProgressBox");
                // The box is created on the tool's UI thread so that it and its worker belong to
                // that thread; ShowDialog is posted so the test thread is not held by the modal
                // loop.
                Form box = tool.Ui(() => (Form)Activator.CreateInstance(boxType, work, null, "", ProgressBarStyle.Continuous, 1.0, true));
                tool.Window.BeginInvoke(new Action(() => box.ShowDialog()));
                Button cancel = (Button)box.Controls.Find("btnCancel", false)[0];
                ProgressBar bar = (ProgressBar)box.Controls.Find("progressBar", false)[0];
                TimeSyncFixture.WaitFor(() => tool.Ui(() => bar.Value == 31), "31 %");
                // The Cancel button must lie inside the client area, its top above the bottom
                // edge.
                Assert.Equal(new object[] { "Cancel", true }, tool.Ui(() => new object[] { cancel.Text, box.ClientSize.Height > cancel.Top }));
                box.BeginInvoke(new Action(cancel.PerformClick));
                TimeSyncFixture.WaitFor(() => !tool.Ui(() => box.Visible), "the box to close");
                // Cancelled is read only after the box has hidden, when the worker has seen the
                // cancel.
                Assert.True(tool.Ui(() => (bool)boxType.GetProperty("Cancelled").GetValue(box)));
            }
        }

        [Fact]
        public void TimeSourcesAreAddedTrimmedRefusedRemovedAndMovedUpToFour()
        {
            _fixture.Configure(false);
            // The host address up to and including its last dot, so each source added below is
            // another host in the same subnet.
            string subnet = _fixture.HostAddress.Substring(0, _fixture.HostAddress.LastIndexOf('.') + 1);
            using (ConfigTool tool = new ConfigTool())
            {
                tool.Set("cbEnableTimeClient", true);
                // The spaces, leading backslashes and trailing slash are trimmed; the duplicate
                // refused next and the final order both depend on it being stored as subnet + "3".
                tool.Add(" \\\\" + subnet + "3/ ");
                tool.Add("localhost");
                // After each refusal the dialog that follows is cancelled before the next Add.
                Assert.Contains("cannot be its own time source", tool.Answer(DialogResult.OK));
                tool.Answer(DialogResult.Cancel);
                tool.Add(subnet + "3");
                Assert.Contains("already in the list", tool.Answer(DialogResult.OK));
                tool.Answer(DialogResult.Cancel);
                tool.Add(subnet + "4");
                tool.Add(subnet + "5");
                tool.Add(subnet + "6");
                // Four sources fill the list, so Add is disabled.
                Assert.False(tool.Ui(() => tool.Find("btnAdd").Enabled));

                // Rows 3,4,5,6: moving up the last gives 3,4,6,5; moving down the first gives
                // 4,3,6,5; removing the third gives 4,3,5, which frees Add again.
                tool.Select(3);
                tool.Click("btnMoveUp");
                tool.Select(0);
                tool.Click("btnMoveDown");
                tool.Select(2);
                tool.Click("btnRemove");
                // Click does not wait, so the removal is waited for before the rows are compared.
                TimeSyncFixture.WaitFor(() => tool.Rows().Length == 3, "the source removed");
                Assert.Equal(new[] { "4", "3", "5" }, tool.Rows().Select(row => row[0].Substring(subnet.Length)));
                Assert.True(tool.Ui(() => tool.Find("btnAdd").Enabled));
            }
        }

        [Fact]
        public void EachSourceRowShowsEnquiringThenTheSourcesTimeOrNotAvailable()
        {
            _fixture.Configure(true, _fixture.SourceAddress, _fixture.UnreachableAddress);
            using (ConfigTool tool = new ConfigTool())
            {
                // The unreachable source answers nothing for the client's 2 s timeout after the first poll.
                Assert.Equal("Enquiring...", tool.Rows()[1][1]);
                TimeSyncFixture.WaitFor(() => tool.Rows()[1][1] == "Not available", "Not available");
                DateTime sourceTime = DateTime.Parse(tool.Rows()[0][1]);
                // The source's clock runs ahead by SourceClockAhead, so now plus that offset minus
                // the shown time must fall between 0 and 3 s.
                Assert.InRange(DateTime.Now + TimeSyncFixture.SourceClockAhead - sourceTime, TimeSpan.Zero, TimeSpan.FromSeconds(3));
            }
        }

        [Fact]
        public void ApplyWritesTheFileAndTheRegistryAndTellsTheRunningServiceAndOkCloses()
        {
            _fixture.ResetClock();
            _fixture.Configure(false);
            ConfigTool.StartService();
            using (ConfigTool tool = new ConfigTool())
            {
                tool.Set("cbEnableTimeClient", true);
                tool.Set("txtPollTime", "12");
                tool.Add(_fixture.SourceAddress);
                tool.Click("btnApply");
                // Duration makes the difference absolute, so the clock may end either side of the
                // source's within 1 s.
                TimeSyncFixture.WaitFor(() => _fixture.ClockBehindSource().Duration() < TimeSpan.FromSeconds(1), "the service to sync");
                ConfigTool.WaitForSaved(saved => saved.TimeClientEnabled && saved.PollTime == 12 && saved.TimeSources.SequenceEqual(new[] { _fixture.SourceAddress }), "the settings");
                tool.Click("btnOK");
                tool.WaitForEnd();
            }
        }

        [Fact]
        public void SyncNowAsksToSaveChangedSettingsAndTheServiceSyncs()
        {
            _fixture.Configure(false, _fixture.SourceAddress);
            // MinValue makes the tool show "Not available" as the last sync time.
            new ServiceSettings().LastSyncTime = DateTime.MinValue;
            ConfigTool.StartService();
            // The service starts with the client disabled, and the saved settings are changed only
            // after it runs.
            _fixture.Configure(true, _fixture.SourceAddress);
            using (ConfigTool tool = new ConfigTool())
            {
                Assert.Equal("Not available", tool.Value("lblLastSyncTime"));
                // The ID 6 entries are counted first, so the wait needs a new one.
                int syncs = TimeSyncFixture.EventIds(_fixture.EventLogFolder).Count(id => id == 6);
                SyncNow(tool, null);
                TimeSyncFixture.WaitFor(() => TimeSyncFixture.EventIds(_fixture.EventLogFolder).Count(id => id == 6) > syncs, "event 6");
                TimeSyncFixture.WaitFor(() => !"Not available".Equals(tool.Value("lblLastSyncTime")), "the last sync time");

                // Changed settings: Cancel neither saves nor syncs, No syncs the saved ones, Yes saves them first.
                tool.Set("txtPollTime", "12");
                // A changed poll time makes Sync Now ask first; Cancel is answered here, and the
                // No and Yes answers are each followed by a wait for the sync.
                tool.Click("btnSyncNow");
                Assert.Contains("Save it before synchronizing?", tool.Answer(DialogResult.Cancel));
                SyncNow(tool, DialogResult.No);
                ConfigTool.WaitForSaved(saved => saved.PollTime == 24, "the settings unchanged");
                SyncNow(tool, DialogResult.Yes);
                ConfigTool.WaitForSaved(saved => saved.PollTime == 12, "the settings saved");
            }
        }

        [Fact]
        public void HelpSaysThereIsNoHelpFileAndCancelClosesWithThePollersStopped()
        {
            _fixture.Configure(true, _fixture.SourceAddress, _fixture.UnreachableAddress);
            using (ConfigTool tool = new ConfigTool())
            {
                // The link's handler is invoked directly with null arguments, as ClickHelp does.
                tool.ClickHelp();
                Assert.Contains("No Help: The help file could not be found.", tool.Answer(DialogResult.OK));
                // Waiting for "Not available" lets the unreachable source's poll time out before
                // Cancel; WaitForEnd then needs Main to return with the pollers running.
                TimeSyncFixture.WaitFor(() => tool.Rows()[1][1] == "Not available", "the pollers to poll");
                tool.Click("btnCancel");
                tool.WaitForEnd();
            }
        }

        private void SyncNow(ConfigTool tool, DialogResult? answer)
        {
            // The clock is reset before the click, so the closeness checked afterwards must come
            // from this sync.
            _fixture.ResetClock();
            tool.Click("btnSyncNow");
            if (answer.HasValue)
            {
                tool.Answer(answer.Value);
            }
            TimeSyncFixture.WaitFor(() => _fixture.ClockBehindSource().Duration() < TimeSpan.FromSeconds(1), "the service to sync");
        }

        /// <summary>
        /// Read as the tool reads it, one thread at a time.
        /// </summary>
        private static ServiceStartupType StartupType()
        {
            lock (Registry.LocalMachine)
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceRegistrySettings.RegServicePath))
            {
                // The value is unboxed as an int first, then cast to the enum.
                return (ServiceStartupType)(int)key.GetValue("Start");
            }
        }
    }
}

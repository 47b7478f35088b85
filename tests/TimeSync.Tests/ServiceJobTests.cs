/*
 * Runs the time service end to end, both as a mono-service process with its own event log folder
 * and as an in-process object whose non-public service methods are called through reflection. Each
 * test writes the settings with the fixture's Configure, starts the service, and then checks the
 * event ids it logged, the time it serves, or how far this machine's clock is from the source's.
 * Clock checks rely on ResetClock leaving this machine one hour behind the source, so a sync shows
 * up as that gap falling to zero.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Torleren.PelnoVik.TimeSynchronization.Configuration;
using Torleren.PelnoVik.TimeSynchronization.Networking;
using Torleren.PelnoVik.TimeSynchronization.Service;
using Xunit;

namespace TimeSync.Tests
{
    /// <summary>
    /// The service's jobs: under mono-service as the README runs it, or, for the custom commands that
    /// mono-service never delivers, the service object driven in this process as a service host drives it.
    /// </summary>
    [Collection("TimeSync")]
    public class ServiceJobTests
    {
        /// <summary>
        /// Allowed gap, either way, between two clock readings that should agree.
        /// </summary>
        private static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(1);
        private readonly TimeSyncFixture _fixture;

        public ServiceJobTests(TimeSyncFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ServiceStartsStopsAndReportsATakenPort()
        {
            // Time client off and no sources, so the run only serves time.
            _fixture.Configure(false);
            using (ServiceRun service = _fixture.StartService("start"))
            {
                service.WaitForEvent(0);
                // The second run reads the same registry and so the same port, but has its own
                // folder, event log and lock file.
                using (ServiceRun second = _fixture.StartService("taken"))
                {
                    // While the first run holds the port, the second must log event 2 and then end
                    // by itself.
                    second.WaitForEvent(2);
                    TimeSyncFixture.WaitFor(() => second.HasExited, "the second service to end");
                }
                service.Stop();
                // After SIGTERM the first run's log must hold exactly event 0 followed by event 1;
                // the second run logged into its own folder.
                Assert.Equal(new[] { 0, 1 }, service.EventIds);
            }
        }

        [Fact]
        public void ServiceServesThisMachinesTime()
        {
            _fixture.Configure(false);
            using (ServiceRun service = _fixture.StartService("serve"))
            using (TimeClient client = new TimeClient(_fixture.HostAddress, _fixture.Port))
            {
                // The client connects only once event 0 is in the run's log.
                service.WaitForEvent(0);
                SystemTime remoteTime = new SystemTime();
                Assert.True(client.Connect());
                Assert.True(client.GetRemoteTime(ref remoteTime));
                // The run reads the fixture's clock offset file, as this process does, so the time
                // it serves and this machine's reading should differ by little more than the round
                // trip.
                TimeSpan difference = CommonTimeMethods.SystemTimeToDateTime(CommonTimeMethods.GetLocalSystemTime()) - CommonTimeMethods.SystemTimeToDateTime(remoteTime);
                Assert.InRange(difference.Duration(), TimeSpan.Zero, Tolerance);
            }
        }

        [Fact]
        public void ServiceSyncsWithTheFirstRemoteSourceThatAnswers()
        {
            // With the offset file gone this machine's clock is SourceClockAhead behind the
            // source, as the check after the second ConfigChanged below also shows.
            _fixture.ResetClock();
            // Sources are tried in this order: this computer, an address on the link that nobody
            // holds, then the source in the other namespace.
            _fixture.Configure(true, "localhost", _fixture.UnreachableAddress, _fixture.SourceAddress);
            DateTime started = DateTime.Now;
            using (ServiceRun service = _fixture.StartService("sync"))
            {
                service.WaitForEvent(6);
                // Once event 6 appears the log must hold exactly these five ids in this order, and
                // the clock must have caught up with the source.
                Assert.Equal(new[] { 0, 12, 8, 7, 6 }, service.EventIds);
                AssertClockBehindSource(TimeSpan.Zero);
                // LastSyncTime is read from a new ServiceSettings and polled, so it may be written
                // a little after event 6 and still pass.
                TimeSyncFixture.WaitFor(() => new ServiceSettings().LastSyncTime > started, "LastSyncTime");
            }
        }

        [Fact]
        public void CommandsAndTheConfigurationCheckRereadTheSettings()
        {
            _fixture.ResetClock();
            _fixture.Configure(false, _fixture.SourceAddress);
            using (InProcessService service = new InProcessService())
            {
                // ConfigChanged syncs when the settings changed, and only then.
                _fixture.Configure(true, _fixture.SourceAddress);
                service.Command(ServiceCommand.ConfigChanged);
                AssertClockBehindSource(TimeSpan.Zero);
                _fixture.ResetClock();
                service.Command(ServiceCommand.ConfigChanged);
                // Settings unchanged since the last ConfigChanged: the reset clock must stay a
                // full SourceClockAhead behind.
                AssertClockBehindSource(TimeSyncFixture.SourceClockAhead);

                // SyncNow syncs with unchanged settings.
                service.Command(ServiceCommand.SyncNow);
                AssertClockBehindSource(TimeSpan.Zero);

                // The timed configuration check finds the change.
                _fixture.ResetClock();
                // Adding localhost ahead of the source is the change the check must notice.
                _fixture.Configure(true, "localhost", _fixture.SourceAddress);
                // Calls the synchronizer's timer handler directly instead of waiting for its
                // timer.
                service.CheckConfiguration();
                AssertClockBehindSource(TimeSpan.Zero);

                // Disabling the client and enabling it again with the same settings syncs again.
                _fixture.Configure(false, "localhost", _fixture.SourceAddress);
                service.Command(ServiceCommand.ConfigChanged);
                _fixture.ResetClock();
                _fixture.Configure(true, "localhost", _fixture.SourceAddress);
                service.Command(ServiceCommand.ConfigChanged);
                AssertClockBehindSource(TimeSpan.Zero);

                // A check that fails midway (a poll time too long for the timer) leaves later commands working.
                ServiceSettings settings = ConfigTool.SavedSettings();
                // A PollTime of 1000 goes only into the file; the check that loads it must throw,
                // and ThrowsAny is needed because reflection wraps the exception in a
                // TargetInvocationException.
                settings.PollTime = 1000;
                settings.SaveFileSettings(_fixture.ConfigFile);
                Assert.ThrowsAny<Exception>(() => service.CheckConfiguration());
                _fixture.ResetClock();
                // The same service object must still sync on command after that failure.
                service.Command(ServiceCommand.SyncNow);
                AssertClockBehindSource(TimeSpan.Zero);
            }
        }

        [Fact]
        public void AnUnknownCommandIsReported()
        {
            _fixture.Configure(false);
            using (InProcessService service = new InProcessService())
            {
                // The cast passes 200 to OnCustomCommand whether or not ServiceCommand names it;
                // the test expects it reported as unknown.
                service.Command((ServiceCommand)200);
            }
            // The in-process service logs where this process's MONO_EVENTLOG_TYPE points, the
            // fixture's event log folder, and event 4 must be there once the service is disposed.
            Assert.Contains(4, TimeSyncFixture.EventIds(_fixture.EventLogFolder));
        }

        [Fact]
        public void SettingsRoundTripAndACorruptFileIsReported()
        {
            ServiceSettings saved = new ServiceSettings();
            saved.ConfigFilePath = _fixture.ConfigFile;
            saved.TimeClientEnabled = true;
            saved.ServicePort = 1234;
            saved.PollTime = 7;
            saved.TimeSources.AddRange(new[] { "first", "second" });
            saved.SaveRegistrySettings();
            saved.SaveFileSettings(_fixture.ConfigFile);
            DateTime syncTime = DateTime.Now;
            // LastSyncTime is set after both saves, yet the loaded copy reads it back, so
            // assigning it must itself store the value.
            saved.LastSyncTime = syncTime;

            ServiceSettings loaded = new ServiceSettings();
            loaded.LoadRegistrySettings();
            loaded.LoadFileSettings(_fixture.ConfigFile);
            // The registry load and the file load together must rebuild every setting Equals
            // compares.
            Assert.True(loaded.Equals(saved));
            Assert.Equal(syncTime, loaded.LastSyncTime);

            // Puts the fixture's port, file path and source back into the registry the round trip
            // overwrote, before the file is spoilt.
            _fixture.Configure(true, _fixture.SourceAddress);
            // Cuts the XML off inside an element, so loading it must fail.
            File.WriteAllText(_fixture.ConfigFile, "<ServiceFileSettings><PollTime>");
            Assert.Throws<LoadSettingsException>(() => loaded.LoadFileSettings(_fixture.ConfigFile));
            using (InProcessService service = new InProcessService())
            {
                // The unreadable file must come out as event 9; had ConfigChanged thrown, Invoke
                // would have failed the test here.
                service.Command(ServiceCommand.ConfigChanged);
            }
            Assert.Contains(9, TimeSyncFixture.EventIds(_fixture.EventLogFolder));
        }

        private void AssertClockBehindSource(TimeSpan expected)
        {
            // Duration makes the check symmetric: a clock up to one second off either way still
            // passes.
            Assert.InRange((_fixture.ClockBehindSource() - expected).Duration(), TimeSpan.Zero, Tolerance);
        }

        /// <summary>
        /// The service object in this process, started, commanded and stopped as a service host does.
        /// </summary>
        private sealed class InProcessService : IDisposable
        {
            /// <summary>
            /// Every member called here is found only as a non-public instance member, so each
            /// lookup needs these flags.
            /// </summary>
            private const BindingFlags NonPublic = BindingFlags.NonPublic | BindingFlags.Instance;
            private readonly ServiceBase _service;

            public InProcessService()
            {
                // Passing true to CreateInstance lets it use a non-public constructor.
                Type serviceType = typeof(TimeSyncServiceInstaller).Assembly.GetType("Torleren.PelnoVik.TimeSynchronization.Service.TimeSyncService");
                _service = (ServiceBase)Activator.CreateInstance(serviceType, true);
                // The string array is wrapped in an object array so Invoke gets one argument;
                // passed bare, the empty string[] would itself become the empty argument list.
                Call(_service, "OnStart", new object[] { new string[0] });
            }

            public void Command(ServiceCommand command)
            {
                Call(_service, "OnCustomCommand", (int)command);
            }

            public void CheckConfiguration()
            {
                object synchronizer = _service.GetType().GetField("_timeSynchronizer", NonPublic).GetValue(_service);
                // new object[] { null } passes one null argument; a bare null would become a null
                // argument array.
                Call(synchronizer, "configCheck_Event", new object[] { null });
            }

            public void Dispose()
            {
                // Disposing stops the service the way a host's stop request would, through OnStop.
                Call(_service, "OnStop");
            }

            private static void Call(object target, string method, params object[] arguments)
            {
                // Invoke rethrows any failure inside the called method wrapped in a
                // TargetInvocationException.
                target.GetType().GetMethod(method, NonPublic).Invoke(target, arguments);
            }
        }
    }
}

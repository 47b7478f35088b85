/*
 * Builds one test machine for every class in the TimeSync collection. It points the Mono registry,
 * event log and clock offset file at a folder of its own, installs the service and writes a first
 * configuration. It then links this machine to a new network namespace, where a second copy of the
 * service runs with its clock an hour ahead. ServiceRun starts mono-service with those environment
 * settings for each run, and EventIds and WaitFor read and poll the event log files a run writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using ServiceControl;
using Torleren.PelnoVik.TimeSynchronization.Configuration;
using Torleren.PelnoVik.TimeSynchronization.Networking;
using Xunit;

namespace TimeSync.Tests
{
    /// <summary>
    /// xUnit makes one TimeSyncFixture for all classes marked Collection("TimeSync") and disposes
    /// it after the last of them.
    /// </summary>
    [CollectionDefinition("TimeSync")]
    public class TimeSyncCollection : ICollectionFixture<TimeSyncFixture>
    {
    }

    /// <summary>
    /// A machine of our own for the tests: the Mono registry, event log and stand-in clock under a temporary
    /// folder, the Config key made by the service's installer, and a second computer (a network namespace)
    /// running a time source service whose stand-in clock is one hour ahead.
    /// </summary>
    public sealed class TimeSyncFixture : IDisposable
    {
        public static readonly TimeSpan SourceClockAhead = TimeSpan.FromHours(1);
        /// <summary>
        /// The process id keeps the folder, namespace and link names of two test runs at once
        /// apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "TimeSync.Tests." + Process.GetCurrentProcess().Id);
        public string ClockFile, ConfigFile, EventLogFolder;
        public int Port;
        public string HostAddress, SourceAddress, UnreachableAddress;
        private readonly string _namespace = "timesync" + Process.GetCurrentProcess().Id;
        private readonly string _hostLink = "tsh" + Process.GetCurrentProcess().Id;
        private ServiceRun _source;

        /// <summary>
        /// Setup can fail halfway, so Dispose undoes what was made before the exception goes on; it
        /// copes with a missing source run, link or namespace.
        /// </summary>
        public TimeSyncFixture()
        {
            Directory.CreateDirectory(Folder);
            try
            {
                Setup();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void Setup()
        {
            ClockFile = Path.Combine(Folder, "clock.offset");
            ConfigFile = Path.Combine(Folder, "TimeSyncConfig.xml");
            EventLogFolder = Path.Combine(Folder, "eventlog");
            // Set for this process, so in-process service objects read the same registry, event
            // log and clock offset file as the runs below.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            Environment.SetEnvironmentVariable("SYSTEMCLOCK_OFFSET_FILE", ClockFile);

            // The service and its Config key, installed through the stand-in service control manager.
            ServiceControlManager.Install(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TimeSyncService.exe"));

            // The port is chosen before Configure so the registry and file carry it; the source
            // copies this registry below and so listens on the same port.
            Port = FreePort();
            Configure(false);

            // A /29 of 10.0.0.0/8 that this machine does not use: .1 here, .2 the source, .3 nobody.
            Random random = new Random();
            // A candidate prefix such as 10.37.200. is drawn again while any route line contains
            // it; the /29 then spans .0 to .7 of it.
            string routes = Run("ip", "-4 route");
            string subnet;
            do
            {
                subnet = string.Format("10.{0}.{1}.", random.Next(1, 255), random.Next(0, 256));
            }
            while (routes.Contains(subnet));
            HostAddress = subnet + "1";
            SourceAddress = subnet + "2";
            UnreachableAddress = subnet + "3";
            Run("ip", "netns add " + _namespace);
            // A veth pair: this end stays here, and the tsn0 end moves into the namespace.
            Run("ip", "link add " + _hostLink + " type veth peer name tsn0 netns " + _namespace);
            Run("ip", "addr add " + HostAddress + "/29 dev " + _hostLink);
            Run("ip", "link set " + _hostLink + " up");
            Run("ip", "netns exec " + _namespace + " ip addr add " + SourceAddress + "/29 dev tsn0");
            Run("ip", "netns exec " + _namespace + " ip link set tsn0 up");

            // The source: a copy of this registry (time client off, same port), its clock an hour ahead.
            string sourceFolder = Path.Combine(Folder, "source");
            Directory.CreateDirectory(sourceFolder);
            // cp -a copies the registry just written, with the time client off and the same port.
            Run("cp", "-a " + Path.Combine(Folder, "registry") + " " + Path.Combine(sourceFolder, "registry"));
            // The offset file holds the hour in ticks, 36,000,000,000.
            File.WriteAllText(Path.Combine(sourceFolder, "clock.offset"), SourceClockAhead.Ticks.ToString());
            // The prefix runs env inside the namespace, so mono-service starts there with the
            // source folder's registry and clock offset file.
            _source = new ServiceRun(this, sourceFolder, "ip", "netns exec " + _namespace + " env");
            // Construction waits until the source has logged event 0.
            _source.WaitForEvent(0);
        }

        /// <summary>
        /// Writes the service settings (registry and file) through ServiceSettings.
        /// </summary>
        public void Configure(bool timeClientEnabled, params string[] timeSources)
        {
            // A new ServiceSettings with only these values set; everything else is saved at its
            // default, overwriting earlier values.
            ServiceSettings settings = new ServiceSettings();
            settings.ConfigFilePath = ConfigFile;
            settings.LogInformationEvents = true;
            settings.TimeClientEnabled = timeClientEnabled;
            settings.ServicePort = Port;
            settings.TimeSources.AddRange(timeSources);
            // The file is written first, then the registry, whose ConfigFilePath points at it.
            settings.SaveFileSettings(ConfigFile);
            settings.SaveRegistrySettings();
        }

        /// <summary>
        /// How far this machine's stand-in clock is from the source's.
        /// </summary>
        public TimeSpan ClockBehindSource()
        {
            DateTime local = CommonTimeMethods.SystemTimeToDateTime(CommonTimeMethods.GetLocalSystemTime());
            // The tests expect about SourceClockAhead here after ResetClock and about zero once
            // this machine has synced to the source.
            return (DateTime.UtcNow + SourceClockAhead) - local;
        }

        public void ResetClock()
        {
            // File.Delete does nothing if the file is already gone.
            File.Delete(ClockFile);
        }

        public ServiceRun StartService(string name)
        {
            // With an empty prefix, env sets the variables and starts mono-service here, in this
            // machine's namespace.
            return new ServiceRun(this, Path.Combine(Folder, name), "env", "");
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again at once; nothing
            // holds it until a caller binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// check false lets cleanup run ip commands that may fail because the link or namespace was
        /// never made.
        /// </summary>
        public static string Run(string program, string arguments, bool check = true)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to its end before WaitForExit, so a full pipe can't stall the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(!check || process.ExitCode == 0, program + " " + arguments);
                return output;
            }
        }

        public static IEnumerable<int> EventIds(string eventLogFolder)
        {
            string folder = Path.Combine(eventLogFolder, "Application");
            if (!Directory.Exists(folder))
            {
                return new int[0];
            }
            // An entry being written has no InstanceID line yet, and is left for the next look.
            return Directory.GetFiles(folder, "*.log")
                .OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file)))
                .Select(file => Regex.Match(File.ReadAllText(file), @"^InstanceID: (\d+)\n"))
                .TakeWhile(match => match.Success)
                .Select(match => int.Parse(match.Groups[1].Value))
                .ToList();
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 100 ms and fails the test after 20 seconds.
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20), "Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (_source != null)
            {
                _source.Dispose();
            }
            // Link and namespace are removed without checking, as either may be missing.
            Run("ip", "link del " + _hostLink, false);
            Run("ip", "netns del " + _namespace, false);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// One run of the service under mono-service, with its own stand-in clock, event log and lock file in
    /// its folder; the registry is the fixture's unless the folder holds one.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        public readonly string EventLogFolder;
        private readonly Process _process;

        public ServiceRun(TimeSyncFixture fixture, string folder, string program, string prefix)
        {
            Directory.CreateDirectory(folder);
            EventLogFolder = Path.Combine(folder, "eventlog");
            string registry = Path.Combine(folder, "registry");
            // Only the source folder holds its own clock.offset; other runs share the fixture's.
            string clock = File.Exists(Path.Combine(folder, "clock.offset")) ? Path.Combine(folder, "clock.offset") : fixture.ClockFile;
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // --no-daemon keeps mono-service in the foreground so _process is the service itself;
            // -l gives each folder its own lock file and -d runs from the test output folder
            // holding TimeSyncService.exe.
            string arguments = string.Format("{0} MONO_REGISTRY_PATH={1} SYSTEMCLOCK_OFFSET_FILE={2} MONO_EVENTLOG_TYPE=local:{3} mono-service --no-daemon -l:{4} -d:{5} TimeSyncService.exe",
                prefix, Directory.Exists(registry) ? registry : Path.Combine(fixture.Folder, "registry"), clock, EventLogFolder,
                Path.Combine(folder, "service.lock"), bin).Trim();
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
            startInfo.UseShellExecute = false;
            _process = Process.Start(startInfo);
        }

        public IEnumerable<int> EventIds
        {
            get { return TimeSyncFixture.EventIds(EventLogFolder); }
        }

        public void WaitForEvent(int eventId)
        {
            TimeSyncFixture.WaitFor(() => EventIds.Contains(eventId), "event " + eventId);
        }

        public bool HasExited
        {
            get { return _process.HasExited; }
        }

        /// <summary>
        /// Stops the service as the service host is told to: SIGTERM.
        /// </summary>
        public void Stop()
        {
            if (!_process.HasExited)
            {
                TimeSyncFixture.Run("kill", "-TERM " + _process.Id);
                // Waits up to 20 seconds for the run to end after SIGTERM.
                Assert.True(_process.WaitForExit(20000), "service did not stop");
            }
        }

        public void Dispose()
        {
            // The run is stopped before the Process object is released.
            Stop();
            _process.Dispose();
        }
    }
}

/*
 * Checks the networking layer against real sockets on loopback and on the fixture's second
 * network. It covers the round trip between file time, SystemTime and DateTime, which names count
 * as this computer, and how TimeClient connects, disconnects and asks a TimeServer for the time.
 * Tests that need a peer either open a bare TcpListener that accepts but never answers, or start a
 * TimeServer on a port taken from FreePort.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Torleren.PelnoVik.TimeSynchronization.Networking;
using Xunit;

namespace TimeSync.Tests
{
    /// <summary>
    /// Joining the TimeSync collection shares the one TimeSyncFixture with the other test classes,
    /// and xUnit runs the tests of one collection one after another, never in parallel.
    /// </summary>
    [Collection("TimeSync")]
    public class NetworkingTests
    {
        private readonly TimeSyncFixture _fixture;

        public NetworkingTests(TimeSyncFixture fixture)
        {
            _fixture = fixture;
        }

        [Theory]
        [InlineData("1601-01-01T00:00:00.000")]
        [InlineData("1970-01-01T00:00:00.000")]
        [InlineData("2024-02-29T23:59:59.999")]
        [InlineData("2100-03-01T12:34:56.789")]
        [InlineData("9999-12-31T23:59:59.999")]
        public void SystemTimeAndFileTimeConvertBothWays(string utc)
        {
            // AssumeUniversal alone would hand back local time; adding AdjustToUniversal keeps the
            // value in UTC with Kind Utc, which the last assertion checks.
            DateTime time = DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            LargeInteger fileTime = new LargeInteger();
            // File time counts 100 ns ticks from 1601-01-01 UTC, so the first row gives 0; every
            // row stops at the millisecond, the finest field SystemTime has, so the round trip can
            // match exactly.
            fileTime.QuadPart = time.ToFileTimeUtc();

            SystemTime systemTime = CommonTimeMethods.Int64ToSystemTime(fileTime);

            // DayOfWeek counts from Sunday as 0, so 2024-02-29, a Thursday, must give 4.
            Assert.Equal(new[] { time.Year, time.Month, (int)time.DayOfWeek, time.Day, time.Hour, time.Minute, time.Second, time.Millisecond },
                new int[] { systemTime.Year, systemTime.Month, systemTime.DayOfWeek, systemTime.Day, systemTime.Hour, systemTime.Minute, systemTime.Second, systemTime.Milliseconds });
            Assert.Equal(fileTime.QuadPart, CommonTimeMethods.SystemTimeToInt64(systemTime).QuadPart);
            Assert.Equal(time, CommonTimeMethods.SystemTimeToDateTime(systemTime));
            Assert.Equal(DateTimeKind.Utc, CommonTimeMethods.SystemTimeToDateTime(systemTime).Kind);
        }

        [Theory]
        [InlineData("localhost", true)]
        [InlineData(".", true)]
        [InlineData("machine", true)]
        [InlineData("127.0.0.2", true)]
        [InlineData("host", true)]
        [InlineData("source", false)]
        [InlineData("no-such-host.invalid", false)]
        [InlineData("", false)]
        public void OnlyThisComputerIsALocalTimeSource(string timeSourceName, bool local)
        {
            // Swaps the words machine, host and source for this computer's name, its address on
            // the link to the other network namespace, and the address inside that namespace;
            // other rows pass through as written.
            timeSourceName = timeSourceName == "machine" ? Environment.MachineName
                : timeSourceName == "host" ? _fixture.HostAddress
                : timeSourceName == "source" ? _fixture.SourceAddress : timeSourceName;

            Assert.Equal(local, CommonTimeMethods.IsTimeSourceLocal(timeSourceName));
        }

        [Theory]
        [InlineData("no-such-host.invalid")]
        [InlineData("127.0.0.1")]
        public void ConnectFailsOnAnUnknownNameOrAClosedPort(string timeSourceName)
        {
            using (TimeClient client = new TimeClient(timeSourceName, TimeSyncFixture.FreePort()))
            {
                Assert.False(client.Connect());
                Assert.False(client.Connected);
            }
        }

        [Fact]
        public void ConnectKeepsAnOpenConnection()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (TimeClient client = new TimeClient("localhost", ((IPEndPoint)listener.LocalEndpoint).Port))
                {
                    Assert.True(client.Connect());
                    // A second Connect on an open connection must report success without dialling
                    // again: one accepted socket and then no pending one show a single connection
                    // arrived, and the sleep gives a stray second connection time to show up.
                    Assert.True(client.Connect());
                    listener.AcceptSocket().Close();
                    Thread.Sleep(100);
                    Assert.False(listener.Pending());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DisconnectFromAnotherThreadEndsAWaitForAnAnswer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (TimeClient client = new TimeClient("localhost", ((IPEndPoint)listener.LocalEndpoint).Port))
                {
                    // Disconnect before any Connect must do no harm, and the client must still
                    // connect afterwards.
                    client.Disconnect();
                    Assert.True(client.Connect());
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    SystemTime remoteTime = new SystemTime();
                    // The listener never accepts or answers, so GetRemoteTime would wait; the
                    // timer calls Disconnect from a thread-pool thread after 200 ms, and the using
                    // disposes the timer once the call returns.
                    using (new Timer(state => client.Disconnect(), null, 200, Timeout.Infinite))
                    {
                        Assert.False(client.GetRemoteTime(ref remoteTime));
                    }
                    // The 1500 ms bound shows the wait ended soon after that Disconnect.
                    Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 1500);
                    Assert.False(client.Connected);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ServerAnswersManyClientsOnLastingConnectionsUntilStopped()
        {
            int port = TimeSyncFixture.FreePort();
            // The clients are made before the server starts, so only the Connect calls below
            // depend on it listening.
            TimeClient[] clients = Enumerable.Range(0, 3).Select(i => new TimeClient("127.0.0.1", port)).ToArray();
            SystemTime remoteTime = new SystemTime();
            using (TimeServer server = new TimeServer(port))
            {
                server.Start();
                Assert.All(clients, client => Assert.True(client.Connect()));
                for (int request = 0; request < 3; request++)
                {
                    // Three rounds on the same connections, with no Connect between them, show
                    // each connection stays usable across requests.
                    Assert.All(clients, client => Assert.True(client.GetRemoteTime(ref remoteTime)));
                }
                server.Stop();
                // After Stop, every client's next request on its still-open connection must fail.
                Assert.All(clients, client => Assert.False(client.GetRemoteTime(ref remoteTime)));
            }
        }
    }
}

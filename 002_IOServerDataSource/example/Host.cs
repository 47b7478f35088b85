using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Torleren.PelnoVik.IOServerDataSource;
using Torleren.Platform.Net;
using Torleren.Platform.Net.Session;

/// <summary>
/// Does the native runtime's part for the connector plug-in: an I/O server with two devices and an
/// alarm device, the platform endpoint the connectors reach, the command queue, and the connector
/// wrapper blocks with their handle slots and device list, as the runtime builds them.
/// </summary>
internal unsafe class Host : IDisposable
{
    public readonly TcpListener Platform = new TcpListener(IPAddress.Loopback, 0);
    public readonly RuntimeServer Server;
    public readonly RuntimeDevice Plant, Memory, Alarms;
    public readonly Connector IOConnector, AlarmConnector;
    public readonly IOServerConnectorWrapper* IO;
    public readonly AlarmConnectorWrapper* Alarm;
    public readonly short Queue = NativeRuntime.QueCreate();

    public Host()
    {
        Platform.Start();
        Server = new RuntimeServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"), "IO", "store", "bin");
        Plant = new RuntimeDevice("Plant", false, true, 1, true);
        RuntimeTag level = new RuntimeTag("Level", TypeCode.Single, 0, BitConverter.GetBytes(12.5f));
        level.Properties[1] = "Tank level";
        level.Properties[2] = "m";
        Plant.Tags.Add(level);
        Plant.Tags.Add(new RuntimeTag("Pumps", TypeCode.Boolean, 10, new byte[] { 0x05, 0x02 }));
        Plant.Tags.Add(new RuntimeTag("Batch", TypeCode.String, 0, Encoding.Default.GetBytes("B-17\0\0\0\0")));
        Memory = new RuntimeDevice("Memory", true, false, 2, false);
        Memory.Tags.Add(new RuntimeTag("Setpoint", TypeCode.Int32, 0, BitConverter.GetBytes(40)));
        Alarms = new RuntimeDevice("Alarms", false, false, 3, true);
        Alarms.Tags.Add(new RuntimeTag("Active", TypeCode.UInt16, 0, BitConverter.GetBytes((ushort)2)));
        Server.Devices.Add(Plant);
        Server.Devices.Add(Memory);
        NativeRuntime.Server = Server;
        NativeRuntime.AlarmDevice = Alarms;

        IOConnector = new Connector("localhost", PlatformPort);
        IO = NewIOServerWrapper(IOConnector);
        IOServerConnectorWrapper.Instance = IO;
        AlarmConnector = new Connector("localhost", PlatformPort);
        Alarm = (AlarmConnectorWrapper*)NewWrapper(AlarmConnectorWrapper.Size, AlarmConnector);
        ConnectorModule.AllocIODeviceHandle((IODeviceHandleSlot*)At(Alarm, 66));
        AlarmConnectorWrapper.Instance = Alarm;
    }

    public void Dispose()
    {
        Platform.Stop();
        NativeRuntime.QueClose(Queue);
    }

    public int PlatformPort
    {
        get { return ((IPEndPoint)Platform.LocalEndpoint).Port; }
    }

    /// <summary>A loopback port that nothing listens on, so a connection to it is refused.</summary>
    public static int RefusedPort()
    {
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        return port;
    }

    /// <summary>A 32-bit offset of a wrapper block, widened with the pointer size.</summary>
    public static byte* At(void* block, int offset32)
    {
        return (byte*)block + offset32 * IntPtr.Size / 4;
    }

    /// <summary>An I/O-server wrapper holding the server and an interop for each of its devices.</summary>
    public IOServerConnectorWrapper* NewIOServerWrapper(IConnector connector)
    {
        IOServerConnectorWrapper* wrapper = (IOServerConnectorWrapper*)NewWrapper(IOServerConnectorWrapper.Size, connector);
        IOServer* server = NativeRuntime.GetIOServer();
        *(IOServer**)At(wrapper, 70) = server;
        List<IODeviceInterop> devices = new List<IODeviceInterop>();
        foreach (RuntimeDevice device in ((RuntimeServer)NativeRuntime.Target(server)).Devices)
        {
            devices.Add(new IODeviceInterop(device.Native, (ConnectorWrapper*)wrapper));
        }
        ConnectorModule.SetDeviceList(ConnectorModule.AllocDeviceListHandle((DeviceListHandleSlot*)At(wrapper, 66)), devices);
        return wrapper;
    }

    private ConnectorWrapper* NewWrapper(int size, IConnector connector)
    {
        byte* block = (byte*)Marshal.AllocHGlobal(size);
        for (int index = 0; index < size; index++)
        {
            block[index] = 0;
        }
        ConnectorModule.SetReaderLock(ConnectorModule.AllocReaderLockHandle((ReaderLockHandleSlot*)At(block, 8)), new ReaderWriterLock());
        ConnectorModule.SetSessionMap(ConnectorModule.AllocSessionMapHandle((SessionMapHandleSlot*)At(block, 12)), new Dictionary<ISession, int>());
        ConnectorModule.SetSessionTable(ConnectorModule.AllocSessionTableHandle((SessionTableHandleSlot*)At(block, 16)), new Dictionary<int, ISession>());
        ConnectorModule.SetConnector(ConnectorModule.AllocConnectorHandle((ConnectorHandleSlot*)At(block, 20)), connector);
        *(short*)At(block, 26) = Queue;
        return (ConnectorWrapper*)block;
    }

    /// <summary>
    /// A platform client joining the connector under the cookie: the connector's end of the session
    /// goes in the wrapper's tables with the module's message and close handlers; the client's end,
    /// returned, keeps what it receives in received.
    /// </summary>
    public Session AddClient(ConnectorWrapper* wrapper, int cookie, SessionStates state, EventHandler<SessionEventArgs> onMessage, EventHandler<SessionEventArgs> onClosed, List<IMessage> received)
    {
        Session local = new Session(state), client = new Session(SessionStates.Active);
        Session.Connect(local, client);
        local.MessageReceived += onMessage;
        local.Closed += onClosed;
        client.MessageReceived += (sender, e) => received.Add(e.Message);
        ConnectorModule.GetSessionMap((SessionMapHandleSlot*)At(wrapper, 12))[local] = cookie;
        ConnectorModule.GetSessionTable((SessionTableHandleSlot*)At(wrapper, 16))[cookie] = local;
        lock (NativeRuntime.Clients)
        {
            NativeRuntime.Clients.Add(cookie);
        }
        return client;
    }
}

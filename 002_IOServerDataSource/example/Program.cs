/*
 * Plays the native runtime against the connector plug-in in numbered steps, using the Host's
 * devices, wrapper blocks and platform endpoint. The I/O-server connector is started first,
 * because steps 3 to 7 use its Plant and Memory datasources and its wrapper. Changes made on the
 * device side reach the connector asynchronously, so the subscription and command steps poll with
 * a 5-second limit. Disposing the Host stops the listener and closes the command queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torleren.PelnoVik.IOServerDataSource;
using Torleren.PelnoVik.PlatformMessages;
using Torleren.Platform.DatasourceDevelopmentKit;
using Torleren.Platform.Net;
using Torleren.Platform.Net.Session;
using Torleren.Platform.PSI;

/// <summary>
/// Plays the native runtime: builds the wrapper blocks and device list (Host), starts the I/O-server
/// and alarm connectors, drives each job of the plug-in through the module's functions, then stops
/// both connectors.
/// </summary>
internal static unsafe class Program
{
    private static void Main()
    {
        using (Host host = new Host())
        {
            Run(host);
        }
    }

    private static void Run(Host host)
    {
        TagReference levelReference = new TagReference("Site", "Level");

        Console.WriteLine("1. StartIOServerConnector: " + ConnectorModule.StartIOServerConnector(host.IO));
        foreach (KeyValuePair<string, IDatasource> entry in host.IOConnector.Datasources)
        {
            IODatasource datasource = (IODatasource)entry.Value;
            BinaryTagValueStorer store = datasource.TagValueStorer as BinaryTagValueStorer;
            // Prints the settings the connector gave each device datasource; the store shows as
            // none unless the storer is a BinaryTagValueStorer.
            Console.WriteLine("   " + entry.Key + ": memory " + datasource.MemoryMode + ", persist " + datasource.PersistMode
                + ", priority " + host.IOConnector.Priorities[entry.Key] + ", static tags " + string.Join(" ", host.IOConnector.StaticTags[datasource])
                + ", store " + (store == null ? "none" : store.Path));
        }

        Console.WriteLine("2. StartAlarmConnector: " + ConnectorModule.StartAlarmConnector(host.Alarm)
            + ", datasources " + string.Join(" ", host.AlarmConnector.Datasources.Keys));
        Console.WriteLine("   StopAlarmConnector: " + ConnectorModule.StopAlarmConnector(host.Alarm));

        IODatasource plant = (IODatasource)host.IOConnector.Datasources["Plant"];
        IOTag level = plant.GetTag(levelReference);
        // BeginRead without a callback, followed at once by EndRead, waits for the result, so each
        // read here is synchronous.
        Console.WriteLine("3. read Level: " + Show(level.EndRead(level.BeginRead(null, null))));
        Console.WriteLine("   write Level 20.25: " + level.EndWrite(level.BeginWrite(new PSIValue<float>(20.25f), null, null)).Status
            + ", read back " + Show(level.EndRead(level.BeginRead(null, null))));
        ISubscription subscription = level.Subscribe(new List<PSIAttribute>());
        // Latest polls because the subscription's value can arrive after Subscribe returns.
        Console.WriteLine("   subscribed: " + Latest(subscription, value => value.Quality.GeneralStatus == QualityGeneral.Good));
        // Status 0 here, unlike 0x2001 below; the subscription is polled until it shows the 30 the
        // device now holds.
        host.Plant.SetValue("Level", BitConverter.GetBytes(30f), 0);
        Console.WriteLine("   device sets 30: " + Latest(subscription, value => value.Value.GetAsDouble(0) == 30));
        // Waits for specific quality 0xA001; if it never appears, Latest prints whatever it last
        // read once 5 s have passed.
        host.Plant.SetValue("Level", BitConverter.GetBytes(31f), 0x2001);
        Console.WriteLine("   device reports 0x2001: " + Latest(subscription, value => value.Quality.Specific == 0xA001));
        subscription.Unsubscribe();
        // Properties 1 and 2 are the "Tank level" and "m" strings the Host set on the Level tag.
        IDictionary<PropertyId, IPSIValue> properties = level.EndReadProperties(level.BeginReadProperties(new[] { (PropertyId)1, (PropertyId)2 }, null, null));
        Console.WriteLine("   unsubscribed; properties: " + string.Join(", ", properties.Values.Select(value => value.Value)));

        host.Plant.SetStatus(false, 4);
        Console.WriteLine("4. device status change: online " + plant.Online + ", priority " + plant.Priority);

        TagReference unknown = new TagReference("Site", "Missing");
        TagDefinition definition = plant.GetTagDefinition(levelReference);
        // Missing is not among Plant's tags, so both calls show the undefined case; a null
        // definition prints none.
        Console.WriteLine("5. Level exists " + plant.TagExists(levelReference) + ", type " + definition.Type.ValueType
            + "; Missing exists " + plant.TagExists(unknown) + ", definition " + (plant.GetTagDefinition(unknown) == null ? "none" : "?"));

        List<IMessage> received = new List<IMessage>();
        // Cookie 7 joins with an Active connector-side session and cookie 8 with an Idle one; both
        // use the module's I/O-server handlers and share the received list.
        Session client = host.AddClient((ConnectorWrapper*)host.IO, 7, SessionStates.Active,
            ConnectorModule.CreateIOServerMessageHandler(host.IO), ConnectorModule.CreateIOServerCloseHandler(host.IO), received);
        host.AddClient((ConnectorWrapper*)host.IO, 8, SessionStates.Idle,
            ConnectorModule.CreateIOServerMessageHandler(host.IO), ConnectorModule.CreateIOServerCloseHandler(host.IO), received);
        byte[] payload = { 1, 2, 3 };
        fixed (byte* data = payload)
        {
            // Sends name their target by cookie only, with type 3 and 3 bytes; the received count
            // shows what reached the client sessions.
            Console.WriteLine("6. send to cookie 7: " + ConnectorModule.IOServerConnectorSendPlatformTranMessage(7, 3, data, 3)
                + ", to idle cookie 8: " + ConnectorModule.IOServerConnectorSendPlatformTranMessage(8, 3, data, 3)
                + "; client received " + received.Count);
        }
        Console.WriteLine("   connected 7: " + ConnectorModule.IOServerConnectorIsPlatformTranConnected(7)
            + ", 8: " + ConnectorModule.IOServerConnectorIsPlatformTranConnected(8));
        // Goes to the connector-side session for cookie 7, whose message handler was registered in
        // AddClient.
        client.Send(new TranEncapsulationMessage { Type = 4, Data = payload, Length = 3 });
        Tuple<int, short, byte[]> posted = NativeRuntime.Posted.Take();
        Console.WriteLine("   received message posted: cookie " + posted.Item1 + ", type " + posted.Item2 + ", " + posted.Item3.Length + " bytes");
        // Closes the client's peer, the connector-side session, so the close handler registered in
        // AddClient runs before cookie 7 is checked.
        client.Peer.Close();
        Console.WriteLine("   session closed: connected 7: " + ConnectorModule.IOServerConnectorIsPlatformTranConnected(7)
            + ", runtime client 7 " + (NativeRuntime.Clients.Contains(7) ? "kept" : "removed"));

        // A Write command for the Memory device: tag index 0 is Setpoint, its only tag, and the
        // 4-byte buffer holds 55.
        IODevCommand* command = ConnectorModule.CreateDevCommand((ConnectorWrapper*)host.IO, IODevCommandType.Write, host.Memory.Native);
        command->TagIndex = 0;
        command->Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(4).ToPointer();
        command->DataSize = 4;
        *(int*)command->Data = 55;
        // The check confirms that the clone has its own data buffer holding the same value.
        IODevCommand* copy = ConnectorModule.CloneDevCommand((ConnectorWrapper*)host.IO, command);
        Console.WriteLine("7. command: type " + command->Type + ", operation " + command->OperationHandle + "; clone: own buffer "
            + (copy->Data != command->Data) + ", value " + *(int*)copy->Data);
        // The clone is sent, not the original; the device applies it asynchronously, so Setpoint
        // is polled for up to 5 s until it reads 55.
        ConnectorModule.SendDevCommand((ConnectorWrapper*)host.IO, copy);
        SpinWait.SpinUntil(() => BitConverter.ToInt32(host.Memory.Tags[0].Value, 0) == 55, 5000);
        Console.WriteLine("   sent: device Setpoint " + BitConverter.ToInt32(host.Memory.Tags[0].Value, 0));

        Console.WriteLine("1. StopIOServerConnector: " + ConnectorModule.StopIOServerConnector(host.IO)
            + ", datasources left " + host.IOConnector.Datasources.Count);
        // A new wrapper whose connector targets a port with no listener shows what start returns
        // when the connection is refused.
        Console.WriteLine("   start against a refused port: " + ConnectorModule.StartIOServerConnector(host.NewIOServerWrapper(new Connector("localhost", Host.RefusedPort()))));
    }

    private static string Show(TagValue value)
    {
        return value.Value.Value + " (" + value.Quality.GeneralStatus + ")";
    }

    /// <summary>The subscription's value once it meets the condition, or after 5 s.</summary>
    private static string Latest(ISubscription subscription, Func<TagValue, bool> condition)
    {
        TagValue value = new TagValue();
        // SpinUntil returns after 5000 ms even if the condition never held, so the text is always
        // the last value read.
        SpinWait.SpinUntil(() => { subscription.ReadValue(ref value); return condition(value); }, 5000);
        return Show(value) + " specific 0x" + value.Quality.Specific.ToString("X");
    }
}

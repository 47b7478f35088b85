/*
 * Drives the IO server and alarm connector module through a fake Host runtime. Each test starts a
 * connector on the host's wrapper, looks up the resulting IODatasource by device name, and checks
 * what reaches the simulated devices, sessions and native runtime. Asynchronous reads and writes
 * are waited on through End, and subscriptions are polled through Until, each with a five-second
 * limit. Device status codes and raw device bytes are checked row by row against the quality and
 * typed values a read yields. Tests run one at a time, so the static NativeRuntime counts and
 * queues are seen by one test at a time, and each test gets a new Host that Dispose tears down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Torleren.PelnoVik.IOServerDataSource;
using Torleren.PelnoVik.PlatformMessages;
using Torleren.Platform.DatasourceDevelopmentKit;
using Torleren.Platform.Net;
using Torleren.Platform.Net.Session;
using Torleren.Platform.PSI;
using Torleren.Platform.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in's jobs and the rules they rest on, run through the module's functions on the example's runtime.</summary>
public unsafe class IOServerDataSourceTests : IDisposable
{
    /// <summary>
    /// Reference to the Plant device's first tag; tests write and set it through
    /// host.Plant.Tags[0].
    /// </summary>
    private static readonly TagReference Level = new TagReference("Site", "Level");
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own Host,
    /// released in Dispose.
    /// </summary>
    private readonly Host host = new Host();

    public void Dispose()
    {
        host.Dispose();
    }

    /// <summary>
    /// Starts the IO server connector on the host's wrapper and requires the 0 success code, then
    /// fetches the named device's datasource; only "Plant" and "Memory" are registered.
    /// </summary>
    private IODatasource Start(string device)
    {
        Assert.Equal(0, ConnectorModule.StartIOServerConnector(host.IO));
        return (IODatasource)host.IOConnector.Datasources[device];
    }

    /// <summary>
    /// Waits up to five seconds on the operation's wait handle and fails the test on timeout, then
    /// calls the matching EndRead, EndWrite or EndReadProperties.
    /// </summary>
    private static T End<T>(ICancellableAsyncResult result, Func<ICancellableAsyncResult, T> end)
    {
        Assert.True(result.AsyncWaitHandle.WaitOne(5000));
        return end(result);
    }

    /// <summary>
    /// Polls the subscription's current value until it has one and the condition holds, failing
    /// after five seconds; the null check skips the time before the first update arrives.
    /// </summary>
    private static void Until(ISubscription subscription, Func<TagValue, bool> condition)
    {
        TagValue value = new TagValue();
        Assert.True(SpinWait.SpinUntil(() => { subscription.ReadValue(ref value); return value.Value != null && condition(value); }, 5000));
    }

    /// <summary>
    /// The session uses the module's own IO server message and close handlers, so sends and closes
    /// take the same paths the runtime uses.
    /// </summary>
    private Session AddClient(ConnectorWrapper* wrapper, int cookie, SessionStates state, List<IMessage> received)
    {
        return host.AddClient(wrapper, cookie, state, ConnectorModule.CreateIOServerMessageHandler(host.IO), ConnectorModule.CreateIOServerCloseHandler(host.IO), received);
    }

    /// <summary>
    /// Turns hex into bytes two digits at a time, for example "07FF" gives 0x07 and 0xFF; an odd
    /// trailing digit is dropped by the integer division.
    /// </summary>
    private static byte[] Hex(string hex)
    {
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    [Fact]
    public void Job1_StartIOServerConnectorRegistersEachDeviceAndStopReturnsTrue()
    {
        IODatasource plant = Start("Plant");
        IODatasource memory = (IODatasource)host.IOConnector.Datasources["Memory"];
        Assert.Equal(new[] { "Plant", "Memory" }, host.IOConnector.Datasources.Keys);
        // Plant persists but is not in memory mode, while Memory is in memory mode and does not
        // persist, so only Plant gets a storer below.
        Assert.Equal(new[] { false, true, true, false }, new[] { plant.MemoryMode, plant.PersistMode, memory.MemoryMode, memory.PersistMode });
        Assert.Equal(new short[] { 1, 2 }, host.IOConnector.Priorities.Values);
        Assert.Equal(new[] { "Level", "Pumps", "Batch" }, host.IOConnector.StaticTags[plant]);
        // Plant's store is the device name under Data\IO\store.bin, the same path the
        // start-failure test blocks with a plain file.
        Assert.EndsWith("Data\\IO\\store.bin\\Plant", ((BinaryTagValueStorer)plant.TagValueStorer).Path);
        Assert.Null(memory.TagValueStorer);

        // Stopping empties the registry and clears the connector's IO server pointer.
        Assert.True(ConnectorModule.StopIOServerConnector(host.IO));
        Assert.Empty(host.IOConnector.Datasources);
        Assert.True(ConnectorModule.GetIOServerFromConnector(host.IO) == null);
    }

    [Fact]
    public void Job2_AlarmConnectorRegistersItsDeviceAndStops()
    {
        // The count is static and outlives each Host, so it is taken first; starting must add
        // exactly one and stopping must give it back.
        int references = NativeRuntime.AlarmDeviceReferences;
        Assert.Equal(0, ConnectorModule.StartAlarmConnector(host.Alarm));
        IODatasource alarms = (IODatasource)host.AlarmConnector.Datasources["Alarms"];
        Assert.Equal(3, host.AlarmConnector.Priorities["Alarms"]);
        Assert.True(alarms.TagExists(new TagReference("Site", "Active")));
        Assert.Equal(references + 1, NativeRuntime.AlarmDeviceReferences);

        Assert.True(ConnectorModule.StopAlarmConnector(host.Alarm));
        Assert.Equal(references, NativeRuntime.AlarmDeviceReferences);
        Assert.Empty(host.AlarmConnector.Datasources);
    }

    [Fact]
    public void Job3_TagReadWriteSubscribeUnsubscribeAndPropertiesReachTheDevice()
    {
        IOTag level = Start("Plant").GetTag(Level);
        TagValue read = End(level.BeginRead(null, null), level.EndRead);
        Assert.Equal(12.5, read.Value.GetAsDouble(0));
        Assert.Equal(QualityGeneral.Good, read.Quality.GeneralStatus);

        // A write of 20.25f reaches the device as the float's bytes in tag 0.
        Assert.Equal(OperationStatus.Success, End(level.BeginWrite(new PSIValue<float>(20.25f), null, null), level.EndWrite).Status);
        Assert.Equal(20.25f, BitConverter.ToSingle(host.Plant.Tags[0].Value, 0));

        // The subscription first reports the written 20.25, then each later device change.
        ISubscription subscription = level.Subscribe(new List<PSIAttribute>());
        Until(subscription, value => value.Value.GetAsDouble(0) == 20.25);
        host.Plant.SetValue("Level", BitConverter.GetBytes(30f), 0);
        Until(subscription, value => value.Value.GetAsDouble(0) == 30);
        // Status code 0x2001 makes the subscription report Bad while keeping the last value 30
        // instead of 31.
        host.Plant.SetValue("Level", BitConverter.GetBytes(31f), 0x2001);
        Until(subscription, value => value.Quality.GeneralStatus == QualityGeneral.Bad && value.Value.GetAsDouble(0) == 30);
        // After unsubscribing, a device change to 32 no longer reaches the tag, which still holds
        // 30.
        subscription.Unsubscribe();
        host.Plant.SetValue("Level", BitConverter.GetBytes(32f), 0);
        Assert.Equal(30, level.Value.Value.GetAsDouble(0));

        // Ids 1, 2 and 9 are asked for; only the two the device defines come back, description
        // then unit, so an unknown id is left out instead of failing the read.
        IDictionary<PropertyId, IPSIValue> properties = End(level.BeginReadProperties(new[] { (PropertyId)1, (PropertyId)2, (PropertyId)9 }, null, null), level.EndReadProperties);
        Assert.Equal(new object[] { "Tank level", "m" }, properties.Values.Select(value => value.Value));
    }

    [Fact]
    public void Job4_DeviceStatusChangeReachesTheDatasource()
    {
        // Memory starts offline at priority 2; the device's status change is applied at once,
        // since nothing waits between SetStatus and the asserts.
        IODatasource memory = Start("Memory");
        Assert.False(memory.Online);
        Assert.Equal(2, memory.Priority);
        host.Memory.SetStatus(true, 6);
        Assert.True(memory.Online);
        Assert.Equal(6, memory.Priority);
    }

    [Fact]
    public void Job5_TagExistsAndDefinitionForKnownAndUnknownTags()
    {
        IODatasource plant = Start("Plant");
        TagReference missing = new TagReference("Site", "Missing");
        // Unknown tags give false and null instead of an exception; Pumps is a ten-element Boolean
        // array, and Level carries its unit as property 2.
        Assert.True(plant.TagExists(Level));
        Assert.False(plant.TagExists(missing));
        Assert.Null(plant.GetTagDefinition(missing));
        Assert.Null(plant.GetTag(missing));
        TagDefinition pumps = plant.GetTagDefinition(new TagReference("Site", "Pumps"));
        Assert.Equal(TypeCode.Boolean, pumps.Type.ValueType);
        Assert.Equal(10, pumps.Type.ArraySize);
        Assert.Equal("m", plant.GetTagDefinition(Level).Properties[(PropertyId)2].Value);
    }

    [Fact]
    public void Job6_SessionMessagesReachTheCookiesSessionAndTheRuntime()
    {
        List<IMessage> received = new List<IMessage>();
        // Cookie 7 is active and 8 idle on the IO server, and 9 is active on the alarm connector
        // with its own handlers; all three log into the same list.
        Session client = AddClient((ConnectorWrapper*)host.IO, 7, SessionStates.Active, received);
        AddClient((ConnectorWrapper*)host.IO, 8, SessionStates.Idle, received);
        host.AddClient((ConnectorWrapper*)host.Alarm, 9, SessionStates.Active, ConnectorModule.CreateAlarmMessageHandler(host.Alarm), ConnectorModule.CreateAlarmCloseHandler(host.Alarm), received);
        byte[] payload = { 1, 2, 3 };
        fixed (byte* data = payload)
        {
            // Sending returns 1 only for an active session: the idle cookie 8 gets 0, so received
            // ends with two messages, from 7 and 9.
            Assert.Equal(1, ConnectorModule.IOServerConnectorSendPlatformTranMessage(7, 3, data, 3));
            Assert.Equal(0, ConnectorModule.IOServerConnectorSendPlatformTranMessage(8, 3, data, 3));
            Assert.Equal(1, ConnectorModule.AlarmConnectorSendPlatformTranMessage(9, 3, data, 3));
        }
        Assert.Equal(2, received.Count);
        TranEncapsulationMessage sent = Assert.IsType<TranEncapsulationMessage>(received[0]);
        Assert.Equal(new object[] { (short)3, payload, (short)3 }, new object[] { sent.Type, sent.Data, sent.Length });
        Assert.Equal(new byte[] { 1, 0, 1 }, new[] { ConnectorModule.IOServerConnectorIsPlatformTranConnected(7), ConnectorModule.IOServerConnectorIsPlatformTranConnected(8), ConnectorModule.AlarmConnectorIsPlatformTranConnected(9) });

        // A message from the client is posted to the native runtime queue, tagged with the
        // session's cookie 7 and the message type 4.
        client.Send(new TranEncapsulationMessage { Type = 4, Data = payload, Length = 3 });
        Tuple<int, short, byte[]> posted;
        Assert.True(NativeRuntime.Posted.TryTake(out posted));
        Assert.Equal(Tuple.Create(7, (short)4), Tuple.Create(posted.Item1, posted.Item2));
        Assert.Equal(payload, posted.Item3);

        // Closing the peer runs the close handler, which marks cookie 7 disconnected and removes
        // it from the runtime's client list.
        client.Peer.Close();
        Assert.Equal(0, ConnectorModule.IOServerConnectorIsPlatformTranConnected(7));
        Assert.DoesNotContain(7, NativeRuntime.Clients);
    }

    [Fact]
    public void Job7_DeviceCommandsAreCreatedClonedAndSent()
    {
        ConnectorWrapper* wrapper = (ConnectorWrapper*)host.IO;
        IODevCommand* command = ConnectorModule.CreateDevCommand(wrapper, IODevCommandType.Write, host.Memory.Native);
        Assert.True(command->Device == host.Memory.Native && command->Data == null);
        // A new command has tag index -1, operation handle -1, subscription handle 0 and no data;
        // cloning it keeps the null data and the device.
        Assert.Equal(new long[] { -1, (long)IODevCommandType.Write, 0, -1, 0 }, new long[] { command->TagIndex, (long)command->Type, command->SubscriptionHandle, command->OperationHandle, command->DataSize });
        IODevCommand* empty = ConnectorModule.CloneDevCommand(wrapper, command);
        Assert.True(empty->Data == null && empty->Device == host.Memory.Native);

        // Once the command holds a four-byte buffer with 55, a clone gets its own buffer with the
        // same bytes, not the same pointer.
        command->TagIndex = 0;
        command->Data = Marshal.AllocHGlobal(4).ToPointer();
        command->DataSize = 4;
        *(int*)command->Data = 55;
        IODevCommand* copy = ConnectorModule.CloneDevCommand(wrapper, command);
        Assert.True(copy->Data != command->Data);
        Assert.Equal(new long[] { 0, 4, 55 }, new long[] { copy->TagIndex, copy->DataSize, *(int*)copy->Data });

        // Sending the copy writes 55 to Memory's tag 0 asynchronously, so the test polls for up to
        // five seconds.
        ConnectorModule.SendDevCommand(wrapper, copy);
        Assert.True(SpinWait.SpinUntil(() => BitConverter.ToInt32(host.Memory.Tags[0].Value, 0) == 55, 5000));
    }

    // A device status code reaches a read's quality as general status, specific code and substatuses.
    [Theory]
    [InlineData(0x0000, QualityGeneral.Good, 0x0000, 0, 0)]
    [InlineData(0x0005, QualityGeneral.Good, 0x8005, 0, 0)]
    [InlineData(0x1005, QualityGeneral.Good, 0x9005, 0, 0)]
    [InlineData(0x100b, QualityGeneral.Uncertain, 0x900b, 0, 0)]
    [InlineData(0x1032, QualityGeneral.NA, 0x9032, 0, 3)]
    [InlineData(0x2001, QualityGeneral.Bad, 0xA001, 0, 8)]
    [InlineData(0x201d, QualityGeneral.Bad, 0xA01D, 1, 0)]
    [InlineData(0x800f, QualityGeneral.Bad, 0x800F, 0, 4)]
    public void DeviceCodesMapToQuality(int code, QualityGeneral general, int specific, int substatus, int extended)
    {
        // The code is set after starting, so the read picks up the device's current status; for
        // example 0x0005 reads as Good with specific 0x8005, while 0x0000 keeps specific 0.
        IOTag level = Start("Plant").GetTag(Level);
        host.Plant.Tags[0].Quality = (ushort)code;
        Quality quality = End(level.BeginRead(null, null), level.EndRead).Quality;
        Assert.Equal(new object[] { general, specific, substatus, extended }, new object[] { quality.GeneralStatus, (int)quality.Specific, quality.Substatus, quality.ExtendedSubstatus });
    }

    // Device bytes decode to the tag's type on a read; writing the decoded value gives the device those bytes again.
    [Theory]
    [InlineData(TypeCode.Boolean, 10, "0502", "True False True False False False False False False True", "0502")]
    [InlineData(TypeCode.Boolean, 0, "02", "False", "00")]
    [InlineData(TypeCode.Byte, 2, "07FF", "7 255", "07FF")]
    [InlineData(TypeCode.Int16, 2, "FFFF0200", "-1 2", "FFFF0200")]
    [InlineData(TypeCode.UInt16, 0, "FFFF", "65535", "FFFF")]
    [InlineData(TypeCode.Int32, 0, "FEFFFFFF", "-2", "FEFFFFFF")]
    [InlineData(TypeCode.UInt32, 2, "FFFFFFFF01000000", "4294967295 1", "FFFFFFFF01000000")]
    [InlineData(TypeCode.Single, 0, "0000C03F", "1.5", "0000C03F")]
    [InlineData(TypeCode.String, 3, "414200434400", "AB  D", "414200004400")]
    [InlineData(TypeCode.String, 0, "4231370000", "B17", "423137")]
    public void DeviceBytesDecodeAndEncodeByType(TypeCode type, int arraySize, string deviceHex, string expected, string writtenHex)
    {
        // The probe follows the device's three tags, so it is Tags[3] when the written bytes are
        // checked.
        host.Plant.Tags.Add(new RuntimeTag("Probe", type, arraySize, Hex(deviceHex)));
        IOTag probe = Start("Plant").GetTag(new TagReference("Site", "Probe"));
        IPSIValue value = End(probe.BeginRead(null, null), probe.EndRead).Value;
        // Arrays are flattened to their items and scalars wrapped, then joined with spaces in the
        // invariant culture, so the Single 1.5 prints as "1.5" on any machine; in the first row
        // 0x05 sets items 0 and 2 and 0x02 sets item 9.
        IEnumerable<object> items = value.IsArray ? ((Array)value.Value).Cast<object>() : new[] { value.Value };
        Assert.Equal(expected, string.Join(" ", items.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))));

        // Writing back the value just read must give writtenHex, which differs from deviceHex only
        // where decoding lost bytes: the unused bits of the size-0 Boolean, the byte after a zero
        // in the size-3 string, and the scalar string's trailing zeros.
        Assert.Equal(OperationStatus.Success, End(probe.BeginWrite(value, null, null), probe.EndWrite).Status);
        Assert.Equal(Hex(writtenHex), host.Plant.Tags[3].Value);
    }

    [Fact]
    public void StartFailuresGiveTheSocketCodeOrNotStarted()
    {
        // A plain file where Plant's store goes makes starting return 256 with nothing registered;
        // the finally removes it so later tests start normally.
        string store = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data") + "\\IO\\store.bin\\Plant";
        File.WriteAllText(store, "not a store");
        try
        {
            Assert.Equal(256, ConnectorModule.StartIOServerConnector(host.IO));
            Assert.Empty(host.IOConnector.Datasources);
        }
        finally
        {
            File.Delete(store);
        }
        // A null device name makes the alarm connector fail with the same 256.
        host.Alarms.Name = null;
        Assert.Equal(256, ConnectorModule.StartAlarmConnector(host.Alarm));
        // With the platform stopped, or the connector pointed at a refusing port, both connectors
        // give 1341.
        host.Platform.Stop();
        Assert.Equal(1341, ConnectorModule.StartIOServerConnector(host.NewIOServerWrapper(new Connector("localhost", Host.RefusedPort()))));
        Assert.Equal(1341, ConnectorModule.StartAlarmConnector(host.Alarm));
    }

    /// <summary>
    /// A message type other than TranEncapsulationMessage, used to check that it is not posted to
    /// the runtime.
    /// </summary>
    private class OtherMessage : IMessage
    {
    }

    [Fact]
    public void SessionSendAndPostEdgeCases()
    {
        List<IMessage> received = new List<IMessage>();
        Session client = AddClient((ConnectorWrapper*)host.IO, 7, SessionStates.Active, received);
        // An unknown cookie gives 0; a null buffer of length 0 still sends, arriving with null
        // Data.
        Assert.Equal(0, ConnectorModule.IOServerConnectorSendPlatformTranMessage(99, 3, null, 0));
        Assert.Equal(1, ConnectorModule.IOServerConnectorSendPlatformTranMessage(7, 3, null, 0));
        Assert.Null(((TranEncapsulationMessage)Assert.Single(received)).Data);

        // Any other message type is not posted, while an encapsulation with no Data is posted with
        // an empty array, as Item3.Length shows.
        client.Send(new OtherMessage());
        Assert.Empty(NativeRuntime.Posted);
        client.Send(new TranEncapsulationMessage { Type = 5, Length = 0 });
        Tuple<int, short, byte[]> posted;
        Assert.True(NativeRuntime.Posted.TryTake(out posted));
        Assert.Equal(new object[] { 7, (short)5, 0 }, new object[] { posted.Item1, posted.Item2, posted.Item3.Length });
    }
}

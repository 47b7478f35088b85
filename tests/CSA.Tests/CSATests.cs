/*
 * Drives the CSA gateway through the static CSAModule entry points, using the shared Host for the
 * CSAToPSI pointer, clusters, in-memory sessions and the log of native callbacks. Every call
 * passes T and an int handle, and each result is checked against the status numbers the module
 * returns. Tag and session changes are only queued; they reach the callback or the licensing
 * totals when a test calls __DispatchMessages, which returns how many messages it pumped. Cluster
 * names come from a static counter, so tests that share the host never reuse a name.
 */
using System;
using System.Collections.Generic;
using Torleren.PelnoVik.PlatformMessages;
using Torleren.Platform.Net.Session;
using Torleren.Platform.PSI;
using Xunit;

// The gateway is one per process, so every test shares the example's host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Unsafe because the module's entry points take and fill raw pointers: ANSI strings, stack buffers
/// and out-parameters.
/// </summary>
public unsafe class CSATests
{
    private readonly Host host = Host.Instance;
    /// <summary>
    /// Static, because xUnit builds a new instance for each test while the host and its clusters
    /// live on.
    /// </summary>
    private static int clusters;

    /// <summary>
    /// Every module call goes through the host's single CSAToPSI pointer.
    /// </summary>
    private CSA.CSAToPSI* T
    {
        get { return host.T; }
    }

    /// <summary>
    /// Adds a cluster with one connector session for each given state; Job2 shows that connector n
    /// is named after the cluster plus "IO" and n.
    /// </summary>
    private Cluster NewCluster(out string name, params SessionStates[] states)
    {
        // The counter is post-incremented, so the first call yields "K0", the next "K1", and so
        // on.
        name = "K" + clusters++;
        return host.AddCluster(name, states);
    }

    /// <summary>
    /// Writes the TagValue straight into the module's value table behind a fresh handle. This lets
    /// a test set a null value, any quality and any timestamp, which the setters cannot.
    /// </summary>
    private int NewValue(IPSIValue value, Quality quality, long timestamp)
    {
        short err;
        int hVal = CSAModule.ValueCreate(T, &err);
        CSAModule.__ValueTable(T)[hVal] = new TagValue(value, quality, new Timestamp(timestamp));
        return hVal;
    }

    /// <summary>
    /// FirstInit holds the host's own first CSAInit result; calling again here is expected to give
    /// 256.
    /// </summary>
    [Fact]
    public void Job1_CSAInitSucceedsOnceThenFails()
    {
        Assert.Equal(0, host.FirstInit);
        Assert.Equal(256, CSAModule.CSAInit());
    }

    /// <summary>
    /// Two Active connectors: index 1 is found and reported as "Active", while index 2 returns 0. A
    /// null name and the all-ones pointer both give 274, but an unknown name still enables with 0.
    /// </summary>
    [Fact]
    public void Job2_ClusterEnableStatusConnectorsDisable()
    {
        string name;
        NewCluster(out name, SessionStates.Active, SessionStates.Active);
        sbyte* n = Host.Ansi(name);
        sbyte* connector = stackalloc sbyte[16];
        sbyte* state = stackalloc sbyte[16];

        Assert.Equal(0, CSAModule.ClusterEnable(T, n));
        Assert.Equal(1, CSAModule.ClusterStatus(T, n));
        Assert.Equal(1, CSAModule.ClusterGetConnector(T, n, 1, connector, 16, state, 16));
        Assert.Equal(name + "IO1", new string(connector));
        Assert.Equal("Active", new string(state));
        Assert.Equal(0, CSAModule.ClusterGetConnector(T, n, 2, connector, 16, state, 16));
        Assert.Equal(0, CSAModule.ClusterDisable(T, n));
        Assert.Equal(0, CSAModule.ClusterStatus(T, n));
        Assert.Equal(274, CSAModule.ClusterEnable(T, null));
        Assert.Equal(274, CSAModule.ClusterDisable(T, (sbyte*)-1));
        Assert.Equal(0, CSAModule.ClusterEnable(T, Host.Ansi("unknown")));
    }

    /// <summary>
    /// A value takes its type from its first setter, and later setters convert into that type: hInt
    /// stays Int when set from "-5". hText reads back as ValueString, yet GetAsInt32 still parses
    /// "12".
    /// </summary>
    [Fact]
    public void Job3_ValueHandles()
    {
        short err, e2;
        int hInt = CSAModule.ValueCreate(T, &err);
        Assert.Equal(0, err);
        int hUint = CSAModule.ValueCreate(T, null), hDouble = CSAModule.ValueCreate(T, null), hText = CSAModule.ValueCreate(T, null);

        Assert.Equal(0, CSAModule.ValueSetAsInt32(T, hInt, 0, -3));
        Assert.Equal(0, CSAModule.ValueSetAsUInt32(T, hUint, 0, 4000000000u));
        Assert.Equal(0, CSAModule.ValueSetAsDouble(T, hDouble, 0, 2.75));
        Assert.Equal(0, CSAModule.ValueSetAsString(T, hText, 0, Host.Ansi("12")));
        Assert.Equal(0, CSAModule.ValueSetAsString(T, hInt, 0, Host.Ansi("-5")));

        Assert.Equal(CSAValueType.ValueInt, CSAModule.ValueGetType(T, hInt));
        Assert.Equal(CSAValueType.ValueUint, CSAModule.ValueGetType(T, hUint));
        Assert.Equal(CSAValueType.ValueFloat, CSAModule.ValueGetType(T, hDouble));
        Assert.Equal(CSAValueType.ValueString, CSAModule.ValueGetType(T, hText));
        Assert.Equal(-5, CSAModule.ValueGetAsInt32(T, hInt, 0, &err));
        Assert.Equal(4000000000u, CSAModule.ValueGetAsUInt32(T, hUint, 0, &e2));
        Assert.Equal(2.75, CSAModule.ValueGetAsDouble(T, hDouble, 0, &err));
        Assert.Equal(12, CSAModule.ValueGetAsInt32(T, hText, 0, &err));
        Assert.Equal(0, err + e2);
        // 4000000000 is above Int32.MaxValue (2147483647), so the conversion fails and err is 256.
        CSAModule.ValueGetAsInt32(T, hUint, 0, &err);
        Assert.Equal(256, err);

        CSAQuality q;
        Assert.Equal(0, CSAModule.ValueGetQuality(T, hInt, &q));
        Assert.Equal((int)QualityGeneral.Good, q.generic);
        Assert.Equal(0, CSAModule.ValueGetQualityAsError(T, hInt));
        Assert.Equal(0L, CSAModule.ValueGetTimestamp(T, hInt, &err));
        // Both the quality and timestamp setters are expected to return 256 on a live handle.
        Assert.Equal(256, CSAModule.ValueSetQuality(T, hInt, &q));
        Assert.Equal(256, CSAModule.ValueSetTimestamp(T, hInt, 5L));

        // 1e12 does not fit the Int32 the handle holds, so the set returns 257 and -5 stays. Index
        // 1 on a scalar then gives 259.
        Assert.Equal(257, CSAModule.ValueSetAsDouble(T, hInt, 0, 1e12));
        CSAModule.ValueGetAsInt32(T, hInt, 1, &err);
        Assert.Equal(259, err);
        // After the first free, every call on the handle reports 274, whether through the return
        // value or err.
        Assert.Equal(0, CSAModule.ValueFree(T, hInt));
        Assert.Equal(274, CSAModule.ValueFree(T, hInt));
        Assert.Equal(274, CSAModule.ValueSetAsInt32(T, hInt, 0, 1));
        Assert.Equal(274, CSAModule.ValueGetQualityAsError(T, hInt));
        CSAModule.ValueGetTimestamp(T, hInt, &err);
        Assert.Equal(274, err);
    }

    /// <summary>
    /// Subscription quality maps Good to 0, Bad to 423 and Uncertain to 424, read live from the
    /// tag.
    /// </summary>
    [Fact]
    public void Job4_SubscriptionsAndUnresolve()
    {
        string name;
        Cluster cluster = NewCluster(out name);
        ClusterTag tag = cluster.ResolveTag("T1", new TypeDescriptor(TypeCode.Int32));
        tag.Value = new TagValue(new PSIValue<int>(5), Quality.GoodGeneral, new Timestamp(1000L));
        int hSubs = host.Subscribe(tag, null);
        short err;
        int hVal = CSAModule.ValueCreate(T, &err);

        Assert.Equal(0, CSAModule.SubscriptionGetValue(T, hSubs, hVal));
        Assert.Equal(5, CSAModule.ValueGetAsInt32(T, hVal, 0, &err));
        Assert.Equal(1000L, CSAModule.ValueGetTimestamp(T, hVal, &err));
        Assert.Equal(0, CSAModule.SubscriptionQuality(T, hSubs));
        tag.Value = new TagValue(tag.Value.Value, new Quality { GeneralStatus = QualityGeneral.Bad }, tag.Value.Timestamp);
        Assert.Equal(423, CSAModule.SubscriptionQuality(T, hSubs));
        tag.Value = new TagValue(tag.Value.Value, new Quality { GeneralStatus = QualityGeneral.Uncertain }, tag.Value.Timestamp);
        Assert.Equal(424, CSAModule.SubscriptionQuality(T, hSubs));

        sbyte* buffer = stackalloc sbyte[16];
        Assert.Equal(0, CSAModule.SubscriptionGetTag(T, hSubs, buffer, 16, SubGetTagMode.SubGetTagClusterAndName));
        Assert.Equal(name + ".T1", new string(buffer));
        // Room for the cluster name and its terminator, but not for ".T1", so the call returns
        // 258.
        Assert.Equal(258, CSAModule.SubscriptionGetTag(T, hSubs, buffer, name.Length + 1, SubGetTagMode.SubGetTagClusterAndName));

        // Unsubscribing also unresolves the tag, and the subscription handle is then unknown
        // (274).
        Assert.Equal(0, CSAModule.Unsubscribe(T, hSubs));
        Assert.Equal(274, CSAModule.SubscriptionQuality(T, hSubs));
        Assert.False(tag.IsResolved);

        ClusterTag other = cluster.ResolveTag("T2", new TypeDescriptor(TypeCode.Int32));
        int hTag = host.Resolve(other);
        Assert.Equal(0, CSAModule.Unresolve(T, hTag));
        Assert.False(other.IsResolved);
        Assert.Equal(274, CSAModule.Unresolve(T, hTag));
    }

    /// <summary>
    /// IO0 is Active and IO1 Idle; __SessionCookie gives the int that names each session to the
    /// module.
    /// </summary>
    [Fact]
    public void Job5_CommsRackPassThrough()
    {
        string name;
        Cluster cluster = NewCluster(out name, SessionStates.Active, SessionStates.Idle);
        CSAModule.ClusterEnable(T, Host.Ansi(name));
        int active = CSAModule.__SessionCookie(cluster.GetConnectorSession(name + "IO0"));
        int idle = CSAModule.__SessionCookie(cluster.GetConnectorSession(name + "IO1"));
        byte* packet = stackalloc byte[] { 1, 2, 3 };
        host.RackReceived.Clear();

        // The packet arrives as a TranEncapsulationMessage carrying the type, the length and a
        // copy of the bytes.
        Assert.Equal(0, CSAModule.SendDataToCOMMSRack(T, active, 7, packet, 3));
        TranEncapsulationMessage msg = Assert.Single(host.RackReceived);
        Assert.Equal(7, msg.Type);
        Assert.Equal(3, msg.Length);
        Assert.Equal(new byte[] { 1, 2, 3 }, msg.Data);
        Assert.Equal(256, CSAModule.SendDataToCOMMSRack(T, idle, 7, packet, 3));
        Assert.Equal(0, CSAModule.AreAnyCommsRacksConnected(T, active));
    }

    /// <summary>
    /// Worked count: the licensed scalar adds 1 and the licensed 10-element array adds 10. The
    /// unlicensed tag adds nothing, and adding the licensed tag a second time adds nothing more, so
    /// the total grows by 11.
    /// </summary>
    [Fact]
    public void Job6_LicensedTagCount()
    {
        string name;
        Cluster cluster = NewCluster(out name);
        ClusterTag licensed = cluster.ResolveTag("L", new TypeDescriptor(TypeCode.Int32));
        ClusterTag array = cluster.ResolveTag("A", new TypeDescriptor(TypeCode.Int32, 10));
        ClusterTag plain = cluster.ResolveTag("P", new TypeDescriptor(TypeCode.Int32));
        licensed.Properties.Add((PropertyId)CSAModule.LicensedPropertyId);
        array.Properties.Add((PropertyId)CSAModule.LicensedPropertyId);
        int start = CSAModule.__LicensedTags_GetRequiredSize(host.Licensing);

        foreach (ClusterTag tag in new[] { licensed, array, plain, licensed })
            CSAModule.__LicensedTags_AddRequiredSize(host.Licensing, tag, false);
        Assert.Equal(start + 11, CSAModule.__LicensedTags_GetRequiredSize(host.Licensing));
    }

    /// <summary>
    /// The opening dispatch drains what subscribing queued. The property change and the ReadAsync
    /// completion are then only queued, so no callback runs until the next dispatch. That dispatch
    /// pumps both, in order, each logged as "context:handle".
    /// </summary>
    [Fact]
    public void Job7_EventsAndAsyncCompletionsReachTheNativeCallback()
    {
        string name;
        ClusterTag tag = NewCluster(out name).ResolveTag("E", new TypeDescriptor(TypeCode.Int32));
        tag.Value = new TagValue(new PSIValue<int>(9), Quality.GoodGeneral, new Timestamp(0L));
        int hSubs = host.Subscribe(tag, (void*)7);
        short err;
        int hVal = CSAModule.ValueCreate(T, &err);
        CSAModule.__DispatchMessages();
        host.Calls.Clear();

        tag.SetProperties(tag.Properties, tag.DataType);
        host.ReadAsync(tag, hVal, (void*)8);
        Assert.Empty(host.Calls);
        Assert.Equal(2, CSAModule.__DispatchMessages());
        Assert.Equal(new[] { "7:" + hSubs, "8:" + hVal }, host.Calls);
        Assert.Equal(9, CSAModule.ValueGetAsInt32(T, hVal, 0, &err));
    }

    /// <summary>
    /// Enabled with one Active and one Closed connector gives 2; Enabling with both Active gives
    /// -1. An unknown name and a null name both give -2.
    /// </summary>
    [Theory]
    [InlineData(ClusterState.Enabled, SessionStates.Active, SessionStates.Closed, 2)]
    [InlineData(ClusterState.Enabling, SessionStates.Active, SessionStates.Active, -1)]
    public void ClusterStatusFollowsClusterAndSessionStates(ClusterState clusterState, SessionStates first, SessionStates second, short expected)
    {
        string name;
        NewCluster(out name, first, second).State = clusterState;
        Assert.Equal(expected, CSAModule.ClusterStatus(T, Host.Ansi(name)));
        Assert.Equal(-2, CSAModule.ClusterStatus(T, Host.Ansi(name + "?")));
        Assert.Equal(-2, CSAModule.ClusterStatus(T, null));
    }

    /// <summary>
    /// Cases: a null value gives 256, index 1 on an int scalar 274, "abc" into int 256, "-1" into
    /// uint 257. Index 2 of a 3-element array succeeds, and index 3 gives 259.
    /// </summary>
    [Theory]
    [InlineData("empty", 1, "5", 256)]
    [InlineData("int", 1, "5", 274)]
    [InlineData("int", 0, "abc", 256)]
    [InlineData("uint", 0, "-1", 257)]
    [InlineData("array", 2, "5", 0)]
    [InlineData("array", 3, "5", 259)]
    public void ValueSetConvertsToTheHeldTypeOrElement(string held, int index, string text, short expected)
    {
        Quality uncertain = new Quality { GeneralStatus = QualityGeneral.Uncertain };
        IPSIValue value = held == "int" ? new PSIValue<int>(1) : held == "uint" ? new PSIValue<uint>(1) : held == "array" ? new PSIValueArray<int>(new[] { 1, 1, 1 }) : null;
        int hVal = NewValue(value, uncertain, 77L);
        short err;

        Assert.Equal(expected, CSAModule.ValueSetAsString(T, hVal, index, Host.Ansi(text)));
        // A successful element set changes only that element. The other elements, the Uncertain
        // quality (reported as 424 through err) and the timestamp 77 are all kept.
        if (expected == 0)
        {
            Assert.Equal(5, CSAModule.ValueGetAsInt32(T, hVal, index, &err));
            Assert.Equal(1, CSAModule.ValueGetAsInt32(T, hVal, 0, &err));
            Assert.Equal(424, err);
            Assert.Equal(77L, CSAModule.ValueGetTimestamp(T, hVal, &err));
        }
    }

    /// <summary>
    /// Boolean maps to 1, Single to 3, and Int64, Decimal and a null value to 0.
    /// </summary>
    [Theory]
    [InlineData(TypeCode.Boolean, 1)]
    [InlineData(TypeCode.Int64, 0)]
    [InlineData(TypeCode.Single, 3)]
    [InlineData(TypeCode.Decimal, 0)]
    [InlineData(TypeCode.Empty, 0)]
    public void ValueGetTypeClassifiesTypeCodes(TypeCode type, int expected)
    {
        int hVal = NewValue(type == TypeCode.Empty ? null : IPSIValue.CreatePSIValue(type), Quality.GoodGeneral, 0L);
        Assert.Equal((CSAValueType)expected, CSAModule.ValueGetType(T, hVal));
    }

    /// <summary>
    /// Reads report quality through err even when a value is returned. A null value reads as 0,
    /// with 423 for Bad and 256 for Good. A held 5 comes back with 423 for Bad, 424 for Uncertain
    /// and 256 for NA.
    /// </summary>
    [Theory]
    [InlineData(false, QualityGeneral.Bad, 0, 423)]
    [InlineData(false, QualityGeneral.Good, 0, 256)]
    [InlineData(true, QualityGeneral.Bad, 5, 423)]
    [InlineData(true, QualityGeneral.Uncertain, 5, 424)]
    [InlineData(true, QualityGeneral.NA, 5, 256)]
    public void ValueGetReportsQualityAsError(bool hasValue, QualityGeneral general, int value, short expected)
    {
        int hVal = NewValue(hasValue ? new PSIValue<int>(5) : null, new Quality { GeneralStatus = general }, 0L);
        short err;
        Assert.Equal(value, CSAModule.ValueGetAsInt32(T, hVal, 0, &err));
        Assert.Equal(expected, err);
    }

    /// <summary>
    /// The buffer has one spare byte, and the 0x55 sentinel at buffer[size] proves nothing is
    /// written past size. Mode 0 truncates "TAG" to "TA" and still returns 0, while mode 2 with
    /// size 3 writes "CL" and returns 258. An empty cluster name yields "T" with no dot, mode 9
    /// writes an empty string and returns 256, and size 0 gives 274.
    /// </summary>
    [Theory]
    // mode: 0 tag name, 1 cluster name, 2 cluster.tag
    [InlineData("", "T", 2, 16, 0, "T")]
    [InlineData("CL", "T", 2, 3, 258, "CL")]
    [InlineData("C", "TAG", 0, 16, 0, "TAG")]
    [InlineData("C", "TAG", 0, 3, 0, "TA")]
    [InlineData("C", "T", 1, 16, 0, "C")]
    [InlineData("C", "T", 9, 16, 256, "")]
    [InlineData("C", "T", 1, 0, 274, null)]
    public void SubscriptionGetTagWritesTheAskedName(string clusterName, string tagName, int mode, int size, short expected, string text)
    {
        int hSubs = host.Subscribe(new ClusterTag(new TagReference(clusterName, tagName), new TypeDescriptor(TypeCode.Int32)), null);
        sbyte* buffer = stackalloc sbyte[17];
        buffer[size] = 0x55;
        Assert.Equal(expected, CSAModule.SubscriptionGetTag(T, hSubs, buffer, size, (SubGetTagMode)mode));
        if (text != null)
            Assert.Equal(text, new string(buffer));
        Assert.Equal(0x55, buffer[size]);
    }

    /// <summary>
    /// Sending fails with 256 before the cluster is enabled. After enabling, a zero-length send is
    /// delivered with null Data.
    /// </summary>
    [Fact]
    public void SendDataToCOMMSRackNeedsAKnownCookieAndAnAcceptingPeer()
    {
        string name;
        Cluster cluster = NewCluster(out name, SessionStates.Active);
        Session connector = (Session)cluster.GetConnectorSession(name + "IO0");
        int cookie = CSAModule.__SessionCookie(connector);
        byte b = 1;
        Assert.Equal(256, CSAModule.SendDataToCOMMSRack(T, cookie, 1, &b, 1));

        CSAModule.ClusterEnable(T, Host.Ansi(name));
        host.RackReceived.Clear();
        Assert.Equal(0, CSAModule.SendDataToCOMMSRack(T, cookie, 1, &b, 0));
        Assert.Null(Assert.Single(host.RackReceived).Data);
        // Session.Send needs both ends Active, so closing only the peer makes the send fail.
        connector.Peer.State = SessionStates.Closed;
        Assert.Equal(256, CSAModule.SendDataToCOMMSRack(T, cookie, 1, &b, 1));

        connector.Peer.State = SessionStates.Active;
        // Once the cluster is disabled the cookie no longer sends, even with both ends Active
        // again.
        CSAModule.ClusterDisable(T, Host.Ansi(name));
        Assert.Equal(256, CSAModule.SendDataToCOMMSRack(T, cookie, 1, &b, 1));
    }

    /// <summary>
    /// A released subscription still lets the property change be pumped as one message, but no
    /// callback runs.
    /// </summary>
    [Fact]
    public void ReleasingStopsCallbacksAndKeepsAHandleThatFailed()
    {
        string name;
        Cluster cluster = NewCluster(out name);
        ClusterTag tag = cluster.ResolveTag("R", new TypeDescriptor(TypeCode.Int32));
        int hSubs = host.Subscribe(tag, (void*)3);
        Assert.Equal(0, CSAModule.Unsubscribe(T, hSubs));
        Assert.Equal(274, CSAModule.Unsubscribe(T, hSubs));
        CSAModule.__DispatchMessages();
        host.Calls.Clear();
        tag.SetProperties(tag.Properties, tag.DataType);
        Assert.Equal(1, CSAModule.__DispatchMessages());
        Assert.Empty(host.Calls);

        // The tag was already unresolved by Unsubscribe, so Unresolve on this new handle returns
        // 256 and leaves it in the tag table.
        int hTag = host.Resolve(tag);
        Assert.Equal(256, CSAModule.Unresolve(T, hTag));
        ITag kept;
        Assert.True(CSAModule.__TagTable(T).TryGetValue(hTag, out kept));
    }

    [Fact]
    public void PumpedPropertyChangesGrowTheLicensedSizeAndAnEvictedTagIsUnhookedKeepingItsShare()
    {
        string name;
        ClusterTag tag = NewCluster(out name).ResolveTag("U", new TypeDescriptor(TypeCode.Int32));
        CSAModule.__DispatchMessages();
        int start = CSAModule.__LicensedTags_GetRequiredSize(host.Licensing);
        CSAModule.__LicensedTags_AddRequiredSize(host.Licensing, tag, false);

        // The change is only queued, so the required size is unchanged until dispatch. The
        // dispatch adds 3 for the now-licensed 3-element array, which counted 0 before.
        tag.SetProperties(new List<PropertyId> { (PropertyId)CSAModule.LicensedPropertyId }, new TypeDescriptor(TypeCode.Int32, 3));
        Assert.Equal(start, CSAModule.__LicensedTags_GetRequiredSize(host.Licensing));
        Assert.Equal(1, CSAModule.__DispatchMessages());
        Assert.Equal(start + 3, CSAModule.__LicensedTags_GetRequiredSize(host.Licensing));

        // Dropping the license and evicting queue two messages. The evicted tag keeps its 3 and
        // leaves the subscription map, so later changes pump nothing.
        tag.SetProperties(new List<PropertyId>(), new TypeDescriptor(TypeCode.Int32));
        tag.Evict();
        Assert.Equal(2, CSAModule.__DispatchMessages());
        Assert.Equal(start + 3, CSAModule.__LicensedTags_GetRequiredSize(host.Licensing));
        Assert.False(CSAModule.__SubsMap(host.Licensing).ContainsKey(tag.Reference));
        tag.SetProperties(tag.Properties, new TypeDescriptor(TypeCode.Int32, 9));
        Assert.Equal(0, CSAModule.__DispatchMessages());
    }
}

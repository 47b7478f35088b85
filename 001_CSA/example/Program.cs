using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.Platform.Net.Session;
using Torleren.Platform.PSI;

/// <summary>
/// Runs each job of the CSA module's API as the native runtime would call it, and prints what it returns.
/// </summary>
internal static unsafe class Program
{
    private static int Main()
    {
        Host host = Host.Instance;
        CSA.CSAToPSI* t = host.T;
        short err;

        Console.WriteLine("1. CSAInit: " + host.FirstInit + ", again: " + Module1.CSAInit());

        Cluster c1 = host.AddCluster("C1", SessionStates.Active, SessionStates.Idle);
        sbyte* name = Host.Ansi("C1");
        Console.Write("2. ClusterEnable C1: " + Module1.ClusterEnable(t, name) + ", status: " + Module1.ClusterStatus(t, name) + ", connectors:");
        sbyte* connector = stackalloc sbyte[32];
        sbyte* state = stackalloc sbyte[32];
        for (short h = 0; Module1.ClusterGetConnector(t, name, h, connector, 32, state, 32) == 1; h++)
            Console.Write(" " + new string(connector) + "=" + new string(state));
        Console.WriteLine(", disable: " + Module1.ClusterDisable(t, name) + ", status: " + Module1.ClusterStatus(t, name)
            + ", null: " + Module1.ClusterEnable(t, null) + ", -1: " + Module1.ClusterDisable(t, (sbyte*)-1) + ", unknown: " + Module1.ClusterEnable(t, Host.Ansi("X")));

        int hInt = Module1.ValueCreate(t, &err), hUint = Module1.ValueCreate(t, &err), hDouble = Module1.ValueCreate(t, &err), hText = Module1.ValueCreate(t, &err);
        Console.Write("3. set: " + Module1.ValueSetAsInt32(t, hInt, 0, -42) + " " + Module1.ValueSetAsUInt32(t, hUint, 0, 7u) + " "
            + Module1.ValueSetAsDouble(t, hDouble, 0, 2.5) + " " + Module1.ValueSetAsString(t, hText, 0, Host.Ansi("12")) + ", get:");
        foreach (int h in new[] { hInt, hUint, hDouble, hText })
        {
            short e1, e2, e3;
            Console.Write(" " + Module1.ValueGetType(t, h) + "(" + Module1.ValueGetAsInt32(t, h, 0, &e1) + "/" + e1 + " " + Module1.ValueGetAsUInt32(t, h, 0, &e2) + "/" + e2
                + " " + Module1.ValueGetAsDouble(t, h, 0, &e3) + "/" + e3 + ")");
        }
        CSAQuality q;
        Console.WriteLine(", quality: " + Module1.ValueGetQuality(t, hInt, &q) + " " + q.generic + "/" + q.specific + " as error " + Module1.ValueGetQualityAsError(t, hInt)
            + ", timestamp: " + Module1.ValueGetTimestamp(t, hInt, &err) + ", overflow: " + Module1.ValueSetAsDouble(t, hInt, 0, 1e12)
            + ", bad index: " + Module1.ValueGetAsInt32(t, hInt, 1, &err) + "/" + err + ", free: " + Module1.ValueFree(t, hInt) + ", unknown: " + Module1.ValueFree(t, hInt));

        ClusterTag tag = c1.ResolveTag("T1", new TypeDescriptor(TypeCode.Int32));
        tag.Value = new TagValue(new PSIValue<int>(5), Quality.GoodGeneral, new Timestamp(1000L));
        int hSubs = host.Subscribe(tag, null), hVal = Module1.ValueCreate(t, &err);
        Console.Write("4. get value: " + Module1.SubscriptionGetValue(t, hSubs, hVal) + " -> " + Module1.ValueGetAsInt32(t, hVal, 0, &err) + " at " + Module1.ValueGetTimestamp(t, hVal, &err)
            + ", quality: " + Module1.SubscriptionQuality(t, hSubs));
        foreach (QualityGeneral general in new[] { QualityGeneral.Bad, QualityGeneral.Uncertain })
        {
            tag.Value = new TagValue(tag.Value.Value, new Quality { GeneralStatus = general }, tag.Value.Timestamp);
            Console.Write(" " + Module1.SubscriptionQuality(t, hSubs));
        }
        sbyte* text = stackalloc sbyte[32];
        Console.Write(", tag: " + Module1.SubscriptionGetTag(t, hSubs, text, 32, SubGetTagMode.SubGetTagClusterAndName) + " " + new string(text)
            + ", small buffer: " + Module1.SubscriptionGetTag(t, hSubs, text, 3, SubGetTagMode.SubGetTagClusterAndName) + ", unsubscribe: " + Module1.Unsubscribe(t, hSubs));
        int hTag = host.Resolve(c1.ResolveTag("T2", new TypeDescriptor(TypeCode.Int32)));
        Console.WriteLine(", unresolve: " + Module1.Unresolve(t, hTag) + ", again: " + Module1.Unresolve(t, hTag));

        Cluster c2 = host.AddCluster("C2", SessionStates.Active, SessionStates.Idle);
        Module1.ClusterEnable(t, Host.Ansi("C2"));
        int active = Module1.__SessionCookie(c2.GetConnectorSession("C2IO0")), idle = Module1.__SessionCookie(c2.GetConnectorSession("C2IO1"));
        byte* packet = stackalloc byte[] { 1, 2, 3 };
        Console.Write("5. send: " + Module1.SendDataToCOMMSRack(t, active, 7, packet, 3));
        foreach (var msg in host.RackReceived)
            Console.Write(" (rack got type " + msg.Type + ", " + msg.Length + " bytes)");
        Console.WriteLine(", to an idle session: " + Module1.SendDataToCOMMSRack(t, idle, 7, packet, 3) + ", racks connected: " + Module1.AreAnyCommsRacksConnected(t, active));

        Console.Write("6. licensed tag count:");
        ClusterTag licensed = c1.ResolveTag("L1", new TypeDescriptor(TypeCode.Int32)), array = c1.ResolveTag("L2", new TypeDescriptor(TypeCode.Int32, 10)), plain = c1.ResolveTag("L3", new TypeDescriptor(TypeCode.Int32));
        licensed.Properties.Add((PropertyId)Module1.LicensedPropertyId);
        array.Properties.Add((PropertyId)Module1.LicensedPropertyId);
        foreach (ClusterTag each in new[] { licensed, array, plain })
        {
            Module1.__LicensedTags_AddRequiredSize(host.Licensing, each, false);
            Console.Write(" " + each.Reference + " -> " + Module1.__LicensedTags_GetRequiredSize(host.Licensing));
        }
        plain.SetProperties(new List<PropertyId> { (PropertyId)Module1.LicensedPropertyId }, new TypeDescriptor(TypeCode.Int32, 3));
        Module1.__DispatchMessages();
        Console.WriteLine(", " + plain.Reference + " made a licensed array of 3, pumped -> " + Module1.__LicensedTags_GetRequiredSize(host.Licensing));

        ClusterTag evented = c1.ResolveTag("E1", new TypeDescriptor(TypeCode.Int32));
        evented.Value = new TagValue(new PSIValue<int>(9), Quality.GoodGeneral, new Timestamp(0L));
        Module1.ValueFree(t, hVal);
        hSubs = host.Subscribe(evented, (void*)7);
        hVal = Module1.ValueCreate(t, &err);
        evented.SetProperties(evented.Properties, evented.DataType);
        host.ReadAsync(evented, hVal, (void*)8);
        Console.WriteLine("7. pump handled " + Module1.__DispatchMessages() + ", native callback got (pInst:handle) " + string.Join(" ", host.Calls)
            + " for subscription " + hSubs + " and value handle " + hVal + " = " + Module1.ValueGetAsInt32(t, hVal, 0, &err));
        return 0;
    }
}

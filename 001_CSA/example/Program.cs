/*
 * Calls the CSA module's exported functions as a native runtime would and prints each return code,
 * so success and error paths appear side by side. Every call goes through the CSAToPSI block of
 * the single Host, whose tables hold the value, subscription and tag handles used below. The steps
 * must stay in order, because C1 is reused in steps 4, 6 and 7, and hSubs and hVal are reassigned
 * in step 7.
 */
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
        // The first Instance access builds the Host, which runs CSAInit and puts the cluster
        // manager in the block's slot, so it must come before any call that uses t.
        Host host = Host.Instance;
        CSA.CSAToPSI* t = host.T;
        short err;

        Console.WriteLine("1. CSAInit: " + host.FirstInit + ", again: " + CSAModule.CSAInit());

        // AddCluster gives C1IO0 the Active state and C1IO1 the Idle state, and links each
        // connector to its own comms rack.
        Cluster c1 = host.AddCluster("C1", SessionStates.Active, SessionStates.Idle);
        sbyte* name = Host.Ansi("C1");
        Console.Write("2. ClusterEnable C1: " + CSAModule.ClusterEnable(t, name) + ", status: " + CSAModule.ClusterStatus(t, name) + ", connectors:");
        sbyte* connector = stackalloc sbyte[32];
        sbyte* state = stackalloc sbyte[32];
        // Steps through the connectors by index h until the call stops returning 1; both 32-byte
        // buffers get null-terminated ANSI text, which new string(sbyte*) reads back.
        for (short h = 0; CSAModule.ClusterGetConnector(t, name, h, connector, 32, state, 32) == 1; h++)
            Console.Write(" " + new string(connector) + "=" + new string(state));
        // After the disable, the same calls get a null name, the pointer value -1 and a cluster
        // that was never added, so their error codes are printed.
        Console.WriteLine(", disable: " + CSAModule.ClusterDisable(t, name) + ", status: " + CSAModule.ClusterStatus(t, name)
            + ", null: " + CSAModule.ClusterEnable(t, null) + ", -1: " + CSAModule.ClusterDisable(t, (sbyte*)-1) + ", unknown: " + CSAModule.ClusterEnable(t, Host.Ansi("X")));

        int hInt = CSAModule.ValueCreate(t, &err), hUint = CSAModule.ValueCreate(t, &err), hDouble = CSAModule.ValueCreate(t, &err), hText = CSAModule.ValueCreate(t, &err);
        Console.Write("3. set: " + CSAModule.ValueSetAsInt32(t, hInt, 0, -42) + " " + CSAModule.ValueSetAsUInt32(t, hUint, 0, 7u) + " "
            + CSAModule.ValueSetAsDouble(t, hDouble, 0, 2.5) + " " + CSAModule.ValueSetAsString(t, hText, 0, Host.Ansi("12")) + ", get:");
        // Reads each handle as Int32, UInt32 and Double, each with its own error code, to show how
        // a value set as one type converts to the others.
        foreach (int h in new[] { hInt, hUint, hDouble, hText })
        {
            short e1, e2, e3;
            Console.Write(" " + CSAModule.ValueGetType(t, h) + "(" + CSAModule.ValueGetAsInt32(t, h, 0, &e1) + "/" + e1 + " " + CSAModule.ValueGetAsUInt32(t, h, 0, &e2) + "/" + e2
                + " " + CSAModule.ValueGetAsDouble(t, h, 0, &e3) + "/" + e3 + ")");
        }
        CSAQuality q;
        // 1e12 is beyond Int32 range but goes into the handle that was set as Int32, and index 1
        // is asked of a scalar; the handle is then freed twice, so the second call sees a handle
        // that no longer exists.
        Console.WriteLine(", quality: " + CSAModule.ValueGetQuality(t, hInt, &q) + " " + q.generic + "/" + q.specific + " as error " + CSAModule.ValueGetQualityAsError(t, hInt)
            + ", timestamp: " + CSAModule.ValueGetTimestamp(t, hInt, &err) + ", overflow: " + CSAModule.ValueSetAsDouble(t, hInt, 0, 1e12)
            + ", bad index: " + CSAModule.ValueGetAsInt32(t, hInt, 1, &err) + "/" + err + ", free: " + CSAModule.ValueFree(t, hInt) + ", unknown: " + CSAModule.ValueFree(t, hInt));

        ClusterTag tag = c1.ResolveTag("T1", new TypeDescriptor(TypeCode.Int32));
        tag.Value = new TagValue(new PSIValue<int>(5), Quality.GoodGeneral, new Timestamp(1000L));
        int hSubs = host.Subscribe(tag, null), hVal = CSAModule.ValueCreate(t, &err);
        Console.Write("4. get value: " + CSAModule.SubscriptionGetValue(t, hSubs, hVal) + " -> " + CSAModule.ValueGetAsInt32(t, hVal, 0, &err) + " at " + CSAModule.ValueGetTimestamp(t, hVal, &err)
            + ", quality: " + CSAModule.SubscriptionQuality(t, hSubs));
        // Only the general status changes, and value and timestamp stay, so each
        // SubscriptionQuality result reflects quality alone.
        foreach (QualityGeneral general in new[] { QualityGeneral.Bad, QualityGeneral.Uncertain })
        {
            tag.Value = new TagValue(tag.Value.Value, new Quality { GeneralStatus = general }, tag.Value.Timestamp);
            Console.Write(" " + CSAModule.SubscriptionQuality(t, hSubs));
        }
        sbyte* text = stackalloc sbyte[32];
        // The second call offers only 3 bytes of the buffer, too few for the cluster and tag name
        // together.
        Console.Write(", tag: " + CSAModule.SubscriptionGetTag(t, hSubs, text, 32, SubGetTagMode.SubGetTagClusterAndName) + " " + new string(text)
            + ", small buffer: " + CSAModule.SubscriptionGetTag(t, hSubs, text, 3, SubGetTagMode.SubGetTagClusterAndName) + ", unsubscribe: " + CSAModule.Unsubscribe(t, hSubs));
        // Host.Resolve puts T2 straight into the tag table, and the second Unresolve repeats the
        // call on the same handle.
        int hTag = host.Resolve(c1.ResolveTag("T2", new TypeDescriptor(TypeCode.Int32)));
        Console.WriteLine(", unresolve: " + CSAModule.Unresolve(t, hTag) + ", again: " + CSAModule.Unresolve(t, hTag));

        Cluster c2 = host.AddCluster("C2", SessionStates.Active, SessionStates.Idle);
        CSAModule.ClusterEnable(t, Host.Ansi("C2"));
        // Cookies are the sessions' hash codes; C2IO0 is Active and C2IO1 is Idle, following the
        // order of states passed to AddCluster.
        int active = CSAModule.__SessionCookie(c2.GetConnectorSession("C2IO0")), idle = CSAModule.__SessionCookie(c2.GetConnectorSession("C2IO1"));
        byte* packet = stackalloc byte[] { 1, 2, 3 };
        Console.Write("5. send: " + CSAModule.SendDataToCOMMSRack(t, active, 7, packet, 3));
        foreach (var msg in host.RackReceived)
            Console.Write(" (rack got type " + msg.Type + ", " + msg.Length + " bytes)");
        Console.WriteLine(", to an idle session: " + CSAModule.SendDataToCOMMSRack(t, idle, 7, packet, 3) + ", racks connected: " + CSAModule.AreAnyCommsRacksConnected(t, active));

        Console.Write("6. licensed tag count:");
        ClusterTag licensed = c1.ResolveTag("L1", new TypeDescriptor(TypeCode.Int32)), array = c1.ResolveTag("L2", new TypeDescriptor(TypeCode.Int32, 10)), plain = c1.ResolveTag("L3", new TypeDescriptor(TypeCode.Int32));
        // L1 becomes a licensed scalar and L2 a licensed array of 10, while L3 stays unlicensed
        // for now.
        licensed.Properties.Add((PropertyId)CSAModule.LicensedPropertyId);
        array.Properties.Add((PropertyId)CSAModule.LicensedPropertyId);
        foreach (ClusterTag each in new[] { licensed, array, plain })
        {
            // The running total is printed after each tag, so the scalar, the array and the
            // unlicensed tag each show their own effect.
            CSAModule.__LicensedTags_AddRequiredSize(host.Licensing, each, false);
            Console.Write(" " + each.Reference + " -> " + CSAModule.__LicensedTags_GetRequiredSize(host.Licensing));
        }
        // The total is read only after pumping, because licensing events reach
        // __LicensedTags_UpdateRequiredSize only inside __DispatchMessages.
        plain.SetProperties(new List<PropertyId> { (PropertyId)CSAModule.LicensedPropertyId }, new TypeDescriptor(TypeCode.Int32, 3));
        CSAModule.__DispatchMessages();
        Console.WriteLine(", " + plain.Reference + " made a licensed array of 3, pumped -> " + CSAModule.__LicensedTags_GetRequiredSize(host.Licensing));

        ClusterTag evented = c1.ResolveTag("E1", new TypeDescriptor(TypeCode.Int32));
        evented.Value = new TagValue(new PSIValue<int>(9), Quality.GoodGeneral, new Timestamp(0L));
        CSAModule.ValueFree(t, hVal);
        // The pInst values 7 and 8 are markers: the Host callback records "pInst:handle", which
        // tells the subscription event apart from the async completion.
        hSubs = host.Subscribe(evented, (void*)7);
        hVal = CSAModule.ValueCreate(t, &err);
        evented.SetProperties(evented.Properties, evented.DataType);
        // ReadAsync stores E1's value 9 in hVal and queues a completion that reports hVal as its
        // handle.
        host.ReadAsync(evented, hVal, (void*)8);
        // One pump empties both queues, window messages first and then async completions, and the
        // count it returns covers both.
        Console.WriteLine("7. pump handled " + CSAModule.__DispatchMessages() + ", native callback got (pInst:handle) " + string.Join(" ", host.Calls)
            + " for subscription " + hSubs + " and value handle " + hVal + " = " + CSAModule.ValueGetAsInt32(t, hVal, 0, &err));
        return 0;
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.PelnoVik.PlatformMessages;
using Torleren.Platform.Collections.Generic;
using Torleren.Platform.Net.Session;
using Torleren.Platform.PSI;
using Torleren.Platform.Threading;

/// <summary>
/// Does the native runtime's part for the CSA module: initialises the gateway, hands the CSAToPSI
/// block an in-memory cluster manager, and fills the module's tables the way the runtime's
/// resolve, subscribe and async-read calls would. One per process, as the gateway is.
/// </summary>
internal unsafe class Host
{
    private static readonly Lazy<Host> instance = new Lazy<Host>(() => new Host());

    public readonly short FirstInit;
    public readonly CSA.CSAToPSI* T;
    public readonly CSA.LicensedTags* Licensing;
    public readonly ClusterManager Clusters = new ClusterManager();
    // What the native callback and the comms racks received
    public readonly List<string> Calls = new List<string>();
    public readonly List<TranEncapsulationMessage> RackReceived = new List<TranEncapsulationMessage>();
    public readonly nint CallBack;
    private readonly CSAModule.CSACallBack callBack;

    public static Host Instance
    {
        get { return instance.Value; }
    }

    private Host()
    {
        FirstInit = CSAModule.CSAInit();
        T = (CSA.CSAToPSI*)CSAModule.__ICSAGateway;
        CSAModule.__RootSet((byte*)T + 64, Clusters);

        Licensing = (CSA.LicensedTags*)CSAModule.@new(16u);
        CSAModule.__RootAlloc((byte*)Licensing + 4);
        CSAModule.__RootSet((byte*)Licensing + 4, new Dictionary<TagReference, CSA.EventBuffer>());
        CSAModule.__RootAlloc((byte*)Licensing + 8);
        CSAModule.__RootSet((byte*)Licensing + 8, new Dictionary<TagReference, int>());
        *(int*)((byte*)Licensing + 12) = 0;

        callBack = (pInst, handle) => Calls.Add((long)pInst + ":" + handle);
        CallBack = Marshal.GetFunctionPointerForDelegate(callBack);
    }

    /// <summary>A cluster with one connector per state given (named cluster + "IO" + index), each linked to a comms rack.</summary>
    public Cluster AddCluster(string name, params SessionStates[] connectorStates)
    {
        Cluster cluster = Clusters.Add(name);
        for (int i = 0; i < connectorStates.Length; i++)
        {
            Session connector = new Session(connectorStates[i]);
            Session rack = new Session(SessionStates.Active);
            rack.MessageReceived += (sender, e) => RackReceived.Add((TranEncapsulationMessage)e.Message);
            Session.Connect(connector, rack);
            cluster.AddConnector(name + "IO" + i, connector);
        }
        return cluster;
    }

    /// <summary>A tag handle, as the runtime's resolve call gives it.</summary>
    public int Resolve(ITag tag)
    {
        TableInt<ITag> tags = CSAModule.__TagTable(T);
        int hTag = tags.Allocate();
        tags[hTag] = tag;
        return hTag;
    }

    /// <summary>A subscription handle; the tag's events reach the native callback with pInst and this handle.</summary>
    public int Subscribe(ClusterTag tag, void* pInst)
    {
        CSA.CSASubscription subs = new CSA.CSASubscription { subscription = tag.Subscribe(), eventsHooked = new LinkedList<CSA.EventBuffer>() };
        TableInt<CSA.CSASubscription> table = CSAModule.__SubsTable(T);
        int hSubs = table.Allocate();
        table[hSubs] = subs;

        CSA.EventBuffer evt = new CSA.EventBuffer { tagRef = tag, hSubscription = hSubs, eventType = SubsEvent.S_PROPERTIES, fnCallBack = CallBack, pInst = pInst };
        subs.eventsHooked.AddLast(evt);
        tag.OnPropertyChanged += evt.SubsEventFired<PropertyChangedEventArgs>;
        return hSubs;
    }

    /// <summary>An async read of the tag into value handle hVal has finished: the value is stored and the completion queued.</summary>
    public void ReadAsync(ClusterTag tag, int hVal, void* pInst)
    {
        CSA.AsyncBuffer buffer = new CSA.AsyncBuffer { fnCallBack = CallBack, pInst = pInst, tagValue = hVal, tagRef = tag };
        CSAModule.__ValueTable(T)[hVal] = tag.Value;
        buffer.result = new CompletedAsyncResult(buffer);
        CSAModule.__RunAsync(buffer.result);
    }

    /// <summary>A native copy of the text (null stays null).</summary>
    public static sbyte* Ansi(string text)
    {
        return (sbyte*)Marshal.StringToHGlobalAnsi(text);
    }
}

// Stand-in for the native runtime (Torleren32) behind the connector plug-in's extern calls: the
// kernel's critical section and command queues, the platform transport post, the C runtime's memcpy,
// and an in-memory I/O server with devices and an alarm device. A queue's reader thread hands each
// IODevCommand to its device, which answers through ConnectorModule's Fire*Callback functions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>A device tag: its definition, current bytes and 16-bit status code (0 is good).</summary>
public unsafe class RuntimeTag
{
    public string Name;
    public TypeCode ValueType;
    public int ArraySize;
    public byte[] Value;
    public ushort Quality;
    public IDictionary<ushort, string> Properties = new Dictionary<ushort, string>();
    public ITagDefinition* Definition;

    public RuntimeTag(string name, TypeCode valueType, int arraySize, byte[] value)
    {
        Name = name;
        ValueType = valueType;
        ArraySize = arraySize;
        Value = value;
        Definition = NativeRuntime.Allocate<ITagDefinition>(this);
    }
}

/// <summary>An in-memory device that executes commands on its tags.</summary>
public unsafe class RuntimeDevice
{
    public string Name;
    public bool MemoryMode;
    public bool PersistMode;
    public short Priority;
    public bool Online;
    public List<RuntimeTag> Tags = new List<RuntimeTag>();
    public IOServerCallback* Callback;
    public IIODevice* Native;
    private readonly Dictionary<long, RuntimeTag> subscriptions = new Dictionary<long, RuntimeTag>();

    public RuntimeDevice(string name, bool memoryMode, bool persistMode, short priority, bool online)
    {
        Name = name;
        MemoryMode = memoryMode;
        PersistMode = persistMode;
        Priority = priority;
        Online = online;
        Native = NativeRuntime.Allocate<IIODevice>(this);
    }

    public void Execute(IODevCommand* command)
    {
        RuntimeTag tag = command->TagIndex >= 0 && command->TagIndex < Tags.Count ? Tags[command->TagIndex] : null;
        switch (command->Type)
        {
            case IODevCommandType.Read:
                IAsynchReadWriteCallback._ON_READ_COMPLETED_ARGS read;
                read.OperationHandle = command->OperationHandle;
                read.Quality.Error = tag == null ? (ushort)0x2001 : tag.Quality;
                read.Timestamp = DateTime.UtcNow.ToFileTimeUtc();
                byte[] value = tag == null ? new byte[0] : tag.Value;
                fixed (byte* buffer = value)
                {
                    read.Buffer = tag == null ? null : buffer;
                    read.Length = (uint)value.Length;
                    ConnectorModule.FireReadCompletedCallback(Callback, &read);
                }
                break;
            case IODevCommandType.Write:
                if (tag != null)
                {
                    tag.Value = new byte[command->DataSize];
                    Marshal.Copy((IntPtr)command->Data, tag.Value, 0, tag.Value.Length);
                }
                IAsynchReadWriteCallback._ON_WRITE_COMPLETED_ARGS written;
                written.OperationHandle = command->OperationHandle;
                written.Status = tag == null ? IAsynchReadWriteCallback.AsynchStatus.Failed : IAsynchReadWriteCallback.AsynchStatus.Success;
                written.DeviceStatus = tag == null ? 0x2001u : 0u;
                written.LogWrite = 1;
                ConnectorModule.FireWriteCompletedCallback(Callback, &written);
                if (tag != null)
                {
                    Publish(tag, false);
                }
                break;
            case IODevCommandType.Subscribe:
                lock (subscriptions)
                {
                    subscriptions[command->SubscriptionHandle] = tag;
                }
                Publish(command->SubscriptionHandle, tag, true);
                break;
            case IODevCommandType.Unsubscribe:
                lock (subscriptions)
                {
                    subscriptions.Remove(command->SubscriptionHandle);
                }
                break;
        }
    }

    /// <summary>Sets a tag's bytes and status code, as the field would, and tells its subscribers.</summary>
    public void SetValue(string name, byte[] value, ushort quality)
    {
        RuntimeTag tag = Tags.Find(t => t.Name == name);
        tag.Value = value;
        tag.Quality = quality;
        Publish(tag, false);
    }

    public void SetStatus(bool online, short priority)
    {
        Online = online;
        Priority = priority;
        IStatusCallback._ON_STATUS_CHANGE_ARGS args;
        args.Online = (byte)(online ? 1 : 0);
        args.Priority = priority;
        ConnectorModule.FireStatusChangeCallback(Callback, &args);
    }

    private void Publish(RuntimeTag tag, bool force)
    {
        List<long> handles = new List<long>();
        lock (subscriptions)
        {
            foreach (KeyValuePair<long, RuntimeTag> entry in subscriptions)
            {
                if (entry.Value == tag)
                {
                    handles.Add(entry.Key);
                }
            }
        }
        foreach (long handle in handles)
        {
            Publish(handle, tag, force);
        }
    }

    private void Publish(long handle, RuntimeTag tag, bool force)
    {
        if (tag == null)
        {
            return;
        }
        IPublisherSubscriberCallback._ON_VALUE_UPDATE_ARGS update;
        update.SubscriptionHandle = handle;
        update.Length = tag.Value.Length;
        update.Changed = 1;
        update.Quality.Error = tag.Quality;
        update.Timestamp = DateTime.UtcNow.ToFileTimeUtc();
        update.Force = (byte)(force ? 1 : 0);
        fixed (byte* buffer = tag.Value)
        {
            update.Buffer = buffer;
            ConnectorModule.FireValueUpdatedCallback(Callback, &update);
        }
    }
}

/// <summary>The I/O server: its devices and the parts of its store path.</summary>
public unsafe class RuntimeServer
{
    public List<RuntimeDevice> Devices = new List<RuntimeDevice>();
    public std.NativeString* StoreRoot, StoreFolder, StoreFileName, StoreExtension;
    public IOServer* Native;

    public RuntimeServer(string storeRoot, string storeFolder, string storeFileName, string storeExtension)
    {
        StoreRoot = NativeRuntime.NewString(storeRoot);
        StoreFolder = NativeRuntime.NewString(storeFolder);
        StoreFileName = NativeRuntime.NewString(storeFileName);
        StoreExtension = NativeRuntime.NewString(storeExtension);
        Native = NativeRuntime.Allocate<IOServer>(this);
    }
}

public static unsafe class NativeRuntime
{
    private static readonly object critical = new object();
    private static readonly Dictionary<short, BlockingCollection<IntPtr>> queues = new Dictionary<short, BlockingCollection<IntPtr>>();

    /// <summary>The server GetIOServer hands out and the alarm device GetAlarmIODevice hands out.</summary>
    public static RuntimeServer Server;
    public static RuntimeDevice AlarmDevice;
    public static int ServerReferences, AlarmDeviceReferences;

    /// <summary>Messages posted to the runtime's transport: cookie, type and a copy of the data.</summary>
    public static readonly BlockingCollection<Tuple<int, short, byte[]>> Posted = new BlockingCollection<Tuple<int, short, byte[]>>();
    /// <summary>Cookies of the transport clients the runtime knows.</summary>
    public static readonly HashSet<int> Clients = new HashSet<int>();

    /// <summary>A block holding a GCHandle to the runtime object behind a native pointer.</summary>
    public static T* Allocate<T>(object target) where T : unmanaged
    {
        IntPtr block = Marshal.AllocHGlobal(IntPtr.Size);
        *(IntPtr*)block = GCHandle.ToIntPtr(GCHandle.Alloc(target));
        return (T*)block;
    }

    public static object Target(void* block)
    {
        return GCHandle.FromIntPtr(*(IntPtr*)block).Target;
    }

    public static std.NativeString* NewString(string text)
    {
        std.NativeString* result = (std.NativeString*)Marshal.AllocHGlobal(sizeof(std.NativeString));
        result->Text = (char*)Marshal.StringToHGlobalUni(text);
        return result;
    }

    /// <summary>Creates a command queue whose reader thread executes each command on its device,
    /// then frees the command and its data.</summary>
    public static short QueCreate()
    {
        BlockingCollection<IntPtr> queue = new BlockingCollection<IntPtr>();
        short handle;
        lock (queues)
        {
            handle = (short)(queues.Count + 1);
            queues[handle] = queue;
        }
        Thread reader = new Thread(() =>
        {
            foreach (IntPtr entry in queue.GetConsumingEnumerable())
            {
                IODevCommand* command = (IODevCommand*)entry;
                ((RuntimeDevice)Target(command->Device)).Execute(command);
                if (command->Data != null)
                {
                    Marshal.FreeHGlobal((IntPtr)command->Data);
                }
                Marshal.FreeHGlobal(entry);
            }
        });
        reader.IsBackground = true;
        reader.Start();
        return handle;
    }

    public static void QueClose(short qHandle)
    {
        lock (queues)
        {
            queues[qHandle].CompleteAdding();
            queues.Remove(qHandle);
        }
    }

    public static void QueWrite(short qHandle, void* pData)
    {
        lock (queues)
        {
            queues[qHandle].Add((IntPtr)pData);
        }
    }

    public static void KerBeginISR()
    {
    }

    public static void KerEndISR()
    {
    }

    public static short EnterCritical()
    {
        Monitor.Enter(critical);
        return 0;
    }

    public static void ExitCritical(short sr)
    {
        Monitor.Exit(critical);
    }

    public static void PlatformTranMessagePost(int cookie, short type, void* data, int length)
    {
        byte[] copy = new byte[Math.Max(length, 0)];
        if (data != null)
        {
            Marshal.Copy((IntPtr)data, copy, 0, copy.Length);
        }
        Posted.Add(Tuple.Create(cookie, type, copy));
    }

    public static void PlatformTranClientRemoved(int cookie)
    {
        lock (Clients)
        {
            Clients.Remove(cookie);
        }
    }

    public static void* memcpy(void* destination, void* source, uint count)
    {
        // The C runtime's memcpy leaves overlapping ranges undefined, while Buffer.MemoryCopy in
        // this stub copies them as if through a temporary buffer.
        Buffer.MemoryCopy(source, destination, count, count);
        return destination;
    }

    public static AlarmIODevice* GetAlarmIODevice()
    {
        Interlocked.Increment(ref AlarmDeviceReferences);
        return (AlarmIODevice*)AlarmDevice.Native;
    }

    public static void ReleaseAlarmIODevice()
    {
        Interlocked.Decrement(ref AlarmDeviceReferences);
    }

    public static IOServer* GetIOServer()
    {
        Interlocked.Increment(ref ServerReferences);
        return Server.Native;
    }

    public static void ReleaseIOServer()
    {
        Interlocked.Decrement(ref ServerReferences);
    }

    public static std.NativeString* GetStoreRoot(IOServer* server) { return ((RuntimeServer)Target(server)).StoreRoot; }
    public static std.NativeString* GetStoreFolder(IOServer* server) { return ((RuntimeServer)Target(server)).StoreFolder; }
    public static std.NativeString* GetStoreFileName(IOServer* server) { return ((RuntimeServer)Target(server)).StoreFileName; }
    public static std.NativeString* GetStoreExtension(IOServer* server) { return ((RuntimeServer)Target(server)).StoreExtension; }

    public static char* GetWideCString(std.NativeString* text)
    {
        return text->Text;
    }
}

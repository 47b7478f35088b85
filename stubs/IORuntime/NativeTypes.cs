// Stand-in for the native structures of the runtime (Torleren32) that the connector plug-in's native
// half is built against: handle slots, connector wrapper blocks, the callback block, device commands,
// callback argument blocks and the opaque server, device and tag definition objects. Compiled into
// the plug-in, as the mixed-mode module holds them. Layouts are the 32-bit ones with each pointer
// widened to the machine's pointer size.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.PelnoVik.IOServerDataSource;

// GC handle slots: each holds one GCHandle as an IntPtr, read and written only by ConnectorModule.
public struct IODeviceHandleSlot { }
public struct DeviceListHandleSlot { }
public struct ReaderLockHandleSlot { }
public struct SessionMapHandleSlot { }
public struct SessionTableHandleSlot { }
public struct ConnectorHandleSlot { }
public struct PortMapHandleSlot { }

// Connector wrapper blocks, read at ConnectorModule's offsets. Size is the block's byte count.
public struct ConnectorWrapper
{
    public static readonly int Size = 28 * IntPtr.Size / 4;
}

public unsafe struct IOServerConnectorWrapper
{
    public static readonly int Size = 74 * IntPtr.Size / 4;
    /// <summary>The runtime's active I/O-server connector, or null.</summary>
    public static IOServerConnectorWrapper* Instance;
}

public unsafe struct AlarmConnectorWrapper
{
    public static readonly int Size = 70 * IntPtr.Size / 4;
    /// <summary>The runtime's active alarm connector, or null.</summary>
    public static AlarmConnectorWrapper* Instance;
}

/// <summary>
/// The callback block a device answers through: the device's interop in the value-update,
/// read/write and status slots (+4, +8, +12 on 32-bit).
/// </summary>
public unsafe struct IOServerCallback
{
    public static IOServerCallback* Create(IODeviceInterop device)
    {
        IOServerCallback* callback = (IOServerCallback*)Marshal.AllocHGlobal(16 * IntPtr.Size / 4);
        for (int slot = 1; slot <= 3; slot++)
        {
            IODeviceHandleSlot* handle = (IODeviceHandleSlot*)((byte*)callback + slot * IntPtr.Size);
            ConnectorModule.SetIODevice(ConnectorModule.AllocIODeviceHandle(handle), device);
        }
        return callback;
    }
}

public enum IODevCommandType
{
    Read,
    Write,
    Subscribe,
    Unsubscribe
}

/// <summary>A command queued to a device; 56 bytes on 32-bit, 64 on 64-bit.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public unsafe struct IODevCommand
{
    public int Reserved0;
    public int Reserved1;
    /// <summary>The device's tag number, -1 for none.</summary>
    public short TagIndex;
    public short Reserved2;
    public IODevCommandType Type;
    public IIODevice* Device;
    public long SubscriptionHandle;
    /// <summary>-1 for none.</summary>
    public long OperationHandle;
    public void* Data;
    public uint DataSize;
    public int Reserved3;
    public int Reserved4;
    public int Reserved5;
}

/// <summary>A device's 16-bit status code in a 4-byte block; 0 is good.</summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct PSIQuality
{
    public ushort Error;
}

public struct IStatusCallback
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _ON_STATUS_CHANGE_ARGS
    {
        public byte Online;
        public short Priority;
    }
}

public struct IAsynchReadWriteCallback
{
    public enum AsynchStatus
    {
        Success,
        Failed
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct _ON_READ_COMPLETED_ARGS
    {
        public long OperationHandle;
        public byte* Buffer;
        public uint Length;
        public PSIQuality Quality;
        public long Timestamp;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _ON_WRITE_COMPLETED_ARGS
    {
        public long OperationHandle;
        public AsynchStatus Status;
        public uint DeviceStatus;
        public byte LogWrite;
    }
}

public struct IPublisherSubscriberCallback
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct _ON_VALUE_UPDATE_ARGS
    {
        public long SubscriptionHandle;
        public byte* Buffer;
        public int Length;
        public byte Changed;
        public PSIQuality Quality;
        public long Timestamp;
        public byte Force;
    }
}

/// <summary>A native device, server or tag definition: a block holding a handle to its runtime object.</summary>
public unsafe struct IIODevice
{
    private RuntimeDevice Device { get { fixed (IIODevice* self = &this) { return (RuntimeDevice)NativeRuntime.Target(self); } } }

    public string GetName() { return Device.Name; }
    public bool GetMemoryMode() { return Device.MemoryMode; }
    public bool GetPersistMode() { return Device.PersistMode; }
    public short GetPriority() { return Device.Priority; }
    public bool IsOnline() { return Device.Online; }
    public IList<string> GetStaticTagNames() { return Device.Tags.ConvertAll(tag => tag.Name); }
    /// <summary>The tag's number on the device, or -1 when it has none of that name.</summary>
    public short GetTagIndex(string name) { return (short)Device.Tags.FindIndex(tag => tag.Name == name); }
    public ITagDefinition* GetTagDefinition(short index) { return Device.Tags[index].Definition; }
    public void Advise(IOServerCallback* callback) { Device.Callback = callback; }
}

public struct AlarmIODevice { }
public struct IOServer { }

/// <summary>A native tag definition: value type, array size and numbered text properties.</summary>
public unsafe struct ITagDefinition
{
    private RuntimeTag Tag { get { fixed (ITagDefinition* self = &this) { return (RuntimeTag)NativeRuntime.Target(self); } } }

    public TypeCode GetValueType() { return Tag.ValueType; }
    public int GetArraySize() { return Tag.ArraySize; }
    public IDictionary<ushort, string> GetProperties() { return Tag.Properties; }
}

public struct QUETBL { }
public struct TCB { }

namespace std
{
    public struct NativeStringBase { }

    /// <summary>A native wide string; Text is NUL-terminated.</summary>
    public unsafe struct NativeString
    {
        public char* Text;
    }
}

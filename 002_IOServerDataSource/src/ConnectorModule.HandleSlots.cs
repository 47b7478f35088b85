/*
 * Lets native structures refer to managed objects through slots that each hold the IntPtr of a
 * GCHandle. Covered are the IO device, device list, reader lock, both session dictionaries,
 * connector and port map, all with the same Alloc, Set, Get and Free helpers. Alloc must come
 * first and creates a handle with a null target, so Get returns null until Set runs. Free releases
 * the handle and zeroes the slot. After that, any Set, Get or Free on the slot passes IntPtr.Zero
 * to GCHandle.FromIntPtr, which throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Torleren.PelnoVik.IOServerDataSource;
using Torleren.Platform.Net.Session;
using Torleren.Platform.PSI;

internal partial class ConnectorModule
{
    /// <summary>
    /// Writes a new handle over whatever the slot held; an earlier handle there is not freed.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe IODeviceHandleSlot* AllocIODeviceHandle(IODeviceHandleSlot* slot)
    {
        *(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return slot;
    }

    /// <summary>
    /// Zeroing after Free stops the slot from keeping an IntPtr to a released handle.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void FreeIODeviceHandle(IODeviceHandleSlot* slot)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Free();
        *(IntPtr*)slot = IntPtr.Zero;
    }

    /// <summary>
    /// GCHandle is a struct copy, but setting Target updates the shared handle entry, so later
    /// reads through the slot see the new device.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe IODeviceHandleSlot* SetIODevice(IODeviceHandleSlot* slot, IODeviceInterop device)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Target = device;
        return slot;
    }

    /// <summary>
    /// The cast returns null while no device has been set.
    /// </summary>
    internal static unsafe IODeviceInterop GetIODevice(IODeviceHandleSlot* slot)
    {
        return (IODeviceInterop)GCHandle.FromIntPtr(*(IntPtr*)slot).Target;
    }

    [DebuggerStepThrough]
    internal static unsafe DeviceListHandleSlot* AllocDeviceListHandle(DeviceListHandleSlot* slot)
    {
        *(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return slot;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeDeviceListHandle(DeviceListHandleSlot* slot)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Free();
        *(IntPtr*)slot = IntPtr.Zero;
    }

    /// <summary>
    /// The list is stored by reference, so changes made by any holder show through GetDeviceList.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe DeviceListHandleSlot* SetDeviceList(DeviceListHandleSlot* slot, List<IODeviceInterop> devices)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Target = devices;
        return slot;
    }

    internal static unsafe List<IODeviceInterop> GetDeviceList(DeviceListHandleSlot* slot)
    {
        return (List<IODeviceInterop>)GCHandle.FromIntPtr(*(IntPtr*)slot).Target;
    }

    [DebuggerStepThrough]
    internal static unsafe ReaderLockHandleSlot* AllocReaderLockHandle(ReaderLockHandleSlot* slot)
    {
        *(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return slot;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeReaderLockHandle(ReaderLockHandleSlot* slot)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Free();
        *(IntPtr*)slot = IntPtr.Zero;
    }

    [DebuggerStepThrough]
    internal static unsafe ReaderLockHandleSlot* SetReaderLock(ReaderLockHandleSlot* slot, ReaderWriterLock readerLock)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Target = readerLock;
        return slot;
    }

    /// <summary>
    /// Every call with the same slot returns the same ReaderWriterLock instance, so callers sharing
    /// a slot share one lock.
    /// </summary>
    internal static unsafe ReaderWriterLock GetReaderLock(ReaderLockHandleSlot* slot)
    {
        return (ReaderWriterLock)GCHandle.FromIntPtr(*(IntPtr*)slot).Target;
    }

    [DebuggerStepThrough]
    internal static unsafe SessionMapHandleSlot* AllocSessionMapHandle(SessionMapHandleSlot* slot)
    {
        *(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return slot;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeSessionMapHandle(SessionMapHandleSlot* slot)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Free();
        *(IntPtr*)slot = IntPtr.Zero;
    }

    /// <summary>
    /// This slot maps ISession to int; the session table slot holds the int-to-ISession direction.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe SessionMapHandleSlot* SetSessionMap(SessionMapHandleSlot* slot, Dictionary<ISession, int> sessionMap)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Target = sessionMap;
        return slot;
    }

    internal static unsafe Dictionary<ISession, int> GetSessionMap(SessionMapHandleSlot* slot)
    {
        return (Dictionary<ISession, int>)GCHandle.FromIntPtr(*(IntPtr*)slot).Target;
    }

    [DebuggerStepThrough]
    internal static unsafe SessionTableHandleSlot* AllocSessionTableHandle(SessionTableHandleSlot* slot)
    {
        *(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return slot;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeSessionTableHandle(SessionTableHandleSlot* slot)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Free();
        *(IntPtr*)slot = IntPtr.Zero;
    }

    [DebuggerStepThrough]
    internal static unsafe SessionTableHandleSlot* SetSessionTable(SessionTableHandleSlot* slot, Dictionary<int, ISession> sessionTable)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Target = sessionTable;
        return slot;
    }

    internal static unsafe Dictionary<int, ISession> GetSessionTable(SessionTableHandleSlot* slot)
    {
        return (Dictionary<int, ISession>)GCHandle.FromIntPtr(*(IntPtr*)slot).Target;
    }

    [DebuggerStepThrough]
    internal static unsafe ConnectorHandleSlot* AllocConnectorHandle(ConnectorHandleSlot* slot)
    {
        *(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return slot;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeConnectorHandle(ConnectorHandleSlot* slot)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Free();
        *(IntPtr*)slot = IntPtr.Zero;
    }

    /// <summary>
    /// The target is typed only as IConnector, and GetConnector casts back to that interface.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ConnectorHandleSlot* SetConnector(ConnectorHandleSlot* slot, IConnector connector)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Target = connector;
        return slot;
    }

    internal static unsafe IConnector GetConnector(ConnectorHandleSlot* slot)
    {
        return (IConnector)GCHandle.FromIntPtr(*(IntPtr*)slot).Target;
    }

    [DebuggerStepThrough]
    internal static unsafe PortMapHandleSlot* AllocPortMapHandle(PortMapHandleSlot* slot)
    {
        *(IntPtr*)slot = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return slot;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreePortMapHandle(PortMapHandleSlot* slot)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Free();
        *(IntPtr*)slot = IntPtr.Zero;
    }

    /// <summary>
    /// The IntPtr values are raw pointers kept as plain numbers; the GC does not track what they
    /// point to.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe PortMapHandleSlot* SetPortMap(PortMapHandleSlot* slot, Dictionary<int, IntPtr> portMap)
    {
        GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)slot);
        handle.Target = portMap;
        return slot;
    }

    internal static unsafe Dictionary<int, IntPtr> GetPortMap(PortMapHandleSlot* slot)
    {
        return (Dictionary<int, IntPtr>)GCHandle.FromIntPtr(*(IntPtr*)slot).Target;
    }
}

/*
 * Unpacks native callback argument blocks by byte offset and forwards the fields to the
 * IODeviceInterop held in a handle slot inside the callback object. Each callback kind reads its
 * own slot, at an offset scaled by pointer size. Fields that follow a pointer-sized field shift by
 * IntPtr.Size.
 */
using System;
using Torleren.PelnoVik.IOServerDataSource;

internal partial class ConnectorModule
{
    /// <summary>
    /// On 32-bit these offsets are 4, 8 and 12 bytes; on 64-bit they are 8, 16 and 24.
    /// </summary>
    private static readonly int ValueUpdateDeviceSlotOffset = 4 * IntPtr.Size / 4;
    private static readonly int ReadWriteDeviceSlotOffset = 8 * IntPtr.Size / 4;
    private static readonly int StatusDeviceSlotOffset = 12 * IntPtr.Size / 4;

    internal static unsafe void FireStatusChangeCallback(IOServerCallback* callback, IStatusCallback._ON_STATUS_CHANGE_ARGS* args)
    {
        byte* raw = (byte*)args;
        // Any nonzero first byte becomes true. The short is read from byte 1, directly after it
        // with no padding.
        GetIODevice((IODeviceHandleSlot*)((byte*)callback + StatusDeviceSlotOffset)).FireStatusChange(*raw != 0, *(short*)(raw + 1));
    }

    internal static unsafe void FireReadCompletedCallback(IOServerCallback* callback, IAsynchReadWriteCallback._ON_READ_COMPLETED_ARGS* args)
    {
        byte* raw = (byte*)args;
        // Fields sit at long 0, pointer 8, uint 8+ptr, quality 12+ptr and long 16+ptr. On 64-bit
        // that is 0, 8, 16, 20 and 24.
        GetIODevice((IODeviceHandleSlot*)((byte*)callback + ReadWriteDeviceSlotOffset)).FireOnReadCompleted(*(long*)raw, *(IntPtr*)(raw + 8), *(uint*)(raw + 8 + IntPtr.Size), *(PSIQuality*)(raw + 12 + IntPtr.Size), *(long*)(raw + 16 + IntPtr.Size));
    }

    internal static unsafe void FireWriteCompletedCallback(IOServerCallback* callback, IAsynchReadWriteCallback._ON_WRITE_COMPLETED_ARGS* args)
    {
        byte* raw = (byte*)args;
        // These offsets do not depend on pointer size: long at 0, int status at 8, uint at 12,
        // flag byte at 16.
        GetIODevice((IODeviceHandleSlot*)((byte*)callback + ReadWriteDeviceSlotOffset)).FireOnWriteCompleted(*(long*)raw, (IAsynchReadWriteCallback.AsynchStatus)(*(int*)(raw + 8)), *(uint*)(raw + 12), *(raw + 16) != 0);
    }

    internal static unsafe void FireValueUpdatedCallback(IOServerCallback* callback, IPublisherSubscriberCallback._ON_VALUE_UPDATE_ARGS* args)
    {
        byte* raw = (byte*)args;
        // Packed layout: 64-bit offsets are 0, 8, 16, 20, 21, 25 and 33. The int at 8+ptr is cut
        // to its low 16 bits, so 0x10005 becomes 5.
        GetIODevice((IODeviceHandleSlot*)((byte*)callback + ValueUpdateDeviceSlotOffset)).FireOnValueUpdated(*(long*)raw, *(IntPtr*)(raw + 8), (ushort)(*(int*)(raw + 8 + IntPtr.Size)), *(raw + 12 + IntPtr.Size) != 0, *(PSIQuality*)(raw + 13 + IntPtr.Size), *(long*)(raw + 17 + IntPtr.Size), *(raw + 25 + IntPtr.Size) != 0);
    }
}

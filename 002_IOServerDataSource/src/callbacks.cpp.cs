using Torleren.PelnoVik.IOServerDataSource;

internal partial class ConnectorModule
{
    /// <summary>
    /// Offsets of the GC handle slots inside IOServerCallback, one slot per callback kind.
    /// </summary>
    private const int ValueUpdateDeviceSlotOffset = 4;
    private const int ReadWriteDeviceSlotOffset = 8;
    private const int StatusDeviceSlotOffset = 12;

    /// <summary>
    /// Args are read at fixed byte offsets: a bool flag at 0 and a short status at 1, packed with
    /// no alignment padding.
    /// </summary>
    internal static unsafe void FireStatusChangeCallback(IOServerCallback* callback, IStatusCallback._ON_STATUS_CHANGE_ARGS* args)
    {
        byte* raw = (byte*)args;
        GetIODevice((IODeviceHandleSlot*)((byte*)callback + StatusDeviceSlotOffset)).FireStatusChange(*raw != 0, *(short*)(raw + 1));
    }

    internal static unsafe void FireReadCompletedCallback(IOServerCallback* callback, IAsynchReadWriteCallback._ON_READ_COMPLETED_ARGS* args)
    {
        byte* raw = (byte*)args;
        GetIODevice((IODeviceHandleSlot*)((byte*)callback + ReadWriteDeviceSlotOffset)).FireOnReadCompleted(*(long*)raw, *(int*)(raw + 8), *(uint*)(raw + 12), *(PSIQuality*)(raw + 16), *(long*)(raw + 20));
    }

    internal static unsafe void FireWriteCompletedCallback(IOServerCallback* callback, IAsynchReadWriteCallback._ON_WRITE_COMPLETED_ARGS* args)
    {
        byte* raw = (byte*)args;
        GetIODevice((IODeviceHandleSlot*)((byte*)callback + ReadWriteDeviceSlotOffset)).FireOnWriteCompleted(*(long*)raw, (IAsynchReadWriteCallback.AsynchStatus)(*(int*)(raw + 8)), *(uint*)(raw + 12), *(raw + 16) != 0);
    }

    /// <summary>
    /// Packed layout: the bool at 16 shifts quality to 17, the long to 21 and the final flag to 29;
    /// change these together.
    /// </summary>
    internal static unsafe void FireValueUpdatedCallback(IOServerCallback* callback, IPublisherSubscriberCallback._ON_VALUE_UPDATE_ARGS* args)
    {
        byte* raw = (byte*)args;
        GetIODevice((IODeviceHandleSlot*)((byte*)callback + ValueUpdateDeviceSlotOffset)).FireOnValueUpdated(*(long*)raw, *(int*)(raw + 8), (ushort)(*(int*)(raw + 12)), *(raw + 16) != 0, *(PSIQuality*)(raw + 17), *(long*)(raw + 21), *(raw + 29) != 0);
    }
}

/*
 * Lets the native runtime and platform sessions talk to each other through the I/O-server
 * connector's wrapper block. Fixed offsets into that block find GC handle slots for the reader
 * lock, the session tables, the connector and the device list, and also hold the command queue
 * handle and the raw native I/O server pointer. For outbound native messages, the session is
 * looked up by cookie under the reader lock, and a TranEncapsulationMessage is sent only when that
 * session is Active. Inbound session messages are copied into unmanaged memory and posted to the
 * runtime with the sender's cookie. Starting initialises the platform connector before registering
 * one datasource per device with its static tags; stopping finalises every device, releases the
 * native server and then stops the connector.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Torleren.PelnoVik.IOServerDataSource;
using Torleren.PelnoVik.PlatformMessages;
using Torleren.Platform.DatasourceDevelopmentKit;
using Torleren.Platform.Logging;
using Torleren.Platform.Net;
using Torleren.Platform.Net.Session;
using Torleren.Platform.PluginFramework;
using Torleren.Platform.PSI;

internal partial class ConnectorModule
{
    /// <summary>
    /// Byte offsets into ConnectorWrapper; they must match the native layout exactly or the handles
    /// read will be wrong.
    /// </summary>
    private static readonly int ReaderLockOffset = 8 * IntPtr.Size / 4;
    /// <summary>
    /// Each offset is written in 32-bit units and scaled by IntPtr.Size / 4, so it doubles on
    /// 64-bit; for example, 20 becomes 40 bytes.
    /// </summary>
    private static readonly int SessionTableOffset = 16 * IntPtr.Size / 4;
    private static readonly int ConnectorOffset = 20 * IntPtr.Size / 4;
    /// <summary>
    /// The command queue handle is a plain short stored in the block, not a GC handle, and
    /// SendDevCommand reads it directly.
    /// </summary>
    private static readonly int CommandQueueOffset = 26 * IntPtr.Size / 4;
    /// <summary>
    /// This slot holds the GC handle to the managed device list; the alarm wrapper uses the same
    /// offset for its single device handle.
    /// </summary>
    private static readonly int IOServerDevicesOffset = 66 * IntPtr.Size / 4;
    /// <summary>
    /// A raw native IOServer pointer rather than a handle; StopIOServerConnector sets it to null
    /// after releasing the server.
    /// </summary>
    private static readonly int IOServerOffset = 70 * IntPtr.Size / 4;

    /// <summary>
    /// IODevCommand is 56 bytes; the data pointer is at 36 and its byte count at 40 (on 32-bit).
    /// </summary>
    private static readonly int DevCommandSize = 48 + 2 * IntPtr.Size;
    /// <summary>
    /// On 64-bit, DevCommandSize is 48 + 16 = 64, the data pointer sits at 32 + 8 = 40 and its size
    /// at 48; the 56, 36 and 40 figures hold only when IntPtr.Size is 4.
    /// </summary>
    private static readonly int CommandDataOffset = 32 + IntPtr.Size;
    /// <summary>
    /// CreateDevCommand zeroes four ints starting here, and they end exactly at DevCommandSize: 32
    /// + 2p + 16 = 48 + 2p.
    /// </summary>
    private static readonly int CommandDataSizeOffset = 32 + 2 * IntPtr.Size;

    /// <summary>
    /// Milliseconds; if the lock is not taken in time AcquireReaderLock throws, and callers log
    /// this and report failure.
    /// </summary>
    private const int ReaderLockTimeout = 5000;
    /// <summary>
    /// Also the failure code returned when startup throws for any reason other than a socket error.
    /// </summary>
    private const short ConnectorNotStarted = 256;
    /// <summary>
    /// Subtracted from socket error codes to form the start return code.
    /// </summary>
    private const int SocketErrorBase = 8720;

    /// <summary>
    /// Only sessions in this state are treated as connected for sends and status checks.
    /// </summary>
    private const SessionStates ConnectedSessionState = SessionStates.Active;
    private const Category ConnectorLogCategory = (Category)2;
    private const Category IOServerLogCategory = (Category)19;

    /// <summary>
    /// The runtime entry points below are split: the extern ones have no managed body, while the
    /// bodied ones forward to NativeRuntime.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe short QueCreate(sbyte* pName, short maxEntries);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern byte KerSuspendEx(short handle);

    /// <summary>
    /// KerBeginISR and KerEndISR are called as a pair around the queue write in SendDevCommand.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static void KerBeginISR() => NativeRuntime.KerBeginISR();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe void QueWrite(short qHandle, void* pData) => NativeRuntime.QueWrite(qHandle, pData);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void QueZap(short qHandle);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint KerRawTime();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static void ExitCritical(short sr) => NativeRuntime.ExitCritical(sr);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe void PlatformTranMessagePost(int cookie, short type, void* data, int length) => NativeRuntime.PlatformTranMessagePost(cookie, type, data, length);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static short EnterCritical() => NativeRuntime.EnterCritical();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern byte _KerPause();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe QUETBL* GetQueBase();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void QueClose(short qHandle);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint ElapsedTime(uint time);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int PlatformTranClientAdded(sbyte* clientName, sbyte* localMachineName, ClusterServiceType eClusterServiceType);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static void PlatformTranClientRemoved(int cookie) => NativeRuntime.PlatformTranClientRemoved(cookie);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe TCB* _KerHndToPtr(short handle);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void KerSleepEx(uint time);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* QueRead(short qHandle);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern byte PlatformTranClientHasWritePermissions(int cookie);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static void KerEndISR() => NativeRuntime.KerEndISR();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void KerResume(short handle);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void KerKill(short handle);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe TCB* KerGetCurrTask();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe void* memcpy(void* destination, void* source, uint count) => NativeRuntime.memcpy(destination, source, count);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe AlarmIODevice* CreateAlarmIODevice();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe AlarmIODevice* GetAlarmIODevice() => NativeRuntime.GetAlarmIODevice();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static void ReleaseAlarmIODevice() => NativeRuntime.ReleaseAlarmIODevice();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.NativeStringBase* GetAlarmIODeviceName(AlarmIODevice* device, std.NativeStringBase* result);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.NativeStringBase* GetAlarmIODeviceDescription(AlarmIODevice* device, std.NativeStringBase* result);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe char* GetWideCString(std.NativeString* text) => NativeRuntime.GetWideCString(text);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe IOServer* GetIOServer();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static void ReleaseIOServer() => NativeRuntime.ReleaseIOServer();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint GetIOServerDeviceCount(IOServer* server);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe IIODevice* GetIOServerDevice(IOServer* server, uint index);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe std.NativeString* GetStoreExtension(IOServer* server) => NativeRuntime.GetStoreExtension(server);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe std.NativeString* GetStoreFileName(IOServer* server) => NativeRuntime.GetStoreFileName(server);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe std.NativeString* GetStoreRoot(IOServer* server) => NativeRuntime.GetStoreRoot(server);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe std.NativeString* GetStoreFolder(IOServer* server) => NativeRuntime.GetStoreFolder(server);

    /// <summary>
    /// Wrapped in ISR and critical section markers so the native command queue is written
    /// atomically with respect to the dispatcher.
    /// </summary>
    internal static unsafe void SendDevCommand(ConnectorWrapper* toConnect, IODevCommand* pIOCommand)
    {
        // Requires a lock to communicating with the comm dispatcher.

        KerBeginISR();

        // EnterCritical returns a saved state, and that same value must be handed back to
        // ExitCritical.
        short sr = EnterCritical();

        // The queue takes the raw pointer; the command must stay allocated until the reader of the
        // queue has finished with it.
        QueWrite(*(short*)((byte*)toConnect + CommandQueueOffset), pIOCommand);

        // The markers are undone in the reverse order from how they were entered: the critical
        // section first, then the ISR marker.
        ExitCritical(sr);
        KerEndISR();
    }

    /// <summary>
    /// The result is marshalled as a one-byte bool; the I/O-server and alarm callbacks turn it into
    /// 1 or 0.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SendTranMessageToSession(ConnectorWrapper* toConnect, int cookie, short type, void* data, int length)
    {
        bool sent = false;
        try
        {
            ISession session = null;
            // Only the table lookup runs under the reader lock; the send happens after release so
            // a slow send cannot block writers.
            GetReaderLock((ReaderLockHandleSlot*)((byte*)toConnect + ReaderLockOffset)).AcquireReaderLock(ReaderLockTimeout);
            try
            {
                SessionTableHandleSlot* sessions = (SessionTableHandleSlot*)((byte*)toConnect + SessionTableOffset);
                // ContainsKey and the indexer both run under the same reader lock, so
                // OnSessionClosed, which removes entries under the writer lock, cannot remove the
                // entry between these two calls.
                if (GetSessionTable(sessions).ContainsKey(cookie))
                {
                    session = GetSessionTable(sessions)[cookie];
                }
            }
            finally
            {
                GetReaderLock((ReaderLockHandleSlot*)((byte*)toConnect + ReaderLockOffset)).ReleaseReaderLock();
            }
            // A session that exists but is not Active is handled like an unknown cookie: nothing
            // is sent and false is returned.
            if (session != null && session.State == ConnectedSessionState)
            {
                TranEncapsulationMessage message = new TranEncapsulationMessage();
                message.Type = type;
                // A zero or negative length sends null data, and the payload is not read.
                if (length > 0)
                {
                    // The payload is copied into a managed array, so the native buffer only needs
                    // to stay valid during this call; for example, a length of 40000 copies 40000
                    // bytes, but Length becomes 40000 - 65536 = -25536.
                    message.Data = new byte[length];
                    Marshal.Copy(new IntPtr(data), message.Data, 0, length);
                }
                else
                {
                    message.Data = null;
                }
                // Length is narrowed to short; values above 32767 would wrap.
                message.Length = (short)length;
                // If Send returns false, sent stays false and nothing is logged.
                if (session.Send(message))
                {
                    sent = true;
                }
            }
        }
        catch (Exception e)
        {
            // A reader-lock timeout, a copy failure or a send exception all end here, and the
            // caller gets false.
            Logger.Write(e, TraceEventType.Critical, ConnectorLogCategory);
            sent = false;
        }
        return sent;
    }

    /// <summary>
    /// Does the same cookie lookup as SendTranMessageToSession but sends nothing; it returns true
    /// only for an Active session.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsSessionConnected(ConnectorWrapper* toConnect, int cookie)
    {
        bool connected = false;
        try
        {
            ISession session = null;
            // If the lock is not taken within ReaderLockTimeout, the exception is logged in the
            // catch below and the cookie reports as not connected.
            GetReaderLock((ReaderLockHandleSlot*)((byte*)toConnect + ReaderLockOffset)).AcquireReaderLock(ReaderLockTimeout);
            try
            {
                SessionTableHandleSlot* sessions = (SessionTableHandleSlot*)((byte*)toConnect + SessionTableOffset);
                if (GetSessionTable(sessions).ContainsKey(cookie))
                {
                    session = GetSessionTable(sessions)[cookie];
                }
            }
            finally
            {
                GetReaderLock((ReaderLockHandleSlot*)((byte*)toConnect + ReaderLockOffset)).ReleaseReaderLock();
            }
            if (session != null && session.State == ConnectedSessionState)
            {
                connected = true;
            }
        }
        catch (Exception e)
        {
            Logger.Write(e, TraceEventType.Critical, ConnectorLogCategory);
            connected = false;
        }
        return connected;
    }

    /// <summary>
    /// Copies the payload into unmanaged memory for the native post and frees it afterwards; only
    /// TranEncapsulationMessage is forwarded.
    /// </summary>
    internal static unsafe void OnSessionMessage(ConnectorWrapper* toConnect, object sender, SessionEventArgs e)
    {
        try
        {
            // Messages of any other type are dropped without logging.
            TranEncapsulationMessage message = e.Message as TranEncapsulationMessage;
            if (message != null)
            {
                // A sender missing from the session map gets cookie 0, and the message is still
                // posted under that cookie.
                int cookie = GetSessionCookie(toConnect, sender);
                IntPtr buffer = IntPtr.Zero;
                void* data = null;
                // Length, not Data.Length, sets how many bytes are allocated and copied; a zero or
                // negative Length leaves data null, and no buffer is allocated.
                if (message.Length > 0)
                {
                    buffer = Marshal.AllocHGlobal(message.Length);
                    Marshal.Copy(message.Data, 0, buffer, message.Length);
                    data = buffer.ToPointer();
                }
                try
                {
                    // The buffer is freed as soon as this returns, so the native side must copy
                    // data and not keep the pointer.
                    PlatformTranMessagePost(cookie, message.Type, data, message.Length);
                }
                finally
                {
                    // The buffer is checked before freeing because a message with no payload never
                    // allocated one.
                    if (buffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so an exception does not propagate out of the
            // session's event handler.
            Logger.Write(ex, TraceEventType.Critical, ConnectorLogCategory);
        }
    }

    /// <summary>
    /// Passes the call to the platform connector found through the wrapper's connector handle slot.
    /// </summary>
    internal static unsafe void RegisterDatasource(ConnectorWrapper* toConnect, string name, short priority, IDatasource datasource)
    {
        GetConnector((ConnectorHandleSlot*)((byte*)toConnect + ConnectorOffset)).RegisterDatasource(name, priority, datasource);
    }

    /// <summary>
    /// Allocates with AllocHGlobal and fills defaults: -1 at 8 and 28, the device pointer at 16, a
    /// null data pointer with size 0.
    /// </summary>
    internal static unsafe IODevCommand* CreateDevCommand(ConnectorWrapper* toConnect, IODevCommandType commandType, IIODevice* pIODevice)
    {
        // The block comes from AllocHGlobal, so it has to be released with Marshal.FreeHGlobal.
        IODevCommand* pIOCommand = (IODevCommand*)Marshal.AllocHGlobal(DevCommandSize).ToPointer();
        // Fields are written at raw offsets; the two longs after the device pointer are at 16 + p
        // and 24 + p, which on 64-bit gives 24 and 32, directly before the data pointer at 40.
        byte* raw = (byte*)pIOCommand;
        *(int*)raw = 0;
        *(int*)(raw + 4) = 0;
        *(short*)(raw + 8) = -1;
        *(short*)(raw + 10) = 0;
        *(int*)(raw + 12) = (int)commandType;
        *(IIODevice**)(raw + 16) = pIODevice;
        *(long*)(raw + 16 + IntPtr.Size) = 0L;
        *(long*)(raw + 24 + IntPtr.Size) = -1L;
        *(void**)(raw + CommandDataOffset) = null;
        *(int*)(raw + CommandDataSizeOffset) = 0;
        *(int*)(raw + CommandDataSizeOffset + 4) = 0;
        *(int*)(raw + CommandDataSizeOffset + 8) = 0;
        *(int*)(raw + CommandDataSizeOffset + 12) = 0;
        return pIOCommand;
    }

    /// <summary>
    /// Makes a deep copy; a non-zero data size gives the copy its own buffer, so each command is
    /// freed on its own.
    /// </summary>
    internal static unsafe IODevCommand* CloneDevCommand(ConnectorWrapper* toConnect, IODevCommand* pIOCommand)
    {
        // The copy gets its own AllocHGlobal block of the same size, independent of the source
        // block.
        IODevCommand* copy = (IODevCommand*)Marshal.AllocHGlobal(DevCommandSize).ToPointer();
        memcpy(copy, pIOCommand, (uint)DevCommandSize);
        // When the size is zero, the copy keeps whatever data pointer the source had, and
        // CreateDevCommand sets that pointer to null.
        uint dataSize = *(uint*)((byte*)copy + CommandDataSizeOffset);
        if (dataSize != 0u)
        {
            void* data = Marshal.AllocHGlobal((int)dataSize).ToPointer();
            *(void**)((byte*)copy + CommandDataOffset) = data;
            // Copies from the source's buffer; the pointer memcpy'd above was replaced on the
            // line above.
            memcpy(data, *(void**)((byte*)pIOCommand + CommandDataOffset), dataSize);
        }
        return copy;
    }

    /// <summary>
    /// StartIOServerConnector calls this only after RegisterDatasource for the same datasource.
    /// </summary>
    internal static unsafe void UpdateStaticTags(ConnectorWrapper* toConnect, IDatasource datasource, System.Collections.Generic.IList<string> tagNames)
    {
        // Passes the tag names to the connector held in the wrapper's connector handle slot.
        GetConnector((ConnectorHandleSlot*)((byte*)toConnect + ConnectorOffset)).UpdateStaticTags(datasource, tagNames);
    }

    /// <summary>
    /// Native-facing callback that runs SendTranMessageToSession on the current I/O-server wrapper
    /// instance and returns 1 for a send and 0 otherwise.
    /// </summary>
    internal static unsafe byte IOServerConnectorSendPlatformTranMessage(int cookie, short type, void* data, int length)
    {
        if (!SendTranMessageToSession((ConnectorWrapper*)GetIOServerConnector(), cookie, type, data, length))
        {
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// Native-facing status check against the current I/O-server wrapper instance: 1 for an Active
    /// session, 0 for anything else.
    /// </summary>
    internal static unsafe byte IOServerConnectorIsPlatformTranConnected(int cookie)
    {
        if (!IsSessionConnected((ConnectorWrapper*)GetIOServerConnector(), cookie))
        {
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// Returns the raw pointer stored in the block, which is null once StopIOServerConnector has
    /// run.
    /// </summary>
    internal static unsafe IOServer* GetIOServerFromConnector(IOServerConnectorWrapper* toConnect)
    {
        return *(IOServer**)((byte*)toConnect + IOServerOffset);
    }

    internal static unsafe ClusterServiceType GetIOServerConnectorServiceType(IOServerConnectorWrapper* toConnect)
    {
        // The I/O server connector is always client only, unlike the alarm connector.
        return ClusterServiceType.ClientOnly;
    }

    /// <summary>
    /// Every device in the list becomes a datasource; if one throws, the rest are skipped and
    /// ConnectorNotStarted or a socket code is returned.
    /// </summary>
    internal static unsafe short StartIOServerConnector(IOServerConnectorWrapper* toConnect)
    {
        // iRC starts as ConnectorNotStarted, and StartConnector's 0 replaces it only if
        // InitialiseService returns normally.
        short iRC = ConnectorNotStarted;
        try
        {
            // If InitialiseService throws here, the loop never runs and no device is registered.
            iRC = StartConnector((ConnectorWrapper*)toConnect);
            DeviceListHandleSlot* devices = (DeviceListHandleSlot*)((byte*)toConnect + IOServerDevicesOffset);
            // The device list is fetched from its handle slot again on each pass, both for Count
            // and for the element.
            for (int index = 0; index < GetDeviceList(devices).Count; index++)
            {
                IODeviceInterop ioDevice = GetDeviceList(devices)[index];
                // Each device gets its own datasource named after it, with the exists checker and
                // the resolver both added at 1, as in the alarm path.
                IODatasource datasource = new IODatasource(ioDevice, ioDevice.GetName());
                datasource.MemoryMode = ioDevice.GetMemoryMode();
                datasource.PersistMode = ioDevice.GetPersistMode();
                datasource.AddTagExistsChecker(ioDevice, 1);
                datasource.AddTagResolver(ioDevice, 1);
                // Only persisted devices get a store, at Root\Folder\File.Ext\DeviceName, for
                // example C:\Data\IO\store.bin\Dev1.
                if (datasource.PersistMode)
                {
                    // The native server pointer is read only when a store path is needed, and the
                    // path is built from its four store strings.
                    IOServer* server = *(IOServer**)((byte*)toConnect + IOServerOffset);
                    object[] pathParts = new object[5];
                    pathParts[0] = new string(GetWideCString(GetStoreRoot(server)));
                    pathParts[1] = new string(GetWideCString(GetStoreFolder(server)));
                    pathParts[2] = new string(GetWideCString(GetStoreFileName(server)));
                    pathParts[3] = new string(GetWideCString(GetStoreExtension(server)));
                    pathParts[4] = ioDevice.GetName();
                    string storePath = string.Format("{0}\\{1}\\{2}.{3}\\{4}", pathParts);
                    // The storer is attached before registration, so the connector receives a
                    // datasource that already has its store.
                    datasource.TagValueStorer = new BinaryTagValueStorer(storePath);
                }
                RegisterDatasource((ConnectorWrapper*)toConnect, ioDevice.GetName(), ioDevice.GetPriority(), datasource);
                // Static tags are pushed after registration, since the connector must already know
                // the datasource.
                UpdateStaticTags((ConnectorWrapper*)toConnect, datasource, ioDevice.GetStaticTagNames());
            }
        }
        catch (ServiceInitialisationException e)
        {
            // Unlike the alarm path, this logs the failure and resets iRC before looking for a
            // socket error code.
            Logger.Write(e, TraceEventType.Critical, IOServerLogCategory);
            // iRC may already be 0 from StartConnector if a later step threw, so it is reset
            // before the socket check.
            iRC = ConnectorNotStarted;
            Exception inner = e.InnerException;
            if (inner != null)
            {
                Exception cause = inner.InnerException;
                if (cause != null)
                {
                    SocketException socketError = cause as SocketException;
                    if (socketError != null && socketError.ErrorCode != 0)
                    {
                        // For example, ErrorCode 10060 gives 10060 - 8720 = 1340.
                        iRC = (short)(socketError.ErrorCode - SocketErrorBase);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any other failure, such as one from a device interop call, is logged under the
            // I/O-server category and gives ConnectorNotStarted.
            Logger.Write(e, TraceEventType.Critical, IOServerLogCategory);
            iRC = ConnectorNotStarted;
        }
        return iRC;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StopIOServerConnector(IOServerConnectorWrapper* toDisconnect)
    {
        // Every device is finalised before the native server is released, and the stored pointer
        // is cleared so it is not reused.
        DeviceListHandleSlot* devices = (DeviceListHandleSlot*)((byte*)toDisconnect + IOServerDevicesOffset);
        // The device list is walked in order, and FinaliseService is called on each device while
        // the native server still exists.
        for (int index = 0; index < GetDeviceList(devices).Count; index++)
        {
            GetDeviceList(devices)[index].FinaliseService();
        }
        // The native server is released before the connector stops, so a failure in StopConnector
        // does not bring the server back.
        ReleaseIOServer();
        *(IOServer**)((byte*)toDisconnect + IOServerOffset) = null;
        // Returns StopConnector's result, which is false if FinaliseService threw, even though the
        // devices and the server are already released.
        return StopConnector((ConnectorWrapper*)toDisconnect);
    }

    /// <summary>
    /// Looks up the current instance on each event; if it is null, the message is dropped.
    /// </summary>
    internal static unsafe void OnIOServerMessageReceived(object sender, SessionEventArgs e)
    {
        IOServerConnectorWrapper* toConnect = GetIOServerConnector();
        if (toConnect != null)
        {
            OnSessionMessage((ConnectorWrapper*)toConnect, sender, e);
        }
    }

    /// <summary>
    /// A closed session is routed to OnSessionClosed, which removes it from both tables and tells
    /// the runtime that the client has gone.
    /// </summary>
    internal static unsafe void OnIOServerSessionClosed(object sender, SessionEventArgs e)
    {
        IOServerConnectorWrapper* toConnect = GetIOServerConnector();
        if (toConnect != null)
        {
            OnSessionClosed((ConnectorWrapper*)toConnect, sender, e);
        }
    }

    /// <summary>
    /// toConnect is not captured; the returned delegate looks up the current instance each time it
    /// is called.
    /// </summary>
    internal static unsafe EventHandler<SessionEventArgs> CreateIOServerMessageHandler(IOServerConnectorWrapper* toConnect)
    {
        return new EventHandler<SessionEventArgs>(OnIOServerMessageReceived);
    }

    /// <summary>
    /// Like the message handler, this close handler ignores its argument and always targets the
    /// current I/O-server instance.
    /// </summary>
    internal static unsafe EventHandler<SessionEventArgs> CreateIOServerCloseHandler(IOServerConnectorWrapper* toConnect)
    {
        return new EventHandler<SessionEventArgs>(OnIOServerSessionClosed);
    }
}

/*
 * Adapts the alarm connector wrapper returned by GetAlarmConnector to the shared connector
 * routines. Send and connectivity checks give native callers a 1 or 0 byte. Start brings the
 * connector up, wraps the alarm IO device and registers it as a datasource. Stop finalises that
 * same device through the handle slot inside the wrapper. StartAlarmConnector must fill that slot
 * before StopAlarmConnector reads it, and the session event handlers look up the current alarm
 * connector at each event.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Torleren.PelnoVik.IOServerDataSource;
using Torleren.Platform.DatasourceDevelopmentKit;
using Torleren.Platform.Net;
using Torleren.Platform.PluginFramework;

internal partial class ConnectorModule
{
    /// <summary>
    /// Byte offset of the device handle slot inside the alarm wrapper, scaled by pointer size: 66
    /// on 32-bit and 132 on 64-bit. The multiply happens before the divide, so nothing is
    /// truncated.
    /// </summary>
    private static readonly int AlarmDeviceSlotOffset = 66 * IntPtr.Size / 4;

    /// <summary>
    /// Turns the bool from SendTranMessageToSession into a byte: 1 for success, 0 otherwise.
    /// </summary>
    internal static unsafe byte AlarmConnectorSendPlatformTranMessage(int cookie, short type, void* data, int length)
    {
        if (!SendTranMessageToSession((ConnectorWrapper*)GetAlarmConnector(), cookie, type, data, length))
        {
            return 0;
        }
        return 1;
    }

    internal static unsafe byte AlarmConnectorIsPlatformTranConnected(int cookie)
    {
        if (!IsSessionConnected((ConnectorWrapper*)GetAlarmConnector(), cookie))
        {
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// The wrapper argument is not read, so every alarm connector reports ReadWriteServer.
    /// </summary>
    internal static unsafe ClusterServiceType GetAlarmConnectorServiceType(AlarmConnectorWrapper* toConnect)
    {
        return ClusterServiceType.ReadWriteServer;
    }

    /// <summary>
    /// Returns the StartConnector result, ConnectorNotStarted if it or the device's registration
    /// throws, or a socket-derived code when a nested SocketException is found.
    /// </summary>
    internal static unsafe short StartAlarmConnector(AlarmConnectorWrapper* toConnect)
    {
        // If StartConnector returns and a later step throws a ServiceInitialisationException
        // without a socket cause, iRC keeps StartConnector's result. Any other exception resets it
        // to ConnectorNotStarted.
        short iRC = ConnectorNotStarted;
        try
        {
            iRC = StartConnector((ConnectorWrapper*)toConnect);
            IODeviceInterop ioDevice = new IODeviceInterop((IIODevice*)GetAlarmIODevice(), (ConnectorWrapper*)toConnect);
            // The slot must already hold a GCHandle from AllocIODeviceHandle, because SetIODevice
            // only replaces that handle's target. StopAlarmConnector later reads the device back
            // from here.
            SetIODevice((IODeviceHandleSlot*)((byte*)toConnect + AlarmDeviceSlotOffset), ioDevice);
            IODatasource datasource = new IODatasource(ioDevice, ioDevice.GetName());
            datasource.MemoryMode = ioDevice.GetMemoryMode();
            datasource.PersistMode = ioDevice.GetPersistMode();
            // Both the tag-exists checker and the tag resolver are added with the same argument 1.
            datasource.AddTagExistsChecker(ioDevice, 1);
            datasource.AddTagResolver(ioDevice, 1);
            RegisterDatasource((ConnectorWrapper*)toConnect, ioDevice.GetName(), ioDevice.GetPriority(), datasource);
        }
        catch (ServiceInitialisationException e)
        {
            // Only a SocketException exactly two InnerException levels down with a nonzero
            // ErrorCode changes iRC. The code is ErrorCode minus SocketErrorBase, cast to short
            // without overflow checking, so a difference outside the short range wraps.
            Exception inner = e.InnerException;
            if (inner != null)
            {
                Exception cause = inner.InnerException;
                if (cause != null)
                {
                    SocketException socketError = cause as SocketException;
                    if (socketError != null && socketError.ErrorCode != 0)
                    {
                        iRC = (short)(socketError.ErrorCode - SocketErrorBase);
                    }
                }
            }
        }
        catch (Exception)
        {
            iRC = ConnectorNotStarted;
        }
        return iRC;
    }

    /// <summary>
    /// The bool is marshalled as a single byte for the native caller.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StopAlarmConnector(AlarmConnectorWrapper* toDisconnect)
    {
        // The device is finalised first, then the alarm device is released, then the connector is
        // stopped. The slot target must have been set by StartAlarmConnector, otherwise
        // GetIODevice yields null.
        GetIODevice((IODeviceHandleSlot*)((byte*)toDisconnect + AlarmDeviceSlotOffset)).FinaliseService();
        ReleaseAlarmIODevice();
        return StopConnector((ConnectorWrapper*)toDisconnect);
    }

    internal static unsafe void OnAlarmMessageReceived(object sender, SessionEventArgs e)
    {
        // The connector is fetched when the event fires, not captured earlier, and the event is
        // dropped while it is null.
        AlarmConnectorWrapper* toConnect = GetAlarmConnector();
        if (toConnect != null)
        {
            OnSessionMessage((ConnectorWrapper*)toConnect, sender, e);
        }
    }

    internal static unsafe void OnAlarmSessionClosed(object sender, SessionEventArgs e)
    {
        AlarmConnectorWrapper* toConnect = GetAlarmConnector();
        if (toConnect != null)
        {
            OnSessionClosed((ConnectorWrapper*)toConnect, sender, e);
        }
    }

    /// <summary>
    /// The wrapper argument is unused. Both factories return delegates to static methods that
    /// resolve the connector themselves.
    /// </summary>
    internal static unsafe EventHandler<SessionEventArgs> CreateAlarmMessageHandler(AlarmConnectorWrapper* toConnect)
    {
        return new EventHandler<SessionEventArgs>(OnAlarmMessageReceived);
    }

    internal static unsafe EventHandler<SessionEventArgs> CreateAlarmCloseHandler(AlarmConnectorWrapper* toConnect)
    {
        return new EventHandler<SessionEventArgs>(OnAlarmSessionClosed);
    }
}

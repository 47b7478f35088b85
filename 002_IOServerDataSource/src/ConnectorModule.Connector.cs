using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Torleren.Platform.Logging;
using Torleren.Platform.Net;
using Torleren.Platform.Net.Session;

internal partial class ConnectorModule
{
    /// <summary>
    /// Byte offset of the session map slot (session to cookie) inside ConnectorWrapper.
    /// </summary>
    private static readonly int SessionMapOffset = 12 * IntPtr.Size / 4;

    /// <summary>
    /// Starts the platform connector held in the wrapper and returns 0; a connector that cannot
    /// start throws ServiceInitialisationException to the caller.
    /// </summary>
    internal static unsafe short StartConnector(ConnectorWrapper* toConnect)
    {
        GetConnector((ConnectorHandleSlot*)((byte*)toConnect + ConnectorOffset)).InitialiseService();
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool StopConnector(ConnectorWrapper* toDisconnect)
    {
        try
        {
            GetConnector((ConnectorHandleSlot*)((byte*)toDisconnect + ConnectorOffset)).FinaliseService();
            return true;
        }
        catch (Exception e)
        {
            Logger.Write(e, TraceEventType.Critical, ConnectorLogCategory);
            return false;
        }
    }

    internal static unsafe IOServerConnectorWrapper* GetIOServerConnector()
    {
        return IOServerConnectorWrapper.Instance;
    }

    internal static unsafe AlarmConnectorWrapper* GetAlarmConnector()
    {
        return AlarmConnectorWrapper.Instance;
    }

    /// <summary>
    /// The cookie the session was given when it joined, or 0 for a session the wrapper does not know.
    /// </summary>
    internal static unsafe int GetSessionCookie(ConnectorWrapper* toConnect, object sender)
    {
        int cookie = 0;
        GetReaderLock((ReaderLockHandleSlot*)((byte*)toConnect + ReaderLockOffset)).AcquireReaderLock(ReaderLockTimeout);
        try
        {
            GetSessionMap((SessionMapHandleSlot*)((byte*)toConnect + SessionMapOffset)).TryGetValue((ISession)sender, out cookie);
        }
        finally
        {
            GetReaderLock((ReaderLockHandleSlot*)((byte*)toConnect + ReaderLockOffset)).ReleaseReaderLock();
        }
        return cookie;
    }

    /// <summary>
    /// Drops the closed session from both tables under the writer lock and tells the runtime that its
    /// client has gone.
    /// </summary>
    internal static unsafe void OnSessionClosed(ConnectorWrapper* toConnect, object sender, SessionEventArgs e)
    {
        try
        {
            int cookie = GetSessionCookie(toConnect, sender);
            bool known;
            GetReaderLock((ReaderLockHandleSlot*)((byte*)toConnect + ReaderLockOffset)).AcquireWriterLock(ReaderLockTimeout);
            try
            {
                known = GetSessionMap((SessionMapHandleSlot*)((byte*)toConnect + SessionMapOffset)).Remove((ISession)sender);
                if (known)
                {
                    GetSessionTable((SessionTableHandleSlot*)((byte*)toConnect + SessionTableOffset)).Remove(cookie);
                }
            }
            finally
            {
                GetReaderLock((ReaderLockHandleSlot*)((byte*)toConnect + ReaderLockOffset)).ReleaseWriterLock();
            }
            if (known)
            {
                PlatformTranClientRemoved(cookie);
            }
        }
        catch (Exception ex)
        {
            Logger.Write(ex, TraceEventType.Critical, ConnectorLogCategory);
        }
    }
}

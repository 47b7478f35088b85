using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.Platform.PSI;
using Torleren.Platform.Collections.Generic;
using Torleren.Platform.Threading;
using Torleren.Platform.Net.Session;

// Value types as the CSA caller sees them
internal enum CSAValueType
{
    ValueNone,
    ValueInt,
    ValueUint,
    ValueFloat,
    ValueString
}

internal enum SubGetTagMode
{
    SubGetTagLocalEffective,
    SubGetTagOrigin,
    SubGetTagClusterAndName
}

// Events an EventBuffer reports
internal enum SubsEvent
{
    S_PROPERTIES,
    S_LICENSING
}

internal struct CSAQuality
{
    public int generic;
    public int specific;
}

// The module's native half: gateway allocation, the CSAToPSI block, the message window and the C runtime.
internal unsafe partial class CSAModule
{
    // A native CSA callback: the caller's instance pointer and the subscription or value handle.
    internal delegate void CSACallBack(void* pInst, int handle);

    internal static CSA.ICSA* __ICSAGateway;

    // Set by the product's licence check, which is not part of this module.
    internal static bool m_licensed;

    // The module's message window and the queue of finished async operations.
    internal static ConcurrentQueue<IntPtr> hWindow;
    internal static ConcurrentQueue<IntPtr> __asyncHandles;

    private static readonly int[] __CSAToPSISlots = { 8, 12, 16, 28, 36, 64 };

    internal static CSA.CSAToPSI* __CSAAllocate()
    {
        hWindow = new ConcurrentQueue<IntPtr>();
        __asyncHandles = new ConcurrentQueue<IntPtr>();
        return __CSAToPSI_CONSTRUCT((CSA.CSAToPSI*)@new(68u));
    }

    // Sets up the tables, the cookie lock and map; the cluster manager slot is filled by the host
    internal static CSA.CSAToPSI* __CSAToPSI_CONSTRUCT(CSA.CSAToPSI* __inst)
    {
        foreach (int slot in __CSAToPSISlots)
            __RootAlloc((byte*)__inst + slot);
        __RootSet((byte*)__inst + 8, new TableInt<TagValue>());
        __RootSet((byte*)__inst + 12, new TableInt<CSA.CSASubscription>());
        __RootSet((byte*)__inst + 16, new TableInt<ITag>());
        __RootSet((byte*)__inst + 28, new System.Threading.ReaderWriterLock());
        __RootSet((byte*)__inst + 36, new Dictionary<int, ISession>());
        return __inst;
    }

    // A connector session's cookie, by which the caller names it to the comms-rack functions
    internal static int __SessionCookie(ISession session)
    {
        return session.GetHashCode();
    }

    internal static void __addToCookiesWithoutClientsCookies(CSA.CSAToPSI* t, ICluster ic)
    {
        __updateCookiesWithoutClients(t, ic, true);
    }

    internal static void __removeFromCookiesWithoutClientsCookies(CSA.CSAToPSI* t, ICluster ic)
    {
        __updateCookiesWithoutClients(t, ic, false);
    }

    // Adds or removes the cluster's connector sessions in the cookie map, under the writer lock
    private static void __updateCookiesWithoutClients(CSA.CSAToPSI* t, ICluster ic, bool add)
    {
        __NoClientMonitor(t).AcquireWriterLock(5000);
        try
        {
            foreach (string connector in ic.ConnectorSessions)
            {
                ISession session = ic.GetConnectorSession(connector);
                if (session == null)
                    continue;
                if (add)
                    __CookiesWithoutClients(t)[__SessionCookie(session)] = session;
                else
                    __CookiesWithoutClients(t).Remove(__SessionCookie(session));
            }
        }
        finally
        {
            __NoClientMonitor(t).ReleaseWriterLock();
        }
    }

    // Good quality gives 0, Bad 423, Uncertain 424 and any other 256
    internal static short __TransformQuality(TagValue val)
    {
        switch (val.Quality.GeneralStatus)
        {
            case QualityGeneral.Good:
                return 0;
            case QualityGeneral.Bad:
                return 423;
            case QualityGeneral.Uncertain:
                return 424;
            default:
                return 256;
        }
    }

    // Posts a message to the window; fails when the window does not exist
    internal static bool PostMessage(ConcurrentQueue<IntPtr> window, void* msg)
    {
        if (window == null)
            return false;
        window.Enqueue((IntPtr)msg);
        return true;
    }

    // The async queue takes a buffer as the window takes a message
    internal static bool __TryAddAsyncBuffer(ConcurrentQueue<IntPtr> queue, void* buffer)
    {
        return PostMessage(queue, buffer);
    }

    internal static CSA.CSAToPSI.TorlerenPSIMessage* InitMessage(CSA.CSAToPSI.TorlerenPSIMessage* __inst)
    {
        __RootAlloc((byte*)__inst + 12);
        return __inst;
    }

    internal static void SetEventBuffer(CSA.EventBufferRoot* root, CSA.EventBuffer buffer)
    {
        __RootSet((byte*)root, buffer);
    }

    internal static void CleanMsg(CSA.CSAToPSI.TorlerenPSIMessage* msg)
    {
        __RootFree((byte*)msg + 12);
    }

    // The window procedure: hands every posted licensing event to the LicensedTags block that hooked
    // the tag (its pInst), every other event and finished async operation to its native callback
    // (unless it was cleared), then releases the message as its owner. Returns how many were handled.
    internal static int __DispatchMessages()
    {
        int handled = 0;
        IntPtr p;
        while (hWindow != null && hWindow.TryDequeue(out p))
        {
            CSA.EventBuffer evt = __RootGet<CSA.EventBuffer>((byte*)p + 12);
            if (evt.eventType == SubsEvent.S_LICENSING)
                __LicensedTags_UpdateRequiredSize((CSA.LicensedTags*)evt.pInst, evt);
            else if (evt.fnCallBack != 0)
                Marshal.GetDelegateForFunctionPointer<CSACallBack>((IntPtr)evt.fnCallBack)(evt.pInst, evt.hSubscription);
            CleanMsg((CSA.CSAToPSI.TorlerenPSIMessage*)p);
            delete((void*)p);
            handled++;
        }
        while (__asyncHandles != null && __asyncHandles.TryDequeue(out p))
        {
            CSA.AsyncBuffer buffer = __RootGet<ICancellableAsyncResult>((byte*)p + 12).AsyncState as CSA.AsyncBuffer;
            if (buffer != null && buffer.fnCallBack != 0)
                Marshal.GetDelegateForFunctionPointer<CSACallBack>((IntPtr)buffer.fnCallBack)(buffer.pInst, buffer.tagValue);
            __CSAToPSI_AsyncBuffer_DESTRUCT((CSA.CSAToPSI.AsyncBuffer*)p, 1);
            handled++;
        }
        return handled;
    }

    // C runtime
    internal static void* @new(uint size)
    {
        return (void*)Marshal.AllocHGlobal((IntPtr)size);
    }

    internal static void delete(void* p)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }

    internal static uint strlen(sbyte* s)
    {
        uint n = 0;
        while (s[n] != 0)
            n++;
        return n;
    }

    internal static void* memcpy(void* dst, void* src, uint count)
    {
        Buffer.MemoryCopy(src, dst, count, count);
        return dst;
    }

    // Copies at most count characters and always terminates. Its callers pass count _TRUNCATE
    // (uint.MaxValue), with which a source that does not fit is cut to size - 1 (STRUNCATE).
    internal static int strncpy_s(sbyte* dst, uint size, sbyte* src, uint count)
    {
        if (dst == null || size == 0)
            return 22;
        uint n = Math.Min(strlen(src), count);
        int result = 0;
        if (n >= size)
        {
            n = size - 1;
            result = 80;
        }
        memcpy(dst, src, n);
        dst[n] = 0;
        return result;
    }
}

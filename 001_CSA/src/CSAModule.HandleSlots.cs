using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.Platform.PSI;
using Torleren.Platform.Collections.Generic;
using Torleren.Platform.Threading;
using Torleren.Platform.Net.Session;

// 
// Internal structures
//
internal unsafe partial class CSAModule
{
    // Presence of this property makes a tag count towards licensing
    internal const ushort LicensedPropertyId = 4999;

    // Managed references held inside native structures are stored as GCHandles
    internal static void __RootAlloc(byte* root)
    {
        *(int*)root = GCHandle.ToIntPtr(GCHandle.Alloc(null)).ToInt32();
    }

    /// <summary>
    /// A root must be allocated by __RootAlloc before it is freed; the slot is zeroed afterwards so
    /// the same pointer cannot be freed twice through a stale value.
    /// </summary>
    internal static void __RootFree(byte* root)
    {
        GCHandle handle = GCHandle.FromIntPtr((IntPtr)(*(int*)root));
        handle.Free();
        *(int*)root = 0;
    }

    /// <summary>
    /// Replaces the target of the existing handle instead of allocating a new one, so the slot
    /// keeps the same handle value for its lifetime.
    /// </summary>
    internal static void __RootSet(byte* root, object value)
    {
        GCHandle handle = GCHandle.FromIntPtr((IntPtr)(*(int*)root));
        handle.Target = value;
    }

    /// <summary>
    /// The cast throws InvalidCastException if the stored target is not a T; a slot whose target
    /// was never set yields null.
    /// </summary>
    internal static T __RootGet<T>(byte* root) where T : class
    {
        GCHandle handle = GCHandle.FromIntPtr((IntPtr)(*(int*)root));
        return (T)handle.Target;
    }

    //ValueTable maps tag value handle BACK to Tag Value instance
    internal static TableInt<TagValue> __ValueTable(CSA.CSAToPSI* t)
    {
        // The offsets below are fixed byte positions inside the native structure and must match
        // its layout exactly; a wrong offset reads an unrelated field as a GCHandle.
        return __RootGet<TableInt<TagValue>>((byte*)t + 8);
    }

    //SubsTable maps subs handle BACK to Subscription Outputs
    internal static TableInt<CSA.CSASubscription> __SubsTable(CSA.CSAToPSI* t)
    {
        return __RootGet<TableInt<CSA.CSASubscription>>((byte*)t + 12);
    }

    //TagTable maps tag handle BACK to Tag instance
    internal static TableInt<ITag> __TagTable(CSA.CSAToPSI* t)
    {
        return __RootGet<TableInt<ITag>>((byte*)t + 16);
    }

    //Lock for read/write to NoClientCookies
    internal static System.Threading.ReaderWriterLock __NoClientMonitor(CSA.CSAToPSI* t)
    {
        return __RootGet<System.Threading.ReaderWriterLock>((byte*)t + 28);
    }

    //Holds mapping of client cookies and its session interface
    internal static Dictionary<int, ISession> __CookiesWithoutClients(CSA.CSAToPSI* t)
    {
        return __RootGet<Dictionary<int, ISession>>((byte*)t + 36);
    }

    //Reference to the Cluster Manager
    internal static IClusterManager __ClusterManager(CSA.CSAToPSI* t)
    {
        return __RootGet<IClusterManager>((byte*)t + 64);
    }

    //Objects registered for licensing.
    internal static Dictionary<TagReference, CSA.EventBuffer> __SubsMap(CSA.LicensedTags* t)
    {
        return __RootGet<Dictionary<TagReference, CSA.EventBuffer>>((byte*)t + 4);
    }

    //The TAG and respective size it occupies in licensing tag terms 
    internal static Dictionary<TagReference, int> __RequiredSize(CSA.LicensedTags* t)
    {
        return __RootGet<Dictionary<TagReference, int>>((byte*)t + 8);
    }

    //The total size of licensing tags so far.
    internal static int* __Total(CSA.LicensedTags* t)
    {
        // Unlike the accessors above, this slot holds a plain int rather than a GCHandle, so it is
        // read and written directly through the pointer.
        return (int*)((byte*)t + 12);
    }
}

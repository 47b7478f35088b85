using System;
using System.Collections.Generic;
using System.Diagnostics;
using Torleren.Platform.PSI;
using Torleren.Platform.Collections.Generic;
using Torleren.Platform.Threading;
using Torleren.Platform.Net.Session;
using Torleren.Platform.Logging;
using Torleren.PelnoVik.PlatformMessages;

internal unsafe partial class CSAModule
{
    // ClusterEnable:
    //              Enables a cluster. This will enable connectivity to the i/o server
    //              cluster for the given cluster name
    //
    //          t:  pointer to CSAToPSI 
    //
    //  sClusterName:  string containing the cluster name
    //
    // Returns:     0 - No Error, success
    //              !0 - Failure 
    //
    internal static short ClusterEnable (CSA.CSAToPSI* t, sbyte* sClusterName) 
    {
        // A pointer value of -1 is rejected along with null.
        if ( new IntPtr(-1) != (IntPtr)sClusterName && null != sClusterName ) 
        {
            try 
            {
                string szName = __pu4tolpu2(sClusterName);

                // An unknown cluster name is not an error: nothing is enabled and 0 is still
                // returned.
                ICluster ic = __ClusterManager(t).GetCluster(szName);
                if (ic != null)
                {
                    ic.Enable();
                    // The cluster is enabled before its sessions are added to the cookie map.
                    __addToCookiesWithoutClientsCookies(t, ic);
                }
            }
            catch ( Exception ex ) 
            {
                Logger.Write(ex, TraceEventType.Critical, Category.Critical);
                return 256;
            }
            return 0;
        }
        
        Logger.Write("CSAToPSI::ClusterEnable() - Invalid Arguments", TraceEventType.Warning, Category.Critical);
        return 274;
    }

    // ClusterDisable:
    //                  Disables a cluster. This will remove connectivity to the i/o server
    //                  cluster for the specifed cluster name
    //
    //              t:  pointer to CSAToPSI 
    //
    //  sClusterName:  string containing the cluster name
    //
    // Returns:     0 - No Error, success
    //              !0 - Failure 
    //
    internal static short ClusterDisable (CSA.CSAToPSI* t, sbyte* sClusterName) 
    {
        if ( new IntPtr(-1) != (IntPtr)sClusterName && null != sClusterName ) 
        {
            try 
            {
                string szName = __pu4tolpu2(sClusterName);

                // An unknown cluster name is not an error: nothing is disabled and 0 is still
                // returned.
                ICluster ic = __ClusterManager(t).GetCluster(szName);
                if (ic != null)
                {
                    ic.Disable();
                    __removeFromCookiesWithoutClientsCookies(t, ic);
                }
            }
            catch ( Exception ex ) 
            {
                Logger.Write(ex, TraceEventType.Critical, Category.Critical);
                return 256;
            }
            return 0;
        }
        
        Logger.Write("CSAToPSI::ClusterDisable() - Invalid Arguments", TraceEventType.Warning, Category.Critical);
        return 274;
    }

    // ClusterStatus:
    //                  Determins if this cluster is disconnected, connected, or 
    //                  has comms failures with one of the i/o servers that this
    //                  cluster is configured to connect to.
    //
    //              t:  pointer to CSAToPSI 
    //
    //  sClusterName:  string containing the cluster name
    //
    // Returns:     0  - Cluster is in disabled state
    //              1  - Cluster has been enabled and its connector sessions are in order
    //              2  - Cluster has been enabled but a connector session reports failure
    //              -1 - Cluster is in an unexpected state
    //              -2 - Cluster name is incorrect or non-existant, or some other error
    //
    internal static short ClusterStatus (CSA.CSAToPSI* t, sbyte* sClusterName) 
    {
        if ( new IntPtr(-1) != (IntPtr)sClusterName && null != sClusterName ) 
        {
            try 
            {
                string szName = __pu4tolpu2(sClusterName);

                ICluster ic = __ClusterManager(t).GetCluster(szName);
                // An unknown cluster name returns -2, the same as invalid arguments or an
                // exception.
                if (ic == null)
                    return -2;

                if (ClusterState.Disabled == ic.State)
                    return 0;
                if (ClusterState.Enabled == ic.State)
                {
                    // The loop returns 2 as soon as any connector session is not active; 1 is
                    // returned only when all are.
                    foreach (string connector in ic.ConnectorSessions)
                    {
                        if (ic.GetConnectorSession(connector).State != SessionStates.Active)
                            return 2;
                    }
                    return 1;
                }

                return -1;
            }
            catch ( Exception ex ) 
            {
                Logger.Write(ex, TraceEventType.Critical, Category.Critical);
                return -2;
            }
        }

        Logger.Write("CSAToPSI::ClusterStatus() - Invalid Arguments", TraceEventType.Warning, Category.Critical);
        return -2;
    }

    // ClusterGetConnector
    //  Determines a cluster communication statistics.
    //  Must be called with incremental hConnector until return value is 0, to return
    //  all connectors registered to this cluster
    //
    //  t           = pointer to CSAToPSI 
    //  sClusterName = string containing the cluster name
    //  hConnector  = index to connector being queried
    //  sConnectorName = connector name that can be passed to XLateError to retrieve its description
    //  nameStrSize = the size of sConnectorName buffer supplied
    //  sConnectorState = connector state as a human readable text string.
    //  stateStrSize = the size of sConnectorState buffer supplied
    //
    // Returns: 1 if there is a connector, 0 if otherwise
    //
    internal static byte ClusterGetConnector(CSA.CSAToPSI* t, sbyte* sClusterName, short hConnector, sbyte* sConnectorName,
        int nameStrSize, sbyte* sConnectorState, int stateStrSize)
    {
        // The cluster name pointer is used without the null and -1 checks made by the other
        // cluster functions.
        string szName = __pu4tolpu2(sClusterName);
        ICluster ic = __ClusterManager(t).GetCluster(szName);

        if (ic != null)
        {
            IList<string> connectors = ic.ConnectorSessions;

            // hConnector is checked only against the upper bound; a negative value reaches the
            // list indexer and throws, which is not caught here.
            if (hConnector < connectors.Count)
            {
                ISession session = ic.GetConnectorSession(connectors[hConnector]);
                if (session != null)
                {
                    __strncpyToPU4(connectors[hConnector], sConnectorName, nameStrSize);
                    __strncpyToPU4(session.State.ToString(), sConnectorState, stateStrSize);
                
                    return 1;
                }
            }
        }

        return 0;
    }

    // Post Condition:
    //                  Stores the supplied value in the value table, either as a new
    //                  value, as a replacement of a scalar value or as an element
    //                  of an array value.
    //
    // Return: 0 - No error
    //         otherwise an error number is returned
    //
    internal static short ValueSetAs<T>(CSA.CSAToPSI* t, int hVal, int index, T val) where T : IConvertible
    {
        TableInt<TagValue> tbl = __ValueTable(t);
        if ( !tbl.ContainsHandle(hVal) )
        {
            Logger.Write("CSAToPSI::ValueSetAs<T>() - Invalid Argument", TraceEventType.Warning, Category.Critical);
            return 274;
        }

        // The handle was checked just above, so indexing the table here cannot fail for an unknown
        // handle.
        IPSIValue current = tbl[hVal].Value;
        try
        {
            if ( null == current )
            {
                // An empty slot can only be given a scalar at index 0; it is stored with good
                // quality and a zero timestamp.
                if ( index == 0 )
                {
                    tbl[hVal] = new TagValue(new PSIValue<T>(val), Quality.GoodGeneral, new Timestamp(0L));
                    return 0;
                }
                // A negative index on an empty slot falls through to current.IsArray while current
                // is still null.
                if ( index > 0 )
                    return 256;
            }

            if ( !current.IsArray && index == 0 )
            {
                TagValue previous = tbl[hVal];
                // The new value keeps the existing type, so the input is converted to it, and the
                // previous quality and timestamp are kept.
                tbl[hVal] = new TagValue(IPSIValue.CreatePSIValue(current.TypeInformation, val), previous.Quality, previous.Timestamp);
                return 0;
            }

            if ( current.IsArray )
            {
                TagValue previous = tbl[hVal];
                // A new array is built with only the element at index replaced, then stored with
                // the previous quality and timestamp.
                current = IPSIValue.CreatePSIValueArray(current, new int[] { index }, IPSIValue.CreatePSIValue(current.TypeInformation, val));
                tbl[hVal] = new TagValue(current, previous.Quality, previous.Timestamp);
                return 0;
            }

            // A scalar with a non-zero index ends here and returns 274.
            Logger.Write("CSAToPSI::ValueSetAs<T>() - Invalid Argument", TraceEventType.Warning, Category.Critical);
            return 274;
        }
        catch ( System.IndexOutOfRangeException iore )
        {
            Logger.Write(iore, TraceEventType.Critical, Category.Critical);
            return 259;
        }
        catch ( System.OverflowException oe )
        {
            Logger.Write(oe, TraceEventType.Critical, Category.Critical);
            return 257;
        }
        catch ( Exception ex )
        {
            Logger.Write(ex, TraceEventType.Critical, Category.Critical);
            return 256;
        }
    }

    // Sets up the event buffer holder
    internal static CSA.CSAToPSI.EventBufferHolder* __CSAToPSI_EventBufferHolder_CONSTRUCT(CSA.CSAToPSI.EventBufferHolder* __inst)
    {
        __RootAlloc((byte*)__inst + 12);
        return __inst;
    }

    internal static void* __CSAToPSI_EventBufferHolder_DESTRUCT(CSA.CSAToPSI.EventBufferHolder* __inst, uint __delete_flag) 
    {
        __CSAToPSI_EventBufferHolder_CLEAN(__inst);
        if (( __delete_flag & 1U) != 0U )
            delete( __inst );
        return __inst;
    }

    internal static void __CSAToPSI_EventBufferHolder_CLEAN(CSA.CSAToPSI.EventBufferHolder* __inst)
    {
        __RootFree((byte*)__inst + 12);
    }

    // Private Statics for Licensing
    internal static void __LicensedTags_AddRequiredSize(CSA.LicensedTags* __inst, ITag tag, bool mustCount)
    {
        if (tag == null)
            return;

        TagReference iRef = tag.Reference;
        CSA.EventBuffer tmp = null;
        // A tag is counted when mustCount is set or when it is not yet in the subscription map; an
        // already tracked tag is otherwise skipped.
        bool exists = __SubsMap(__inst).TryGetValue(iRef, out tmp);
        if (mustCount || !exists)
        {
            int prevCount = 0;
            bool sized = __RequiredSize(__inst).TryGetValue(iRef, out prevCount);

            IList<PropertyId> props = tag.Properties;
            // The licensing property forces counting even when the caller passed mustCount false.
            if (props != null && props.Contains((PropertyId)LicensedPropertyId))
            {
                mustCount = true;
            }

            int count = 0;
            if (mustCount)
            {
                count = 1;
                TypeDescriptor typeDesc = tag.DataType;
                // An array tag counts as its number of elements; for example a 10-element array
                // adds 10.
                if (typeDesc != null && typeDesc.IsArray)
                    count = typeDesc.ArraySize;
            }

            // Evicted tags are counted but not hooked for property changes, so they are not added
            // to the map.
            if (!exists && !tag.IsEvicted)
            {
                CSA.EventBuffer newBuff = new CSA.EventBuffer();
                newBuff.tagRef = tag;
                newBuff.hSubscription = -1;
                newBuff.eventType = SubsEvent.S_LICENSING;
                newBuff.fnCallBack = 0;
                newBuff.pInst = __inst;

                __SubsMap(__inst).Add(iRef, newBuff);
                tag.OnPropertyChanged += new EventHandler<PropertyChangedEventArgs>(newBuff.SubsEventFired<PropertyChangedEventArgs>);
            }

            // Tag already in licensed tags
            if (!sized)
            {
                __RequiredSize(__inst).Add(iRef, count);
                *__Total(__inst) = *__Total(__inst) + count;
            }
            else if (count > prevCount)
            {
                __RequiredSize(__inst)[iRef] = count;
                *__Total(__inst) = *__Total(__inst) + (count - prevCount);
            }
        }
    }

    internal static void __LicensedTags_UpdateRequiredSize(CSA.LicensedTags* __inst, CSA.EventBuffer evtBuff)
    {
        ITag tag = evtBuff.tagRef;

        bool mustCount = false;
        IList<PropertyId> props = tag.Properties;

        if (props != null && props.Contains((PropertyId)LicensedPropertyId))
        {
            mustCount = true;
        }

        TagReference iRef = tag.Reference;
        int count = 0;
        int prevCount = 0;

        __RequiredSize(__inst).TryGetValue(iRef, out prevCount);

        // A tag already counted keeps being counted even if the licensing property is gone, so its
        // size never drops to 0.
        if (mustCount || prevCount > 0)
        {
            count = 1;
            TypeDescriptor typeDesc = tag.DataType;
            if (typeDesc != null && typeDesc.IsArray)
                count = typeDesc.ArraySize;
        }

        // The total only grows; for example a previous size of 4 and a new array size of 10 adds
        // 6.
        if (count > prevCount)
        {
            __RequiredSize(__inst)[iRef] = count;
            *__Total(__inst) = *__Total(__inst) + (count - prevCount);
        }

        // An evicted tag is unhooked and removed from the map, but its stored size and its share
        // of the total are kept.
        if (tag.IsEvicted)
        {
            tag.OnPropertyChanged -= new EventHandler<PropertyChangedEventArgs>(evtBuff.SubsEventFired<PropertyChangedEventArgs>);
            Dictionary<TagReference, CSA.EventBuffer> map = __SubsMap(__inst);
            if (map.ContainsKey(iRef))
                map.Remove(iRef);
        }
    }

    internal static int __LicensedTags_GetRequiredSize(CSA.LicensedTags* __inst)
    {
        return *__Total(__inst);
    }
}

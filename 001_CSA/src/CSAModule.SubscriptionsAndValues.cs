using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using Torleren.Platform.PSI;
using Torleren.Platform.Collections.Generic;
using Torleren.Platform.Threading;
using Torleren.Platform.Net.Session;
using Torleren.Platform.Logging;
using Torleren.PelnoVik.PlatformMessages;

internal unsafe partial class CSAModule
{
    //
    // The TorlerenInterfaceFunction SDK interface is fully encapsulated in a .Net managed C++ library
    // This C++/CLI library is compiled to make callable unmanaged functions / dlls for external use
    //
    internal static short CSAInit() 
    {
        // A second call returns the failure code without allocating again, so the gateway is
        // created at most once.
        if ( __ICSAGateway != null ) 
            return 256; // Already been initialized

        __ICSAGateway = (CSA.ICSA*)__CSAAllocate();
        if ( __ICSAGateway != null ) 
        {
            return 0;
        }
        else
        {
            return 256;
        }  
    }

    //
    // Post Condition:
    //  Releases the resolvers, i.e where available this will close
    //  any open commuications links.
    //
    //  Return: 0 - No error
    //          otherwise an error number is returned
    //
    internal static short Unresolve(CSA.CSAToPSI* t, int hTag)
    {
        TableInt<ITag> tags = __TagTable(t);
        ITag tag = null;

        // An unknown handle returns 274 before anything is destroyed, so the tag table is left
        // untouched.
        if ( !tags.TryGetValue(hTag, out tag) )
        {
            Logger.Write("CSAToPSI::Unresolve() - Invalid Arguments", TraceEventType.Warning, Category.Critical);
            return 274;
        }

        try
        {
            // The tag is unresolved before its handle is freed; if Unresolve throws, the handle
            // stays in the table and 256 is returned.
            __OnDestroy( tag );
            tags.Free(hTag); 
            return 0;
        }
        catch ( Exception inner ) 
        {
            Logger.Write(inner, TraceEventType.Critical, Category.Critical);
            return 256;
        }
    }

    // Post Condition:
    //                  Releases the previously supplied event callback by disabling it.
    // Paramters:
    //      hTagSubs    = Handle to the the subscription to release from call backs.
    //
    // Return: 0 - No error
    //         otherwise an error number is returned
    //
    internal static short Unsubscribe(CSA.CSAToPSI* t, int hTagSub)
    {
        CSA.CSASubscription subs = null;

        if ( !__SubsTable(t).TryGetValue(hTagSub, out subs) )
        {
            Logger.Write("CSAToPSI::Unsubscribe() - Invalid Arguments", TraceEventType.Warning, Category.Critical);
            return 274;
        }

        try
        { 
            // The subscription is stopped first, then every hooked event buffer has its callback
            // cleared so no late event calls back into native code after the handle is released.
            subs.subscription.Unsubscribe();
            LinkedList<CSA.EventBuffer>.Enumerator it = subs.eventsHooked.GetEnumerator();    
            while( it.MoveNext() )
            {
                it.Current.fnCallBack = 0;
            }
            // The tag is unresolved only after the callbacks are cleared, and the handle is freed
            // last so a failure earlier leaves it valid.
            __OnDestroy( subs.subscription.Tag );
            __SubsTable(t).Free(hTagSub); 
            return 0;
        }
        catch ( Exception inner ) 
        {
            Logger.Write(inner, TraceEventType.Critical, Category.Critical);
            return 256;
        }
    }

    // Post Condition:
    //                  Retrieves the internally cached value associated with this subscription
    //                  on subscription change the value is refreshed.
    //
    // Paramters:
    //      hTagSubs    = Handle to the the subscription to release from call backs.
    //      hVal        = Handle to the readto write the value to.
    //
    // Return: 0 - No error
    //         otherwise an error number is returned
    //
    internal static short SubscriptionGetValue(CSA.CSAToPSI* t, int hTagSub, int hVal)
    {
        CSA.CSASubscription subs = null;

        if ( !__SubsTable(t).TryGetValue(hTagSub, out subs) )
        {
            Logger.Write("CSAToPSI::SubscriptionGetValue() - Invalid Arguments", TraceEventType.Warning, Category.Critical);
            return 274;
        }
        
        TableInt<TagValue> valTable = __ValueTable(t);
        // The value handle must already exist from ValueCreate; this call overwrites its contents
        // rather than allocating a slot.
        if ( valTable.ContainsHandle( hVal ) )
        {
            try 
            { 
                // A fresh value is filled on each call, so the previous value at hVal is replaced
                // entirely, including its quality and timestamp.
                TagValue retVal = new TagValue();
                subs.subscription.ReadValue( ref retVal); 
                valTable[hVal] = retVal;
                return 0;
            }
            catch ( Exception inner ) 
            {
                Logger.Write(inner, TraceEventType.Critical, Category.Critical);
                return 256;
            }
        }
        else
        {
            Logger.Write("CSAToPSI::SubscriptionGetValue() - Invalid Arguments", TraceEventType.Warning, Category.Critical);
            return 274;
        }
    }

    // Post Condition:
    //                  Retrieves the associated quality.
    //                  on subscription change the value is refreshed.
    //
    // Paramters:
    //      hTagSubs    = Handle to the the subscription
    //
    // Return: 0 - Good
    //         423 - Bad
    //         424 - Uncertain
    //         256 - Unknown Quality
    //         274 - Invalid handle
    //
    internal static short SubscriptionQuality(CSA.CSAToPSI* t, int hTagSub)
    {
        CSA.CSASubscription subs = null;

        if ( !__SubsTable(t).TryGetValue(hTagSub, out subs) )
        {
            Logger.Write("CSAToPSI::SubscriptionQuality() - Invalid Arguments", TraceEventType.Warning, Category.Critical);
            return 274;
        }
        
        // Any general quality other than Bad, Good or Uncertain maps to 256.
        short ret = 256;

        SubscriptionQuality q = subs.subscription.Quality;
        switch ( q.General )
        {
            case QualityGeneral.Bad:
                ret = 423;
                break;
            case QualityGeneral.Good:
                ret = 0;
                break;
            case QualityGeneral.Uncertain:
                ret = 424;
                break;
            default:
                ret = 256;
                break;
        }

        return ret;
    }

    // Post Condition:
    //      Gets the tag name where mode = SubGetTagLocalEffective the <tag> part is retrieved.
    //      Gets the cluster name where mode = SubGetTagOrigin is retrieved.
    //      Gets the tag in cluster.tag form where mode = SubGetTagClusterAndName is retreived.
    //
    // Return: 0 - No error
    //         otherwise an error number is returned
    //
    internal static short SubscriptionGetTag(CSA.CSAToPSI* t, int hSubs, sbyte* pBuffer, 
        int nBufSize, SubGetTagMode mode)
    {
        CSA.CSASubscription subs = null;
      
        // A null buffer or a size of zero or less is treated the same as an unknown handle and
        // returns 274.
        if ( __SubsTable(t).TryGetValue(hSubs, out subs) && null != pBuffer && nBufSize > 0 )
        {
            ITag tag = subs.subscription.Tag;
            // The buffer is emptied first so an unknown mode still leaves a terminated empty
            // string.
            pBuffer[0] = (sbyte)'\0';
            switch (mode)
            {
                case SubGetTagMode.SubGetTagLocalEffective:
                    __strncpyToPU4( tag.Reference.TagName, pBuffer, nBufSize );
                    break;
                case SubGetTagMode.SubGetTagOrigin:
                    __strncpyToPU4( tag.Reference.ClusterName, pBuffer, nBufSize);
                    break;
                case SubGetTagMode.SubGetTagClusterAndName:
                    __strncpyToPU4( tag.Reference.ClusterName, pBuffer, nBufSize );
                    // If the copied cluster name fills the whole buffer there is no room for the
                    // separator, so 258 is returned.
                    int sizeInBuf = (int)strlen(pBuffer);
                    if (sizeInBuf + 1 >= nBufSize)
                        return 258;

                    // An empty cluster name produces the bare tag name without a leading dot; for
                    // example "C1" and "T1" give "C1.T1".
                    if (sizeInBuf > 0 )
                    {
                        pBuffer[sizeInBuf] = (sbyte)'.';
                        sizeInBuf += 1;
                    }
                    // The tag name is appended after the separator in the space left; with
                    // nBufSize 8 and "C1." written, 5 bytes remain.
                    __strncpyToPU4( tag.Reference.TagName, pBuffer + sizeInBuf, nBufSize - sizeInBuf);
                    break;
                default:
                    return 256;
            }

            return 0;
        }
        
        Logger.Write("CSAToPSI::SubscriptionGetTag() - Invalid Arguments", TraceEventType.Warning, Category.Critical);
        return 274;
    }

    // ValueCreate():
    //                  Create a value handle to pass the tag control functions.
    //                  Handle returned must be passed to ValueFree when this
    //                  handle is no longer needed.  -1 is returned on failure.
    //
    //          t:      Pointer to the environment 
    //
    internal static int ValueCreate(CSA.CSAToPSI* t, short* error)
    {
        TableInt<TagValue> values = __ValueTable(t);
        int hVal = values.Allocate();
        // A negative handle from Allocate means the table could not take another entry.
        if ( hVal < 0 )
        {
            Logger.Write("CSAToPSI::ValueCreate() - Software Error unable to allocate entry in Value Table", TraceEventType.Critical, Category.Critical);
            if ( null != error )
                *error = 256;
            return -1;
        }

        if ( null != error )
            *error = 0;
        return hVal;
    }

    // ValueFree():
    //                  Free an existing value handle.
    //
    //          t:      Pointer to the environment 
    //  hVal:   Handle to a value
    //
    internal static short ValueFree(CSA.CSAToPSI* t, int hVal)
    {
        TableInt<TagValue> tbl = __ValueTable(t);
        if ( tbl.ContainsHandle(hVal) )
        {
            tbl.Free(hVal);
            return 0;
        }
        
        Logger.Write("CSAToPSI::ValueFree() - Invalid Argument", TraceEventType.Warning, Category.Critical);
        return 274;
    }

    // ValueGetType():
    //
    //          t:      Pointer to the environment 
    //  hVal:       Handle to a tag returned from TagResolveValue
    //
    // Returns:     ValueNone on error else one of the following
    //
    //              VALUE_INT, VALUE_UINT, VALUE_FLOAT, VALUE_STRING
    //
    internal static CSAValueType ValueGetType(CSA.CSAToPSI* t, int hVal)
    {
        CSAValueType ret;  
        TableInt<TagValue> tbl = __ValueTable(t);
        TagValue val = new TagValue();
        // A missing handle and a handle holding a null value both report ValueNone.
        if ( tbl.TryGetValue(hVal, out val) && null != val.Value )
        {
            ret = CSAValueType.ValueNone;
            TypeCode type = val.Value.TypeInformation;
            // Relies on the TypeCode ordering: Boolean through Int32 map to ValueInt, UInt32 to
            // ValueUint, Single through Double to ValueFloat and String to ValueString; Int64 and
            // UInt64 fall in none of these ranges and report ValueNone.
            if ( type >= TypeCode.Boolean )
            {
                if ( type <= TypeCode.Int32 )
                {
                    ret = CSAValueType.ValueInt;
                }
                else if ( type == TypeCode.UInt32 ) // On the CSA side, a UDINT is represented by a ValueUint
                {
                    ret = CSAValueType.ValueUint;
                }
                else if ( type > TypeCode.UInt64 )
                {
                    if ( type <= TypeCode.Double )
                    {
                        ret = CSAValueType.ValueFloat;
                    }
                    else if ( type == TypeCode.String )
                    {
                        ret = CSAValueType.ValueString;
                    }
                }
            }

            return ret;
        }

        Logger.Write("CSAToPSI::ValueGetType() - Invalid Argument or invalid type", TraceEventType.Warning, Category.Critical);
        return CSAValueType.ValueNone;
 
    }

    // ValueSetAsString():
    // Post Condition:
    //                  Given string is converted to a PSIValue and then assigned 
    //                  to the value table.
    //          t:  Pointer to the environment 
    //  hVal:   Handle to a value created by ValueCreate
    //  index:  Index of value (if relevant - for arrays only)
    //              a value of 0 indicates the 0th element (standard accessor)
    //  val:    Value to set element to
    //
    internal static short ValueSetAsString(CSA.CSAToPSI* t, int hVal, int index, sbyte* pBuffer)
    {
        TableInt<TagValue> tbl = __ValueTable(t);

        // The handle is checked here before the string is converted, and ValueSetAs checks it
        // again.
        if ( null != pBuffer && tbl.ContainsHandle(hVal))
        {
            string szBuffer = __pu4tolpu2(pBuffer); 
            return ValueSetAs<string>(t, hVal, index, szBuffer);
        }

        Logger.Write("CSAToPSI::ValueSetAsString() - Invalid Argument", TraceEventType.Warning, Category.Critical);
        return 274;
    }

    // Post Condition:
    //                  Returns the value as an int.
    //                  Retrieves the value from the slot supplied as native int, i.e vxxx
    //          t:  Pointer to the environment 
    //  hVal:   Handle to a value created by ValueCreate
    //  index:  Index of value (if relevant - for arrays only)
    //              a value of 0 indicates the 0th element (standard accessor)
    //
    internal static int ValueGetAsInt32(CSA.CSAToPSI* t, int hVal, int index, short* error)
    {
        // __vGetValue sets *error from the value's quality, so a good read leaves 0 and a
        // bad-quality read still returns the value with a non-zero error.
        IPSIValue val = __vGetValue(t, hVal, error);
        int intRet = 0;
        try
        {
            if ( null != val )
            {
                // A null value returns 0 with the error already set by __vGetValue.
                intRet = val.GetAsInt32( index );
            }
        }
        catch ( System.IndexOutOfRangeException iore )
        {
            Logger.Write(iore, TraceEventType.Critical, Category.Critical);
            if ( null != error )
                *error = 259;    
        }
        catch ( Exception ex ) 
        {
            Logger.Write(ex, TraceEventType.Critical, Category.Critical);
            if ( null != error )
                *error = 256;    
        }

        return intRet;
    }

    // Post Condition:
    //                  Set the value from the int supplied. i.e. ValueSetAsInt32 ....
    //                  given val is converted to a PSIValue and then assigned to the 
    //                  value table.
    //
    //          t:  Pointer to the environment 
    //  hVal:   Handle to a tag returned from TagResolveValue
    //  index:  Index of value (if relevant - for arrays only)
    //              a value of 0 indicates the 0th element (standard accessor)
    //  val:    Value to set element to
    //
    internal static short ValueSetAsInt32(CSA.CSAToPSI* t, int hVal, int index, int val)
    {
        return ValueSetAs<int>(t, hVal, index, val);
    }

    // Post Condition:
    //                  Returns the value as a uint.
    //                  Retrieves the value from the slot supplied as native uint, i.e vxxx
    //          t:  Pointer to the environment 
    //  hVal:   Handle to a value created by ValueCreate
    //  index:  Index of value (if relevant - for arrays only)
    //              a value of 0 indicates the 0th element (standard accessor)
    //
    internal static uint ValueGetAsUInt32(CSA.CSAToPSI* t, int hVal, int index, short* error)
    {
        IPSIValue val = __vGetValue(t, hVal, error);
        uint uiRet = 0;

        try
        {
            if ( null != val )
            {
                // Conversion failures here are reported the same way as in ValueGetAsInt32: 259
                // for a bad index, 256 otherwise.
                uiRet = val.GetAsUInt32( index );
            }
        }
        catch ( System.IndexOutOfRangeException iore )
        {
            Logger.Write(iore, TraceEventType.Critical, Category.Critical);
            if ( null != error )
                *error = 259;    
        }
        catch ( Exception ex ) 
        {
            Logger.Write(ex, TraceEventType.Critical, Category.Critical);
            if ( null != error )
                *error = 256;    
        }

        return uiRet;
    }

    // Post Condition:
    //                  Set the value from the uint supplied.
    //                  given val is converted to a PSIValue and then assigned to the 
    //                  value table.
    //
    //          t:  Pointer to the environment 
    //  hVal:   Handle to a tag returned from TagResolveValue
    //  index:  Index of value (if relevant - for arrays only)
    //              a value of 0 indicates the 0th element (standard accessor)
    //  val:    Value to set element to
    //
    internal static short ValueSetAsUInt32(CSA.CSAToPSI* t, int hVal, int index, uint val)
    {
        return ValueSetAs<uint>(t, hVal, index, val);
    }

    // Post Condition:
    //                  Returns the value as a double.
    //                  Retrieves the value from the slot supplied as native double
    //          t:  Pointer to the environment 
    //  hVal:   Handle to a value created by ValueCreate
    //  index:  Index of value (if relevant - for arrays only)
    //              a value of 0 indicates the 0th element (standard accessor)
    //
    internal static double ValueGetAsDouble(CSA.CSAToPSI* t, int hVal, int index, short* error)
    {
        IPSIValue val = __vGetValue(t, hVal, error);
        double dRet = 0;
        try
        {
            if ( null != val )
            {
                // Conversion failures here are reported the same way as in ValueGetAsInt32: 259
                // for a bad index, 256 otherwise.
                dRet = val.GetAsDouble( index );
            }
        }
        catch ( System.IndexOutOfRangeException iore )
        {
            Logger.Write(iore, TraceEventType.Critical, Category.Critical);
            if ( null != error )
                *error = 259;    
        }
        catch ( Exception ex ) 
        {
            Logger.Write(ex, TraceEventType.Critical, Category.Critical);
            if ( null != error )
                *error = 256;    
        }
 
        return dRet;
    }


    // Post Condition:
    //                  Set the value from the double supplied.
    //                  given val is converted to a PSIValue and then assigned to the 
    //                  value table.
    //
    //          t:  Pointer to the environment 
    //  hVal:   Handle to a tag returned from TagResolveValue
    //  index:  Index of value (if relevant - for arrays only)
    //              a value of 0 indicates the 0th element (standard accessor)
    //  val:    Value to set element to
    //
    internal static short ValueSetAsDouble(CSA.CSAToPSI* t, int hVal, int index, double val)
    {
        return ValueSetAs<double>(t, hVal, index, val);
    }

    // Post Condition:
    //                  Retrieves the generic and specific quality of the value.
    //      t:  Pointer to the environment 
    //  hVal:   Handle to a tag returned from TagResolveValue
    //  pQual:  Receives the quality
    //
    // Return: 0 - No error
    //         otherwise an error number is returned
    //
    internal static short ValueGetQuality(CSA.CSAToPSI* t, int hVal, CSAQuality* pQual)
    {
        TableInt<TagValue> tbl;
        TagValue val = new TagValue();
        tbl = __ValueTable(t);
        bool found = tbl.TryGetValue(hVal, out val);

        // The quality is written as two consecutive ints, generic first and specific second, so
        // CSAQuality must be laid out that way.
        if ( null != pQual && found )
        {
            *(int*)pQual = val.Quality.Generic;
            *((int*)pQual + 1) = val.Quality.Specific;
            return 0;
        }

        Logger.Write("CSAToPSI::ValueGetQuality() - Invalid Argument", TraceEventType.Warning, Category.Critical);
        return 274;
    }

    // Post Condition:
    //                  Returns an error (number) based on the quality.
    //          t:  Pointer to the environment 
    //  hVal:   Handle to a tag returned from TagResolveValue
    //
    // Return: STATUS_GOOD if quality good, or an error number for all other qualities
    //
    internal static short ValueGetQualityAsError(CSA.CSAToPSI* t, int hVal)
    {
        TableInt<TagValue> tbl;
        TagValue val = new TagValue();
        tbl = __ValueTable(t);
        if ( !tbl.TryGetValue(hVal, out val))
        {
            Logger.Write("CSAToPSI::ValueGetQualityAsError() - Invalid Argument", TraceEventType.Warning, Category.Critical);
            return 274;
        }
        // The transformed quality is returned as the error; 0 means good quality.
        return __TransformQuality(val);
    }

    // Post Condition:
    //                  USABLE from BACKGROUND TASKS ONLY
    //
    //                  Sets the value generic quality.
    //      t:  Pointer to the environment 
    //  hVa:l   Handle to a tag returned from TagResolveValue
    //  qual:   Value to set quality to
    //
    // Return: 0 - No error
    //         otherwise an error number is returned
    //
    internal static short ValueSetQuality(CSA.CSAToPSI* t, int hVal, CSAQuality* qual)
    {
        // This is not as CSA spec'd this is a device level function
        // It was the original intention to route ALL quality sets through this PSI
        // device but this is not supported by PSI.
        Logger.Write("CSAToPSI::ValueSetQuality not supported.", TraceEventType.Critical, Category.Critical);
        // Always returns 256 without touching the value.
        return 256;
    }


    // Post Condition:
    //                  Returns the value time stamp
    //          t:  Pointer to the environment 
    //  hVal:   Handle to a tag returned from TagResolveValue
    //
    internal static long ValueGetTimestamp(CSA.CSAToPSI* t, int hVal, short* error)
    {
        TableInt<TagValue> tbl;
        TagValue val = new TagValue();
        tbl = __ValueTable(t);

        // An unknown handle returns 0 as the timestamp, so callers must check *error to tell it
        // from a real zero timestamp.
        if ( !tbl.TryGetValue(hVal, out val) )
        {
            Logger.Write("CSAToPSI::ValueGetTimestamp() - Invalid Argument", TraceEventType.Warning, Category.Critical);
            if (null != error)
                *error = 274;
            return 0;
        }
        if (null != error)
            *error = 0;
        return (long)val.Timestamp;
    }
    //
    // Post Condition:
    //                  USABLE from BACKGROUND TASKS ONLY
    //
    //                  Setting the timestamp of a value is not supported.
    //
    //          t:      Pointer to the environment 
    //  hVal:   Handle to a tag returned from ValueCreate
    //  ts:     The 64Bit value representing the time
    //
    internal static short ValueSetTimestamp(CSA.CSAToPSI* t, int hVal, long ts)
    {
        Logger.Write("CSAToPSI::ValueSetTimestamp not supported.", TraceEventType.Critical, Category.Critical);
        // Always returns 256 without touching the value.
        return 256;
    }

    //
    // Post Condition:
    //          This implements the comms rack packet passing api.  This 
    //          provides the ability to send an encapsulated packet 
    //          to the i/o server that the given cookie has been 
    //          resolved against.
    //
    // Return: 0 - No error
    //         otherwise an error number is returned
    //
    internal static short SendDataToCOMMSRack(CSA.CSAToPSI* t, int cookie, short type, void* data, int length)
    {
        short err = 256;
        try
        {
            // Find the session associated with the cookie
            ISession session = null;
            
            // The cookie map is shared with cluster enable and disable, so it is read under the
            // reader lock; if the lock is not obtained within 5000 ms an exception is thrown and
            // 256 is returned.
            __NoClientMonitor(t).AcquireReaderLock(5000);
            try
            {
                Dictionary<int, ISession> cookies = __CookiesWithoutClients(t);
                if (cookies.ContainsKey(cookie))
                    session = cookies[cookie];
            }
            finally
            {
                __NoClientMonitor(t).ReleaseReaderLock();
            }

            // A missing session or one that is not active returns 256 without sending.
            if (session != null && session.State == SessionStates.Active)
            {
                TranEncapsulationMessage msg = new TranEncapsulationMessage();

                msg.Type = type;
                // A zero or negative length sends no payload; the data pointer is only read when
                // length is positive.
                if (length > 0)
                {
                    msg.Data = new byte[length];
                    Marshal.Copy(new IntPtr(data), msg.Data, 0, length);
                }
                else
                    msg.Data = null;

                // Length is narrowed to short, so a length above 32767 does not survive the cast
                // unchanged.
                msg.Length = (short)length;
                // Only a successful send clears the error to 0.
                if (session.Send(msg))
                    err = 0;
            }
        }
        catch ( Exception e ) 
        {
            Logger.Write(e, TraceEventType.Critical, Category.Critical);
            err = 256;
        }

        return err;
    }

    //
    //  Post Conditions:
    //      Provides a mechansim to determine if an active session exists
    //      i.e this function returns 1 if there is an active session, 0 otherwise.
    //      Can be used to determine if rack level communication is required.
    //      i.e FromCOMMS/SendData
    //
    internal static byte AreAnyCommsRacksConnected(CSA.CSAToPSI* t, int cookie)
    {
        // Licensing must also be taken into consideration
        if (false == m_licensed)
            return 0;

        byte returnVal = 0;
        try
        {
            // Find the session associated with the cookie
            ISession session = null;
            
            // Same locked lookup as SendDataToCOMMSRack; a lock timeout or other exception reports
            // 0, as if no rack were connected.
            __NoClientMonitor(t).AcquireReaderLock(5000);
            try
            {
                Dictionary<int, ISession> cookies = __CookiesWithoutClients(t);
                if (cookies.ContainsKey(cookie))
                    session = cookies[cookie];
            }
            finally
            {
                __NoClientMonitor(t).ReleaseReaderLock();
            }

            // If session is valid, get the status
            if ( session != null && session.State == SessionStates.Active)
                returnVal = 1;
        }
        catch (Exception e) 
        {
            Logger.Write(e, TraceEventType.Critical, Category.Critical);
            returnVal = 0;
        }

        return returnVal;
    }

    //#######################################
    // Internal implementation below here
    //#######################################

    internal static short __OnDestroy(ITag tag)
    {
        // A null tag is ignored and still reports success.
        if (null != tag)
            tag.Unresolve();
        return 0;
    }

    // Private members to unmarshal and marshal types
    internal static string __pu4tolpu2(sbyte* unMan)
    {
        return Marshal.PtrToStringAnsi((IntPtr)unMan);
    }

    /// <summary>
    /// The string is copied into an unmanaged ANSI buffer first so strncpy_s can copy it into the
    /// caller's buffer limited by nBufSize; the temporary buffer is freed afterwards.
    /// </summary>
    internal static void __strncpyToPU4(string manString, sbyte* pBuffer, int nBufSize)
    {
        IntPtr anStr = Marshal.StringToHGlobalAnsi(manString);
        strncpy_s(pBuffer, (uint)nBufSize, (sbyte*)anStr.ToPointer(), uint.MaxValue);
        Marshal.FreeHGlobal(anStr);
    }

    internal static IPSIValue __vGetValue(CSA.CSAToPSI* t, int hVal, short* error)
    {
        TableInt<TagValue> tbl = __ValueTable(t);
        TagValue val = new TagValue();
        if ( !tbl.TryGetValue(hVal, out val) )
        {
            Logger.Write("CSAToPSI::ValueGetAs<T>() - Invalid Argument", TraceEventType.Warning, Category.Critical);
            if ( null != error )
                *error = 274;
            return null;
        }
       
        // The quality-derived error is passed to the caller even when a value is present, so a
        // value can be returned together with a non-zero error.
        short nError = __TransformQuality( val ); 
        IPSIValue value = val.Value;
        if ( null == value )
        {
            // A missing value with good quality is reported as 256, because there is nothing to
            // read even though the quality claims otherwise.
            if ( 0 == nError )
            {
                Logger.Write("CSAToPSI::ValueGetAs<T>() - Illegal operation no internal value but quality good", TraceEventType.Warning, Category.Critical);
                if ( null != error )
                    *error = 256;
                return null;
            }
            else
            {
                if ( null != error )
                    *error = nError;
                return null;
            }
        }
        if ( null != error )
            *error = nError;
        return value;
    }

    // convert a PSI operation status to a CSA Error
    internal static short __TransformResult(OperationStatus status)
    {
        // Maps operation status numbers to native error numbers; any status not listed, including
        // 1, 2, 4 and 15, becomes 256.
        switch ((int)status)
        {
        case 0:
            return 0;
        case 3:
            return 274;
        case 5:
            return 272;
        case 6:
            return 434;
        case 7:
            return 257;
        case 8:
            return 32;
        case 9:
            return 405;
        case 10:
            return 403;
        case 11:
            return 23;
        case 12:
            return 22;
        case 13:
            return 281;
        case 14:
            return 424;
        case 16:
            return 402;
        case 17:
            return 12;
        case 18:
            return 21;
        case 19:
            return 53;
        case 20:
            return 24;
        case 21:
            return 54;
        case 22:
            return 9;
        case 23:
            return 25;
        case 24:
            return 259;
        default:
            return 256; 
        }
    }

    // Allocates and registers an async buffer for the given async result.
    // When it cannot be registered the buffer is released again.
    internal static void __RunAsync(ICancellableAsyncResult ar)
    {
        CSA.CSAToPSI.AsyncBuffer* pResult;
        // The 16-byte allocation holds two ints, two shorts and a GCHandle slot at offset 12.
        CSA.CSAToPSI.AsyncBuffer* pAlloc = (CSA.CSAToPSI.AsyncBuffer*)@new( 16u );
        bool success = false;
        try
        {
            pResult = (pAlloc != null) ? __CSAToPSI_AsyncBuffer_CONSTRUCT(pAlloc) : null;
            success = true;
        }
        finally
        {
            // The allocation is released only when construction throws, so a failed constructor
            // does not leak the memory.
            if ( !success )
                delete( pAlloc );
        }

        // The async result is kept reachable through the GCHandle at offset 12 while native code
        // holds the buffer.
        __RootSet((byte*)pResult + 12, ar);
        *(short*)((byte*)pResult + 10) = 4675;
        *(short*)((byte*)pResult + 8) = -1;

        *(int*)pResult = 0;
        *((int*)pResult + 1) = 0;
  
        // If the buffer cannot be added, its handle is freed before the memory is deleted, so
        // neither the handle nor the memory leaks.
        if ( !__TryAddAsyncBuffer( __asyncHandles, pResult ) )
        {
            __CSAToPSI_AsyncBuffer_CLEAN(pResult);
            delete(pResult);
        }
    }

    // Sets up the async buffer
    internal static CSA.CSAToPSI.AsyncBuffer* __CSAToPSI_AsyncBuffer_CONSTRUCT(CSA.CSAToPSI.AsyncBuffer* __inst)
    {
        __RootAlloc((byte*)__inst + 12);
        return __inst;
    }

    internal static void* __CSAToPSI_AsyncBuffer_DESTRUCT(CSA.CSAToPSI.AsyncBuffer* __inst, uint __delete_flag) 
    {
        __CSAToPSI_AsyncBuffer_CLEAN(__inst);
        // Bit 0 of the flag decides whether the memory itself is deleted after the handle is
        // freed; without it only the handle is released.
        if (( __delete_flag & 1U) != 0U )
            delete( __inst );
        return __inst;
    }

    internal static void __CSAToPSI_AsyncBuffer_CLEAN(CSA.CSAToPSI.AsyncBuffer* __inst)
    {
        __RootFree((byte*)__inst + 12);
    }
}

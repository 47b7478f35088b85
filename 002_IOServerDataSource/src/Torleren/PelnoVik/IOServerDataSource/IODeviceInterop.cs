/*
 * Connects a native I/O device, held through unmanaged pointers, to the managed tag lookup
 * interfaces and relays device events to managed subscribers. Tag existence and definition calls
 * that name a datasource drop that argument and forward to the single-argument overloads. Pending
 * asynchronous reads, writes and subscriptions are tracked in dictionaries guarded by three
 * reader-writer locks with a five-second timeout. Write completions from the device take their
 * work item out of the write table before finishing it, and FinaliseService takes all three locks
 * to detach the device and empty every table. Static and private helpers decode raw device buffers
 * into typed values, map device error codes onto quality fields, and issue operation handles.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

using Torleren.Platform.DatasourceDevelopmentKit;
using Torleren.Platform.PSI;
using Torleren.Platform.Logging;
using Torleren.Platform.Threading;
using Torleren.Platform.PluginFramework;

namespace Torleren.PelnoVik.IOServerDataSource
{
  /// <summary>
  /// Bridges a native I/O device to the managed tag definition and tag existence interfaces,
  /// and relays device status and asynchronous write completions to managed callers.
  /// </summary>
  public partial class IODeviceInterop : ITagExistsChecker, ITagDefinitionResolver, IDisposable
  {
    /// <summary>
    /// Counter behind GetNextOpHandle; it is only changed through Interlocked.Increment, so
    /// concurrent callers get distinct handles.
    /// </summary>
    long nextOperationHandle;
    long nextSubscriptionHandle;
    /// <summary>
    /// Guards writeWorkItemsAssociations; FireOnWriteCompleted holds it only long enough to take
    /// out one entry.
    /// </summary>
    ReaderWriterLock m_writeWorkItemsAssociationsLockObject;
    /// <summary>
    /// FinaliseService takes the read, write and subscription locks in that order; keeping the same
    /// order wherever more than one is held stops two threads from each waiting on a lock the other
    /// holds.
    /// </summary>
    ReaderWriterLock m_readWorkItemsAssociationsLockObject;
    ReaderWriterLock m_subscriptionsAssociationsLockObject;
    /// <summary>
    /// Milliseconds passed to AcquireWriterLock; when the time runs out the call throws
    /// ApplicationException instead of waiting further.
    /// </summary>
    static int DEFAULT_LOCK_TIMEOUT = 5000; // 5secs
    /// <summary>
    /// Set to null by FinaliseService under all three locks, so code that follows these pointers
    /// must expect null after shutdown.
    /// </summary>
    unsafe ConnectorWrapper* m_pConnectorWrapper;
    public virtual event EventHandler<StatusChangedEventArgs> OnDeviceStatusChanged;
    public virtual event EventHandler<TagEventArgs> OnTagDefinitionChange;
    public virtual event EventHandler<TagEventArgs> OnTagDefinitionDeletion;
    #region - private data -
    unsafe IIODevice* device;
    unsafe IOServerCallback* callbackInstance;

    private Dictionary<long, IOReadAsyncWorkItem> readWorkItemsAssociations;
    private Dictionary<long, IOWriteAsyncWorkItem> writeWorkItemsAssociations;
    /// <summary>
    /// Maps each subscriber back to its handle, while tagSubscriptionsAssociations maps handles to
    /// tags; both are cleared together under the subscription lock.
    /// </summary>
    private Dictionary<ISubscriptionAccessor, long> subscriptionsAssociations;
    private Dictionary<long, IOTag> tagSubscriptionsAssociations;
    #endregion

    #region - public methods -
    /// <summary>
    /// The datasource name is ignored; the result depends only on the reference.
    /// </summary>
    virtual public TagDefinition GetTagDefinition(TagReference reference, string datasource)
    {
      return GetTagDefinition(reference);
    }

    virtual public System.Boolean TagExists(TagReference reference, string datasource)
    {
      return TagExists(reference);
    }
    
    //----------------------------------------------------------------------------------------------
    public void FireStatusChange(System.Boolean status, System.Int16 priority)
    {
      // Status and priority are passed through unchanged, and handlers run synchronously on the
      // calling thread.
      raise_OnDeviceStatusChanged(this, new StatusChangedEventArgs(status, priority));
    }

    //----------------------------------------------------------------------------------------------
    protected virtual void raise_OnDeviceStatusChanged(object sender, StatusChangedEventArgs args)
    {
      // Copying the delegate first means a handler removed on another thread between the null
      // check and the call cannot become a null invocation; the other raise methods follow the
      // same pattern.
      EventHandler<StatusChangedEventArgs> handler = OnDeviceStatusChanged;
      if (handler != null)
      {
        handler(sender, args);
      }
    }

    //----------------------------------------------------------------------------------------------
    protected virtual void raise_OnTagDefinitionChange(object sender, TagEventArgs args)
    {
      EventHandler<TagEventArgs> handler = OnTagDefinitionChange;
      if (handler != null)
      {
        handler(sender, args);
      }
    }

    //----------------------------------------------------------------------------------------------
    protected virtual void raise_OnTagDefinitionDeletion(object sender, TagEventArgs args)
    {
      EventHandler<TagEventArgs> handler = OnTagDefinitionDeletion;
      if (handler != null)
      {
        handler(sender, args);
      }
    }

    /// <summary>
    /// Called by the native device when a previous asynch write operation has completed. The
    /// function looks up the corresponding async work item and notifies it that the call has been
    /// complete.
    /// </summary>
    /// <param name="operationHandle">The async handle of the operation</param>
    /// <param name="status">The status of the operation</param>
    /// <param name="deviceStatus">The device specific status</param>
    /// <param name="logWrite">Whether the write is to be logged</param>
    public void FireOnWriteCompleted(Int64 operationHandle, IAsynchReadWriteCallback.AsynchStatus status, UInt32 deviceStatus, System.Boolean logWrite)
    {
      try
      {
        // LOCK the mutex of work items associations of WRITE
        bool mutexHandled = false;
        
        // Acquired outside the inner try, so a timeout exception skips both finally blocks and
        // never releases a lock this thread does not hold; the outer catch logs it.
        m_writeWorkItemsAssociationsLockObject.AcquireWriterLock(DEFAULT_LOCK_TIMEOUT);
        try
        { 
          if (this.writeWorkItemsAssociations.ContainsKey(operationHandle))
          {
            IOWriteAsyncWorkItem writeWorkItem = null;
            try
            {
              writeWorkItem = this.writeWorkItemsAssociations[operationHandle];
              // Removing the entry before completion means a second notification for the same
              // handle finds nothing and takes the warning branch.
              writeWorkItemsAssociations.Remove(operationHandle);
            }
            finally
            {
              // UNLOCK the mutex of work items associations of WRITE
              m_writeWorkItemsAssociationsLockObject.ReleaseWriterLock();
              // Marks the lock as released so the outer finally does not release it a second time;
              // the status conversion and FinaliseCall below then run without the lock, so work
              // done by the work item does not hold up other threads waiting on it.
              mutexHandled = true;
            }
            
            // Convert the status to a write status object
            TagWriteStatus writeStatus = new TagWriteStatus(GetOperationStatusFromAsyncStatus(status, deviceStatus), new PSIValue<UInt32>(deviceStatus), logWrite);

            // Complete the call
            writeWorkItem.FinaliseCall(writeStatus);
          }
          else
          {
            // Reached for handles never registered or already completed; the lock is still held
            // here and is released by the outer finally.
            Logger.Write("IODeviceInterop::FireOnWriteCompleted(): notification for unknown write",
                                                            System.Diagnostics.TraceEventType.Warning);
          }
        }
        finally
        {
          if (!mutexHandled)
          {
            // UNLOCK the mutex of work items associations of WRITE
            m_writeWorkItemsAssociationsLockObject.ReleaseWriterLock();
          }
        }
      }
      catch (Exception ex)
      {
        // Any failure, including a lock timeout or an exception from FinaliseCall, is logged
        // rather than thrown back to the caller.
        Logger.Write("IODeviceInterop::FireOnWriteCompleted() Failed due to exception: " + ex.ToString(),
          TraceEventType.Error);
      }
    }

    //----------------------------------------------------------------------------------------------
    virtual public void InitialiseService()
    {
    }
    //----------------------------------------------------------------------------------------------
    unsafe virtual public void FinaliseService()
    {
      try
      {
        // LOCK all data members of this class
        m_readWorkItemsAssociationsLockObject.AcquireWriterLock(DEFAULT_LOCK_TIMEOUT);
        try
        {
          m_writeWorkItemsAssociationsLockObject.AcquireWriterLock(DEFAULT_LOCK_TIMEOUT);
          try
          {
            m_subscriptionsAssociationsLockObject.AcquireWriterLock(DEFAULT_LOCK_TIMEOUT);
            try
            {
              // Outstanding work items are discarded here without FinaliseCall, so their callers
              // get no completion from this path.
              device = null;
              m_pConnectorWrapper = null;
              readWorkItemsAssociations.Clear();
              writeWorkItemsAssociations.Clear();
              subscriptionsAssociations.Clear();
              tagSubscriptionsAssociations.Clear();

            }
            finally
            {
              m_subscriptionsAssociationsLockObject.ReleaseWriterLock();
            }
          }
          finally
          {
            m_writeWorkItemsAssociationsLockObject.ReleaseWriterLock();
          }
        }
        finally
        {
          m_readWorkItemsAssociationsLockObject.ReleaseWriterLock();
        }
      }
      catch (ApplicationException aex)
      {
        // A timeout on any of the three locks lands here, leaving the tables and pointers as they
        // were.
        Logger.Write("IODeviceInterop::FinaliseService(): timed out\n" + aex.ToString(), TraceEventType.Error);
      }
    }
    //----------------------------------------------------------------------------------------------
    virtual public ServiceState ServiceState
    {
      get
      {
        // Reports Online regardless of whether FinaliseService has run.
        return ServiceState.Online;
      }
    }
    //----------------------------------------------------------------------------------------------
    unsafe static public IPSIValue PSIValueFromCharArray(ITag tag, System.Byte* buffer, System.UInt32 bufferLen)
    {
      int tagCount;
      IPSIValue value = null;
      
      bool isArray = tag.DataType.IsArray;
      if (tag.DataType.IsArray)
      {
        tagCount = tag.DataType.ArraySize;
      }
      else
      {
        // Scalars use a count of zero; only the array branches read tagCount.
        tagCount = 0;
      }
      
      // Don't parse if there is no buffer
      if (buffer == null)
      {
        // Create empty tags
        if (!isArray)
        {
          // With no buffer the result is a default value, or an array sized by ArraySize, rather
          // than null.
          return IPSIValue.CreatePSIValue(tag.DataType.ValueType);
        }
        else
        {
          return IPSIValue.CreatePSIValueArray(tag.DataType.ValueType, tag.DataType.ArraySize);
        }
      }
      
      TypeCode typeCode = tag.DataType.ValueType;
      // TypeCodes without a case here, such as Double, leave value null, and the method returns
      // null.
      switch (typeCode)
      {
        case TypeCode.Boolean:
          if (isArray)
          {
            bool[] pbooleans = new bool[tagCount];
            for (int index = 0; index < tagCount; index++)
            {
              // Booleans are packed eight to a byte, least significant bit first: for bytes 0x05,
              // 0x01, indexes 0 and 2 are true, indexes 1 and 3 to 7 are false, and index 8 moves
              // to the second byte and reads true.
              int bitIndex = index % 8;

              if (bitIndex == 0 && index != 0)
              {
                // Incrementing the parameter moves only this method's copy of the pointer, not the
                // caller's.
                buffer++;
              }

              bool testValue = ((1 << bitIndex) & *buffer) == 0 ? false : true;
              pbooleans.SetValue(testValue, index);
            }

            value = new PSIValueArray<bool>(pbooleans);
          }
          else
          {
            // A scalar boolean reads only bit 0, so a byte of 0x02 yields false.
            byte byteValue = (byte)(*buffer & 0x01);
            value = new PSIValue<bool>((byteValue == 1) ? true : false);
          }
          break;

        case TypeCode.Byte:
          if (isArray)
          {
            byte[] pbytes = new byte[tagCount];
            for (int index = 0; index < tagCount; index++)
            {
              pbytes.SetValue(*(buffer + index), index);
            }

            value = new PSIValueArray<byte>(pbytes);
          }
          else
          {
            value = new PSIValue<byte>(*buffer);
          }
          break;

        case TypeCode.Int16:
          if (isArray)
          {
            short[] pints = new short[tagCount];
            for (int index = 0; index < tagCount; index++)
            {
              // Multi-byte values are read in the machine's native byte order from consecutive
              // elements of the buffer.
              pints.SetValue(*((short*)buffer + index), index);
            }

            value = new PSIValueArray<short>(pints);
          }
          else
          {
            value = new PSIValue<short>(*((short*)buffer));
          }
          break;
          
        case TypeCode.UInt16:
          if (isArray)
          {
            ushort[] pushorts = new ushort[tagCount];
            for (int index = 0; index < tagCount; index++)
            {
              pushorts.SetValue(*((ushort*)buffer + index), index);
            }

            value = new PSIValueArray<ushort>(pushorts);
          }
          else
          {
            value = new PSIValue<ushort>(*((ushort*)buffer));
          }
          break;
          
        case TypeCode.Int32:
          if (isArray)
          {
            Int32[] dints = new Int32[tagCount];
            for (int index = 0; index < tagCount; index++)
            {
              // don't change to UINT - it will cause negative values to be read incorrectly.
              dints.SetValue(*((Int32*)buffer + index), index);
            }

            value = new PSIValueArray<Int32>(dints);
          }
          else
          {
            value = new PSIValue<Int32>(*((Int32*)buffer));
          }
            break;
          
        case TypeCode.UInt32:
          if (isArray)
          {
            uint[] dwords = new uint[tagCount];
            for (int index = 0; index < tagCount; index++)
            {
              // Reading as Int32 and casting keeps the bit pattern, so a stored -1 becomes
              // 4294967295.
              dwords.SetValue((uint)*((Int32*)buffer + index), index);
            }

            value = new PSIValueArray<uint>(dwords);
          }
          else
          {
            value = new PSIValue<uint>(*((uint*)buffer));
          }
          break;
          
        case TypeCode.Single:
          if (isArray)
          {
            float[] floats = new float[tagCount];
            for (int index = 0; index < tagCount; index++)
            {
              floats.SetValue(*((float*)buffer + index), index);
            }

            value = new PSIValueArray<float>(floats);
          }
          else
          {
            value = new PSIValue<float>(*((float*)buffer));
          }
          break;
          
        case TypeCode.String:
          if (isArray)
          {
            // Elements are fixed-width slots of bufferLen divided by the count: 12 bytes for 3
            // strings gives 4 bytes each, and any bytes left over by the division are ignored.
            int textLength = (int)bufferLen / tagCount;

            string[] strings = new string[tagCount];
            byte* cPointer = buffer;
            for (int index = 0; index < tagCount; index++)
            {
              // SCADAslave does NOT NULL terminate its string, so we figure out the string length
              string str = new String((sbyte*)cPointer, 0, textLength);
              // Each slot is cut at its first zero byte; a slot with none keeps all textLength
              // characters.
              int nullIndex = str.IndexOf('\0');

              string nullTerminatedString;

              if (nullIndex == 0)
              {
                nullTerminatedString = "";
              }
              else
              {
                nullTerminatedString = nullIndex > 0 ? str.Substring(0, nullIndex) : str;
              }
              
              strings.SetValue(nullTerminatedString, index);
              cPointer += textLength;
            }

            value = new PSIValueArray<string>(strings);
          }
          else
          {
            // Example: bytes 'A', 'B', 0, 0 with bufferLen 4 give "AB", and a leading zero byte
            // gives an empty string.
            string text = new string((sbyte*)buffer, 0, (int)bufferLen);
            int nullIndex = text.IndexOf('\0');

            // SCADAslave does NOT NULL terminate its string, but might be 0 padded, so we determine
            // the end of the string
            string nullTerminatedString;
            if (nullIndex == 0)
            {
              nullTerminatedString = "";
            }
            else
            {
              nullTerminatedString = nullIndex > 0 ? text.Substring(0, nullIndex) : text;
            }

            value = new PSIValue<string>(nullTerminatedString);
          }
          break;
      }

      return value;
    }
    #endregion
    #region - private methods -
    /// <summary>
    /// Builds a Quality from a 16-bit device error code: Specific keeps the code with the 0x8000
    /// bit forced on for non-zero codes, GeneralStatus comes from the top bits, and Substatus and
    /// ExtendedSubstatus come from a lookup of exact codes.
    /// </summary>
    private Quality PSIQualityFromTorlerenError(UInt16 nTorlerenGenError)
    {
      Quality quality = new Quality();

      const UInt16 DRIVER_BIT = 0x8000;
      const UInt16 STATUS_MASK = 0xF000;

      // If the error code doesn't have the driver bit set then we set it, unless
      // the status is good (which is zero).
      if ((nTorlerenGenError & DRIVER_BIT) == 0 && nTorlerenGenError != 0)
      {
        // Example: 0x0005 becomes 0x8005, while 0 stays 0 and any code already carrying 0x8000 is
        // kept as is.
        quality.Specific = (ushort)(nTorlerenGenError | DRIVER_BIT);
      }
      else
      {
        quality.Specific = nTorlerenGenError;
      }

      // Check the error to determine the general quality
      if ((nTorlerenGenError & 0xe000) != 0)
      {
        // Any of the top three bits set means BAD; when none is set the top nibble can only be 0x0
        // or 0x1, so one of the three branches assigns GeneralStatus. These tests use the original
        // code, so 0x0005 is GOOD even though Specific became 0x8005.
        quality.GeneralStatus = QualityGeneral.BAD;
      }
      else if ((nTorlerenGenError & STATUS_MASK) == 0x1000)
      {
        // Within the 0x1000 group most codes are GOOD; the listed ones are UNCERTAIN and 0x1032 is
        // NA.
        switch (nTorlerenGenError)
        {
          case 0x100b:
          case 0x1011:
          case 0x1012:
          case 0x1024:
          case 0x1030:
          case 0x1031:
            quality.GeneralStatus = QualityGeneral.UNCERTAIN;
            break;
          case 0x1032:
            quality.GeneralStatus = QualityGeneral.NA;
            break;
          default:
            quality.GeneralStatus = QualityGeneral.GOOD;
            break;
        }
      }
      else if ((nTorlerenGenError & STATUS_MASK) == 0)
      {
        quality.GeneralStatus = QualityGeneral.GOOD;
        quality.Substatus = 0;
        quality.ExtendedSubstatus = 0;
      }

      // Codes not listed keep the substatus fields that new Quality() gave them, except the 0x0xxx
      // group cleared above. Example: 0x2001 gives Specific 0xA001, BAD, Substatus 0 and
      // ExtendedSubstatus 8.
      switch (nTorlerenGenError)
      {
        case 0x100b:
        case 0x1011:
        case 0x1012:
        case 0x101b:
        case 0x101e:
        case 0x1024:
        case 0x1030:
        case 0x1031:
        case 0x2006:
        case 0x2007:
        case 0x2008:
        case 0x200e:
        case 0x2013:
        case 0x201c:
        case 0x201f:
        case 0x2021:
        case 0x800a:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 0;
          break;

        case 0x1032:
        case 0x2003:
        case 0x2004:
        case 0x2019:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 3;
          break;

        case 0x2001:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 8;
          break;

        case 0x2009:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 10;
          break;

        case 0x2010:
        case 0x400d:
        case 0x4014:
        case 0x800f:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 4;
          break;

        case 0x201d:
          quality.Substatus = 1;
          quality.ExtendedSubstatus = 0;
          break;

        case 0x2020:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 1;
          break;

        case 0x2034:
          quality.Substatus = 8;
          quality.ExtendedSubstatus = 0;
          break;

        case 0x2035:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 2;
          break;

        case 0x2036:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 9;
          break;

        case 0x400c:
          quality.Substatus = 3;
          quality.ExtendedSubstatus = 0;
          break;

        case 0x4015:
          quality.Substatus = 6;
          quality.ExtendedSubstatus = 0;
          break;

        case 0x4016:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 7;
          break;

        case 0x4017:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 6;
          break;

        case 0x4018:
          quality.Substatus = 0;
          quality.ExtendedSubstatus = 5;
          break;
      }

      return quality;
    }

    //----------------------------------------------------------------------------------------------
    private long GetNextOpHandle()
    {
      // Interlocked.Increment wraps from long.MaxValue to long.MinValue rather than throwing; when
      // the result is -1 it is incremented once more, so -1 is not returned.
      long returnValue = Interlocked.Increment(ref nextOperationHandle);
      if (returnValue == -1)
      {
          returnValue = Interlocked.Increment(ref nextOperationHandle);
      }

      return returnValue;
    }
    #endregion

    #region IDispose implementation

    //------------------------------------------------------------------------
    /// <summary>
    /// Protected implementation of Dispose pattern.
    /// </summary>
    /// <param name="disposing">
    /// Flag indicating whether or not Dispose was called in the object.
    /// </param>
    protected virtual void Dispose(System.Boolean disposing)
    {
    }
    //------------------------------------------------------------------------
    /// <summary>
    /// Dispose the object
    /// </summary>

    public void Dispose()
    {
      // Call the virtual dispose function.  Pass true to tell that
      // it is being called from Dispose.
      Dispose(true);

      // take this object off the finalization queue
      // and prevent finalization code for this object
      // from executing two times.
      GC.SuppressFinalize(this);
    }
    #endregion

  }
}

/*
 * Turns the platform's tag requests into commands for a native I/O device and routes the device's
 * answers back. Reads, writes, subscriptions and unsubscriptions become device commands sent
 * through ConnectorModule, and the device replies through the callback block set up in the
 * constructor. Each pending read or write is kept under an operation handle, and each subscription
 * under a subscription handle mapped to its tag, so the Fire methods can find the right work item
 * or tag. The read, write and subscription tables each have their own ReaderWriterLock, and every
 * command is sent only after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Torleren.Platform.DatasourceDevelopmentKit;
using Torleren.Platform.Logging;
using Torleren.Platform.PSI;

namespace Torleren.PelnoVik.IOServerDataSource
{
  public partial class IODeviceInterop
  {
    //----------------------------------------------------------------------------------------------
    /// <summary>
    /// Wraps a native device; the device answers through a callback block that leads back to this
    /// instance.
    /// </summary>
    unsafe public IODeviceInterop(IIODevice* pDevice, ConnectorWrapper* pConnectorWrapper)
    {
      device = pDevice;
      // Kept because every command this class builds is created and sent through the connector
      // wrapper.
      m_pConnectorWrapper = pConnectorWrapper;
      m_writeWorkItemsAssociationsLockObject = new ReaderWriterLock();
      m_readWorkItemsAssociationsLockObject = new ReaderWriterLock();
      m_subscriptionsAssociationsLockObject = new ReaderWriterLock();
      readWorkItemsAssociations = new Dictionary<long, IOReadAsyncWorkItem>();
      writeWorkItemsAssociations = new Dictionary<long, IOWriteAsyncWorkItem>();
      subscriptionsAssociations = new Dictionary<ISubscriptionAccessor, long>();
      tagSubscriptionsAssociations = new Dictionary<long, IOTag>();
      // Advise comes last so that any callback the device makes finds the locks and dictionaries
      // already built.
      callbackInstance = IOServerCallback.Create(this);
      device->Advise(callbackInstance);
    }

    /// <summary>
    /// Plain pass-throughs to the native device.
    /// </summary>
    unsafe public string GetName() { return device->GetName(); }
    unsafe public bool GetMemoryMode() { return device->GetMemoryMode(); }
    unsafe public bool GetPersistMode() { return device->GetPersistMode(); }
    unsafe public short GetPriority() { return device->GetPriority(); }
    unsafe public bool IsOnline() { return device->IsOnline(); }
    unsafe public IList<string> GetStaticTagNames() { return device->GetStaticTagNames(); }

    //----------------------------------------------------------------------------------------------
    /// <summary>
    /// The device's definition of the tag, or null when the device has no tag of that name.
    /// </summary>
    unsafe virtual public TagDefinition GetTagDefinition(TagReference reference)
    {
      short index = device->GetTagIndex(reference.TagName);
      // A negative index from the device means it has no tag of that name.
      if (index < 0)
      {
        return null;
      }
      return new IOServerTagDefinition(reference, device->GetTagDefinition(index));
    }

    //----------------------------------------------------------------------------------------------
    unsafe virtual public System.Boolean TagExists(TagReference reference)
    {
      return device->GetTagIndex(reference.TagName) >= 0;
    }

    //----------------------------------------------------------------------------------------------
    /// <summary>
    /// Associates the subscription with a new handle and asks the device to publish the tag under it.
    /// </summary>
    unsafe public void Subscribe(ISubscriptionAccessor subscription, IOTag tag)
    {
      // Interlocked.Increment gives concurrent subscribers distinct handles without taking the
      // lock.
      long handle = Interlocked.Increment(ref nextSubscriptionHandle);
      m_subscriptionsAssociationsLockObject.AcquireWriterLock(DEFAULT_LOCK_TIMEOUT);
      try
      {
        // The tag is recorded before the Subscribe command goes out, so an update that arrives at
        // once can already find it by handle.
        subscriptionsAssociations[subscription] = handle;
        tagSubscriptionsAssociations[handle] = tag;
      }
      finally
      {
        m_subscriptionsAssociationsLockObject.ReleaseWriterLock();
      }
      IODevCommand* command = CreateTagCommand(IODevCommandType.Subscribe, tag);
      command->SubscriptionHandle = handle;
      ConnectorModule.SendDevCommand(m_pConnectorWrapper, command);
    }

    //----------------------------------------------------------------------------------------------
    unsafe public void UnSubscribe(ISubscriptionAccessor subscription)
    {
      long handle;
      IOTag tag;
      m_subscriptionsAssociationsLockObject.AcquireWriterLock(DEFAULT_LOCK_TIMEOUT);
      try
      {
        // An unknown subscription sends nothing; the return inside try still releases the lock in
        // finally.
        if (!subscriptionsAssociations.TryGetValue(subscription, out handle))
        {
          return;
        }
        // The tag is read before both entries are removed, because the Unsubscribe command must
        // still name it.
        tag = tagSubscriptionsAssociations[handle];
        subscriptionsAssociations.Remove(subscription);
        tagSubscriptionsAssociations.Remove(handle);
      }
      finally
      {
        m_subscriptionsAssociationsLockObject.ReleaseWriterLock();
      }
      IODevCommand* command = CreateTagCommand(IODevCommandType.Unsubscribe, tag);
      command->SubscriptionHandle = handle;
      ConnectorModule.SendDevCommand(m_pConnectorWrapper, command);
    }

    //----------------------------------------------------------------------------------------------
    unsafe public void ReadTagValue(IOReadAsyncWorkItem workItem)
    {
      IODevCommand* command = CreateTagCommand(IODevCommandType.Read, workItem.Tag);
      // The work item stays in the read table until FireOnReadCompleted gets this handle back.
      command->OperationHandle = Associate(m_readWorkItemsAssociationsLockObject, readWorkItemsAssociations, workItem);
      ConnectorModule.SendDevCommand(m_pConnectorWrapper, command);
    }

    //----------------------------------------------------------------------------------------------
    /// <summary>
    /// Sends the value to the device as its native bytes in the command's data.
    /// </summary>
    unsafe public void WriteTagValue(IOWriteAsyncWorkItem workItem)
    {
      byte[] data = CharArrayFromPSIValue(workItem.Tag, workItem.Value);
      IODevCommand* command = CreateTagCommand(IODevCommandType.Write, workItem.Tag);
      command->OperationHandle = Associate(m_writeWorkItemsAssociationsLockObject, writeWorkItemsAssociations, workItem);
      // No unmanaged buffer is allocated for empty data, so Data and DataSize keep the values
      // CreateDevCommand gave them.
      if (data.Length > 0)
      {
        // The bytes are copied into unmanaged memory so the native side can reach them; this
        // method does not free that memory.
        command->Data = Marshal.AllocHGlobal(data.Length).ToPointer();
        command->DataSize = (uint)data.Length;
        Marshal.Copy(data, 0, new IntPtr(command->Data), data.Length);
      }
      ConnectorModule.SendDevCommand(m_pConnectorWrapper, command);
    }

    //----------------------------------------------------------------------------------------------
    /// <summary>
    /// Called by the native device when a previous asynch read has completed: the read work item is
    /// finalised with the decoded value and the device's quality.
    /// </summary>
    unsafe public void FireOnReadCompleted(Int64 operationHandle, IntPtr buffer, UInt32 bufferLen, PSIQuality quality, Int64 timeStamp)
    {
      try
      {
        IOReadAsyncWorkItem readWorkItem = null;
        m_readWorkItemsAssociationsLockObject.AcquireWriterLock(DEFAULT_LOCK_TIMEOUT);
        try
        {
          // The entry is removed under the writer lock, so each handle completes at most one work
          // item; a repeated notification for the same handle is then logged as unknown.
          if (readWorkItemsAssociations.TryGetValue(operationHandle, out readWorkItem))
          {
            readWorkItemsAssociations.Remove(operationHandle);
          }
        }
        finally
        {
          m_readWorkItemsAssociationsLockObject.ReleaseWriterLock();
        }
        if (readWorkItem == null)
        {
          Logger.Write("IODeviceInterop::FireOnReadCompleted(): notification for unknown read", TraceEventType.Warning);
          return;
        }
        // The buffer is decoded with the work item's tag, which gives the value's type and layout.
        IPSIValue value = PSIValueFromCharArray(readWorkItem.Tag, (byte*)buffer, bufferLen);
        readWorkItem.FinaliseCall(new TagValue(value, PSIQualityFromTorlerenError(quality.Error), new Timestamp(timeStamp)));
      }
      catch (Exception ex)
      {
        Logger.Write("IODeviceInterop::FireOnReadCompleted() Failed due to exception: " + ex.ToString(), TraceEventType.Error);
      }
    }

    //----------------------------------------------------------------------------------------------
    /// <summary>
    /// Called by the native device with a new value for a subscription; the subscribed tag takes it
    /// with the device's quality.
    /// </summary>
    unsafe public void FireOnValueUpdated(Int64 subscriptionHandle, IntPtr buffer, UInt16 bufferLen, System.Boolean valueChanged, PSIQuality quality, Int64 timeStamp, System.Boolean forceUpdate)
    {
      try
      {
        IOTag tag = null;
        // A reader lock is enough because this path only looks the handle up.
        m_subscriptionsAssociationsLockObject.AcquireReaderLock(DEFAULT_LOCK_TIMEOUT);
        try
        {
          tagSubscriptionsAssociations.TryGetValue(subscriptionHandle, out tag);
        }
        finally
        {
          m_subscriptionsAssociationsLockObject.ReleaseReaderLock();
        }
        // An update for a handle with no tag, such as one that arrives after UnSubscribe, is
        // ignored without logging.
        if (tag != null)
        {
          tag.UpdateTagValue((byte*)buffer, bufferLen, valueChanged, PSIQualityFromTorlerenError(quality.Error), new Timestamp(timeStamp), forceUpdate);
        }
      }
      catch (Exception ex)
      {
        Logger.Write("IODeviceInterop::FireOnValueUpdated() Failed due to exception: " + ex.ToString(), TraceEventType.Error);
      }
    }

    //----------------------------------------------------------------------------------------------
    private OperationStatus GetOperationStatusFromAsyncStatus(IAsynchReadWriteCallback.AsynchStatus status, UInt32 deviceStatus)
    {
      // Only the asynch status decides the result; deviceStatus is not read.
      return status == IAsynchReadWriteCallback.AsynchStatus.Success ? OperationStatus.Success : OperationStatus.Failed;
    }

    //----------------------------------------------------------------------------------------------
    /// <summary>
    /// Keeps the work item under a new operation handle until the device completes it.
    /// </summary>
    private long Associate<T>(ReaderWriterLock lockObject, Dictionary<long, T> associations, T workItem)
    {
      // The handle is taken before the writer lock, so the lock is held only while the dictionary
      // is updated.
      long handle = GetNextOpHandle();
      lockObject.AcquireWriterLock(DEFAULT_LOCK_TIMEOUT);
      try
      {
        associations[handle] = workItem;
      }
      finally
      {
        lockObject.ReleaseWriterLock();
      }
      return handle;
    }

    //----------------------------------------------------------------------------------------------
    unsafe private IODevCommand* CreateTagCommand(IODevCommandType type, Tag tag)
    {
      IODevCommand* command = ConnectorModule.CreateDevCommand(m_pConnectorWrapper, type, device);
      // The device is asked for the tag's index by name each time a command is built.
      command->TagIndex = device->GetTagIndex(tag.Reference.TagName);
      return command;
    }

    //----------------------------------------------------------------------------------------------
    /// <summary>
    /// The inverse of PSIValueFromCharArray: booleans packed eight per byte (a scalar in bit 0),
    /// numbers in native byte order, strings in the default code page with array elements
    /// NUL-padded to one width.
    /// </summary>
    static public byte[] CharArrayFromPSIValue(ITag tag, IPSIValue value)
    {
      TypeCode typeCode = tag.DataType.ValueType;
      // A scalar is wrapped in a one-element array, so all three encodings below handle scalars
      // and arrays in the same way.
      Array items = value.IsArray ? (Array)value.Value : new object[] { value.Value };
      switch (typeCode)
      {
        case TypeCode.Boolean:
          // Worked example: 10 booleans need (10 + 7) / 8 = 2 bytes, and item 9 sets bit 9 % 8 = 1
          // of bits[9 / 8] = bits[1].
          byte[] bits = new byte[(items.Length + 7) / 8];
          for (int index = 0; index < items.Length; index++)
          {
            if (Convert.ToBoolean(items.GetValue(index)))
            {
              bits[index / 8] |= (byte)(1 << (index % 8));
            }
          }
          return bits;

        case TypeCode.String:
          // Each string is encoded before any is copied, because the widest encoding sets the
          // width of every element.
          byte[][] texts = new byte[items.Length][];
          int textLength = 0;
          for (int index = 0; index < items.Length; index++)
          {
            texts[index] = Encoding.Default.GetBytes(Convert.ToString(items.GetValue(index)));
            textLength = Math.Max(textLength, texts[index].Length);
          }
          // Worked example: "ab" and "abcd" give a width of 4 and an 8-byte buffer; "ab" is
          // followed by two zero bytes, since a new array starts zeroed.
          byte[] strings = new byte[textLength * items.Length];
          for (int index = 0; index < items.Length; index++)
          {
            texts[index].CopyTo(strings, index * textLength);
          }
          return strings;

        default:
          // The TypeCode name gives the matching System type, so TypeCode.Int32 becomes
          // System.Int32.
          Type type = Type.GetType("System." + typeCode);
          Array numbers = Array.CreateInstance(type, items.Length);
          for (int index = 0; index < items.Length; index++)
          {
            // Each element is converted to that type first so the array holds values of one
            // primitive type.
            numbers.SetValue(Convert.ChangeType(items.GetValue(index), type), index);
          }
          // Worked example: three Int32 values give Buffer.ByteLength 12, which BlockCopy copies
          // in the machine's byte order.
          byte[] bytes = new byte[Buffer.ByteLength(numbers)];
          Buffer.BlockCopy(numbers, 0, bytes, 0, bytes.Length);
          return bytes;
      }
    }
  }
}

/*
 * Connects platform tags to one IODeviceInterop. IODatasource holds that device, passes its online
 * and priority changes on to tag status, and runs its work through a SerialisedMethodInvoker
 * shared by every instance. Each IOTag takes the device from its owner the first time it is needed
 * and caches it. The tag passes the device to every read, write and property-read work item it
 * creates, and sends subscribe and unsubscribe calls to the device. The device sends values back
 * through IOTag.UpdateTagValue as raw byte buffers.
 */
using Torleren.Platform.DatasourceDevelopmentKit;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Enums;
using Torleren.Platform.PluginFramework;
using Torleren.Platform.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.IOServerDataSource
{
	/// <summary>
	/// The IO Server Tag
	/// </summary>
	public class IOTag : Tag
	{
		/// <summary>
		/// Device cache for this tag; GetLinkedDevice fills it on first use from the owning
		/// IODatasource.
		/// </summary>
		private IODeviceInterop m_LinkedDevice = null;

		/// <summary>
		/// Empty constructor
		/// </summary>
		public IOTag() : base() { }

		/// <summary>
		/// Updates the tag with a new value and new quality
		/// </summary>
		/// <param name="buffer">buffer containing character data</param>
		/// <param name="bufferLen">buffer length</param>
		/// <param name="valueChanged">if true, buffer content is valid</param>
		/// <param name="quality">New quality of the tag</param>
		/// <param name="timeStamp">Timestamp associated with the new value</param>
		/// <param name="forceUpdate">if true, forces a topological update of the tag</param>
		unsafe public void UpdateTagValue(byte *buffer, ushort bufferLen, [MarshalAs(UnmanagedType.U1)] bool valueChanged, Quality quality, Timestamp timeStamp, [MarshalAs(UnmanagedType.U1)] bool forceUpdate)
		{
			// A new value is decoded only when the device flags a change and the quality is Good.
			// Otherwise the stored value is published again with the new quality and timestamp, so
			// a Bad update keeps the last good value.
			if ((valueChanged) && (quality.GeneralStatus == GeneralStatus.Good))
			{
				IPSIValue newValue = IODeviceInterop.PSIValueFromCharArray(this, buffer, bufferLen);

				if (forceUpdate)
				{
					TagValue newTagValue = new TagValue(newValue, quality, timeStamp);
					// forceUpdate only chooses between the topological update mode and the
					// value-changed mode; the TagValue is built the same way in both branches.
					base.UpdateTagValue(newTagValue, SubscriptionUpdateMode.ForceTopologicalUpdate);
				}
				else
				{
					TagValue newTagValue = new TagValue(newValue, quality, timeStamp);
					base.UpdateTagValue(newTagValue, SubscriptionUpdateMode.ProcessValueChanged);					
				}
			}
			else
			{
				TagValue newTagValue = new TagValue(this.value.Value, quality, timeStamp);
				base.UpdateTagValue(newTagValue, SubscriptionUpdateMode.ProcessValueChanged);
			}
		}

        /// <summary>
        /// Unsubscribe this tag from its linked item in the IO Server Datasource.
        /// </summary>
        /// <param name="subscription">The subscription accessor on the tag that needs to be unsubscribed</param>
        public override void Unsubscribe(ISubscriptionAccessor subscription)
        {
            base.Unsubscribe(subscription);

            // The device drops the subscription only when the base call has left it Idle. It also
            // needs an invoker, the same guard SubscriptionCreation uses before subscribing.
            if ((this.invoker != null) && (subscription.State == SubscriptionState.Idle))
            {
                GetLinkedDevice().UnSubscribe(subscription);
            }
        }

		protected override TagReadAsyncWorkItem CreateReadWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IList<PSIAttribute> attributes)
		{
			// The device is captured when the item is created, so DoExecute does not go back
			// through the owner.
			return new IOReadAsyncWorkItem(executingMethod, callback, asyncState, method, attributes, this, GetLinkedDevice());
		}

		protected override TagWriteAsyncWorkItem CreateWriteWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IPSIValue value, int[] indices, IList<PSIAttribute> attributes, object sender)
		{
			return new IOWriteAsyncWorkItem(executingMethod, callback, asyncState, method, value, indices, attributes, this, GetLinkedDevice(), sender);
		}

		protected override TagReadPropsAsyncWorkItem CreateReadPropertiesWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IList<PropertyId> propertyIds)
		{
			return new IOReadPropsAsyncWorkItem(executingMethod, callback, asyncState, method, propertyIds, this, GetLinkedDevice());
		}

		protected override void SubscriptionCreation(ISubscriptionAccessor subscription)
		{
			if (this.invoker != null)
			{
				GetLinkedDevice().Subscribe(subscription, this);
			}
		}

		protected override void initSubscriptionParams(ref double subDeadband, ref IPSIValue subScaledValue, ref Quality subValueQuality, ref SubscriptionQuality subQuality, IList<PSIAttribute> attributes)
		{
			base.initSubscriptionParams(ref subDeadband, ref subScaledValue, ref subValueQuality, ref subQuality, attributes);

			// A null Owner passes this cast and is caught by the check below; an owner of another
			// datasource type throws here.
			IODatasource iosource = (IODatasource)(this.Owner);

			if ((iosource != null) && (!iosource.MemoryMode))
			{
				// Outside memory mode, new subscriptions start with BadWaitingForInitalData until
				// the device delivers a first value.
				subValueQuality = Quality.BadWaitingForInitalData;
			}
		}

		private IODeviceInterop GetLinkedDevice()
		{
			if (m_LinkedDevice != null)
			{
				return m_LinkedDevice;
			}

			// The first call assumes Owner is an IODatasource; later calls return the cached
			// reference.
			m_LinkedDevice = ((IODatasource)(this.Owner)).GetLinkedDevice();

			return m_LinkedDevice;
		}
	}

	/// <summary>
	/// The IO Server Datasource
	/// </summary>
	[ImplementsService(typeof(Torleren.Platform.PSI.IDatasource))]
	[ServiceImplementer]
	public class IODatasource : Datasource<IOTag>
	{
		private IODeviceInterop linkedDevice = null;
		/// <summary>
		/// Static, so every IODatasource shares one serialised invoker.
		/// </summary>
		private static SerialisedMethodInvoker ioServerInvoker = new SerialisedMethodInvoker();

		public IODatasource(IODeviceInterop proxy, string name)
			: base(name)
		{
			linkedDevice = proxy;

			linkedDevice.OnDeviceStatusChanged += new EventHandler<StatusChangedEventArgs>(LinkedDevice_OnDeviceStatusChanged);

			// The handler is attached before the current state is read, so a change between the
			// two steps still arrives. This call seeds tag status, because the event only reports
			// changes that come later.
			updateTagStatus(new StatusChangedEventArgs(linkedDevice.IsOnline(), linkedDevice.GetPriority()));
			Invoker = ioServerInvoker;
		}

		/// <summary>
		/// Returns the IODeviceInterop instance linked to this datasource.
		/// </summary>
		public IODeviceInterop GetLinkedDevice()
		{
			return linkedDevice;
		}

		private void LinkedDevice_OnDeviceStatusChanged(object sender, StatusChangedEventArgs e)
		{
			// Events with null arguments are ignored and leave tag status unchanged.
			if (e != null)
			{
				updateTagStatus(e);
			}
		}
	}

	/// <summary>
	/// The Read asynchronous work item.
	/// </summary>
	public class IOReadAsyncWorkItem : TagReadAsyncWorkItem
	{
		IODeviceInterop m_LinkedDevice = null;

		public IOReadAsyncWorkItem(System.Reflection.MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IList<PSIAttribute> attributes, Tag tag, IODeviceInterop linkedDevice)
            : base(executingMethod, callback, asyncState, method, attributes, tag)
		{
			m_LinkedDevice = linkedDevice;
		}

		public IODeviceInterop GetLinkedDevice()
		{
			return m_LinkedDevice;
		}

        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool DoExecute(MethodInvoker invoker, ref bool bFinalised)
        {
			bFinalised = false;

			// A completed item returns false and never reaches the device.
			if (this.IsCompleted)
			{
				return false;
			}

			// The device gets the work item itself and answers it later; returning true only
			// reports that the read was handed on.
			m_LinkedDevice.ReadTagValue(this);

			return true;
        }
	}

	/// <summary>
	/// The Write asynchronous work item.
	/// </summary>
	public class IOWriteAsyncWorkItem : TagWriteAsyncWorkItem
	{
		IODeviceInterop m_LinkedDevice = null;

		public IOWriteAsyncWorkItem(System.Reflection.MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IPSIValue value, int[] indices, 
			IList<PSIAttribute> attributes, Tag tag, IODeviceInterop linkedDevice, object sender)
            : base(executingMethod, callback, asyncState, method, value, indices, attributes, tag, sender)
		{
			m_LinkedDevice = linkedDevice;
		}

		public IODeviceInterop GetLinkedDevice()
		{
			return m_LinkedDevice;
		}

        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool DoExecute(MethodInvoker invoker, ref bool bFinalised)
        {
			bFinalised = false;

			// Same guard as the read item: a completed write is not sent to the device again.
			if (this.IsCompleted)
			{
				return false;
			}

			// The device receives the whole work item, including value and indices, and completes
			// it later.
			m_LinkedDevice.WriteTagValue(this);

			return true;
        }
	}
}

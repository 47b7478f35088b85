/*
 * Extends the tag property-read work item so it also holds a linked device, which callers fetch
 * through GetLinkedDevice; its execute step does no reading of its own.
 */
namespace Torleren.PelnoVik.IOServerDataSource
{
	using Torleren.Platform.DatasourceDevelopmentKit;
	using Torleren.Platform.PSI;
	using Torleren.Platform.Threading;
	using System;
	using System.Collections.Generic;
	using System.Reflection;

	public class IOReadPropsAsyncWorkItem : TagReadPropsAsyncWorkItem
	{
		public IOReadPropsAsyncWorkItem(MethodBase executingMethod, CancellableAsyncCallback callback, object asyncState, Delegate method, IList<PropertyId> propertyIds, Tag tag, IODeviceInterop linkedDevice) : base(executingMethod, callback, asyncState, method, propertyIds, tag)
		{
			m_LinkedDevice = linkedDevice;
		}

		public IODeviceInterop GetLinkedDevice()
		{
			return m_LinkedDevice;
		}

		/// <summary>
		/// Does no work here: it sets bFinalised to false and returns true only while IsCompleted
		/// is still false.
		/// </summary>
		protected override bool DoExecute(MethodInvoker invoker, ref bool bFinalised)
		{
			bFinalised = false;
			return !this.IsCompleted;
		}

		private IODeviceInterop m_LinkedDevice;
	}
}

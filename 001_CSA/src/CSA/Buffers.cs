using System;
using System.Collections.Generic;
using Torleren.Platform.Threading;
using Torleren.Platform.PSI;
using System.Runtime.InteropServices;

namespace CSA
{
	/// <summary>
	/// buffer structure for async Tag operations.
	/// </summary>
	internal partial class AsyncBuffer : IEquatable<AsyncBuffer>, IDisposable
	{
		public enum Operation
		{
			Read			            = 0,
			ReadProperty		    	= 1,
			Write			       	    = 2
		} 
		
		public unsafe void* pInst;	
		public Int32 tagValue;
		public bool bValueCreated;
		public AsyncBuffer.Operation AsyncOp;
		public IntPtr clusterName;
		public IntPtr tagName;
		public ITag tagRef;
		public ICancellableAsyncResult result;

		public unsafe AsyncBuffer()
		{
			this.fnCallBack = 0;
			this.pInst = (void*)0;	
			// A value of -1 marks the tag value as not yet set.
			this.tagValue = -1;
			this.bValueCreated = false;
			this.AsyncOp = AsyncBuffer.Operation.Read;
			this.tagName = IntPtr.Zero;
			this.tagRef = null;
			this.result = null;

		}

		private void ReleaseStrings()
		{
			this.CleanStrings();
		}

		/// <summary>
		/// Determines whether two object instances are equal.
		/// </summary>
		/// <param name="other"></param>
		/// <returns>True if the specified System.Object is equal to the current System.Object; otherwise, false.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public override bool Equals(object other)
		{
			return other != null && this.GetType() == other.GetType() && this.Equals((AsyncBuffer)other);
		}

		/// <summary>
		/// Determines whether two object instances are equal.
		/// </summary>
		/// <param name="other"></param>
		/// <returns>True if the specified System.Object is equal to the current System.Object; otherwise, false.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual unsafe bool Equals(AsyncBuffer other)
		{
			// Equality uses the callback, instance pointer and tag reference, and GetHashCode
			// combines the same fields so equal buffers hash alike.
			return other != null && this.fnCallBack == other.fnCallBack && this.pInst == other.pInst && this.tagRef == other.tagRef;
		}

		public override unsafe int GetHashCode()
		{
			// The tag reference must be set before hashing, because a null tagRef throws here.
			return this.tagRef.GetHashCode() ^ (Int32)this.pInst ^ (Int32)this.fnCallBack;
		}


        /// <summary>
        /// Cache the tag name if it will be needed during the callback. 
        /// Any previously stored names are released and replaced. 
        /// </summary>
        /// <param name="clusterName">cluster name</param>
        /// <param name="tagName">tagname</param>
        public unsafe void StoreTagName(sbyte* clusterName, sbyte* tagName)
        {
            // A null tag name leaves the stored names untouched, including the old cluster name.
            if (tagName != null)
            {
                if (this.tagName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(this.tagName);
                }
                if (this.clusterName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(this.clusterName);        
                }

                // The length includes the terminating null so the copy stays a valid C string.
                Int32 len =	   (Int32)CSAModule.strlen(tagName) + 1;
				this.tagName = Marshal.AllocHGlobal(len);
                CSAModule.memcpy(this.tagName.ToPointer(), tagName, (UInt32)len); 
                if (clusterName != null)
                {
                    Int32 len2 = (Int32)CSAModule.strlen(clusterName) + 1;
                    this.clusterName = Marshal.AllocHGlobal(len2);
                    CSAModule.memcpy(this.clusterName.ToPointer(), clusterName, (UInt32)len2);
                }
                else
                {
                    // Clears the field after the free above, so no stale pointer to released
                    // memory remains when no cluster name is given.
                    this.clusterName = IntPtr.Zero;
                }
            } 
        }

		/// <summary>
		/// Both branches release the unmanaged strings, so disposal and finalization free them the
		/// same way.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.CleanStrings();
			}
			else
			{
				this.CleanStrings();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// buffer for tag subscriptions
	/// </summary>
	internal partial class EventBuffer 
	{
		public ITag			tagRef;					// referance to the subscribed tag		
		public Int32		hSubscription;			// point back to the parent subscriptions
		public SubsEvent    eventType;              // type of event

		public unsafe void* pInst;	

		/// <summary>
		/// Determines whether two object instances are equal.
		/// </summary>
		/// <param name="other"></param>
		/// <returns>True if the specified System.Object is equal to the current System.Object; otherwise, false.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public override bool Equals(object other)
		{
			return other != null && this.GetType() == other.GetType() && this.Equals((EventBuffer)other);
		}

		/// <summary>
		/// Determines whether two object instances are equal.
		/// </summary>
		/// <param name="other"></param>
		/// <returns>True if the specified System.Object is equal to the current System.Object; otherwise, false.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual unsafe bool Equals(EventBuffer other)
		{
			// Two buffers for the same subscription and callback differ only when their event
			// types differ.
			return other != null && this.fnCallBack == other.fnCallBack && this.pInst == other.pInst && this.hSubscription == other.hSubscription && this.eventType == other.eventType;
		}

		public override unsafe int GetHashCode()
		{
			return ((Int32)this.eventType ^ this.hSubscription ^ (Int32)this.pInst ^ (Int32)this.fnCallBack);
		}

		/// <summary>
		/// respond to a tag event and pass back to the c++ callback function.
		/// each tag event has a single event buffer
		/// </summary>
		/// <param name="src">source of event</param>
		/// <param name="ea">event arguments</param>
		public unsafe void SubsEventFired<EA>(Object src, EA ea) where EA : EventArgs
		{
			CSAToPSI.TorlerenPSIMessage* msg;
			CSAToPSI.TorlerenPSIMessage* mem = (CSAToPSI.TorlerenPSIMessage*)CSAModule.@new(16u);
			bool constructed = false;
			try
			{
				// If InitMessage throws, constructed stays false and the finally block frees the
				// raw allocation; once it returns, ownership moves to msg.
				msg = (mem != null) ? CSAModule.InitMessage(mem) : null;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					CSAModule.delete(mem);
				}
			}

			// The message is 16 bytes: two ints at offsets 0 and 4, two shorts at 8 and 10, and
			// the event buffer reference at offset 12, so these offsets must match the native
			// message layout.
			CSAModule.SetEventBuffer((EventBufferRoot*)((byte*)msg + 12), this);
			*(short*)((byte*)msg + 10) = 4674;
			*(short*)((byte*)msg + 8) = -1;
			*(int*)msg = 0;
			*(int*)((byte*)msg + 4) = 0;
	
			// On a successful post the native window owns the message and must clean and delete
			// it; only a failed post frees it here.
			if (!CSAModule.PostMessage(CSAModule.hWindow, msg))
			{
				CSAModule.CleanMsg(msg);
				CSAModule.delete(msg);
			}
		}
	}

	internal class CSASubscription
	{
		public ISubscription		    subscription;
		/// <summary>
		/// Holds every event buffer hooked to this subscription so each can be found and unhooked
		/// later.
		/// </summary>
		public LinkedList<EventBuffer>  eventsHooked;
	}

}

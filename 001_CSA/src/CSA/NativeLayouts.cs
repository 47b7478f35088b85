using System;
using System.Runtime.InteropServices;

namespace CSA
{
	/// <summary>
	/// The gateway interface handed to the native caller; a CSAToPSI block starts with it.
	/// </summary>
	internal struct ICSA
	{
	}

	/// <summary>
	/// Native CSAToPSI block: the ICSA interface at offset 0, then GCHandle slots (4 bytes each)
	/// at 8 value table, 12 subscription table, 16 tag table, 28 cookie lock, 36 cookie map and
	/// 64 cluster manager.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 68)]
	internal struct CSAToPSI
	{
		/// <summary>16 bytes; its GCHandle slot is at offset 12.</summary>
		[StructLayout(LayoutKind.Sequential, Size = 16)]
		internal struct EventBufferHolder
		{
		}

		/// <summary>Async completion queued for the native side: ints 0, 0, shorts -1, 4675, then the async result's slot at offset 12.</summary>
		[StructLayout(LayoutKind.Sequential, Size = 16)]
		internal struct AsyncBuffer
		{
		}

		/// <summary>Tag event posted to the native window: ints 0, 0, shorts -1, 4674, then the event buffer's slot at offset 12.</summary>
		[StructLayout(LayoutKind.Sequential, Size = 16)]
		internal struct TorlerenPSIMessage
		{
		}
	}

	/// <summary>
	/// Licensing bookkeeping: GCHandle slots at 4 (tag to event buffer) and 8 (tag to counted
	/// size), and the running total as an int at 12.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct LicensedTags
	{
	}

	/// <summary>A GCHandle slot holding an EventBuffer.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct EventBufferRoot
	{
	}

	internal partial class AsyncBuffer
	{
		// Native CSA callback completing the operation; 0 when none.
		public nint fnCallBack;

		/// <summary>
		/// Releases the cached tag and cluster names and clears both fields.
		/// </summary>
		public void CleanStrings()
		{
			if (this.tagName != IntPtr.Zero)
				Marshal.FreeHGlobal(this.tagName);
			if (this.clusterName != IntPtr.Zero)
				Marshal.FreeHGlobal(this.clusterName);
			this.tagName = IntPtr.Zero;
			this.clusterName = IntPtr.Zero;
		}
	}

	internal partial class EventBuffer
	{
		// Native CSA callback told of the event; 0 when none.
		public nint fnCallBack;
	}
}

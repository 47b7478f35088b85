using System;

namespace Torleren.PelnoVik.RuntimeManager
{
	/// <summary>
	/// The different health state of a CicectProcess object.
	/// </summary>
	public enum InstanceStateEnum
	{
		/// <summary>
		/// Order matters if values are stored or compared as integers; append new states at the
		/// end.
		/// </summary>
		Stopped,
		Starting,
		Running,
		Synchronizing,
		Stopping,
		Hanging,
        Exception
    }

	/// <summary>
	/// The Stop Type specifies the type of stop.
	/// </summary>
	public enum StopTypeEnum
	{
		Exit,
		/// <summary>
		/// Explicit value 2 leaves 1 unused, so values do not follow declaration order.
		/// </summary>
		Abort = 2,
	}

	public enum CommunicationMessageTypeEnum
	{
		/// <summary>
		/// Message kinds exchanged between processes; both sides must agree on the numeric values,
		/// so append only.
		/// </summary>
		Starting,
		Started,
		Stopping,
		Stopped,
		HeartBeat,
		VerboseOpen,
		VerboseMsg,
		VerboseGas,
		VerboseClose,
        Status,
        Kernel,
        Stop,
        VerboseErrMsg,
        RestartProcess,
        Exception,
        ExceptionCompleted
    }
}

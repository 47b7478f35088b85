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
		/// <summary>
		/// A normal stop is an exit; a stop while the process is starting aborts its start.
		/// </summary>
		Normal = Exit,
		Start = Abort,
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
        ExceptionCompleted,
        /// <summary>
        /// Other names for Starting and VerboseErrMsg, the values the processes send.
        /// </summary>
        Start = Starting,
        VerboseError = VerboseErrMsg
    }
}

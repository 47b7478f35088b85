using System;

namespace Torleren.PelnoVik.RuntimeManager
{
	/// <summary>
	/// An object to represent the current status of a given ITorlerenProcess
	/// </summary>
	public class ProcessStatus
	{
		public ProcessStatus(ITorlerenProcess proc) : this()
		{
			proc.InstanceMessageReceived += new MessageReceivedEventHandler(instanceMessageReceived);
		}

		/// <summary>
		/// Starts as Stopped with no exit flags, so a fresh status is never treated as an abnormal
		/// exit.
		/// </summary>
		private ProcessStatus()
		{
			gas				= 0;
			state			= InstanceStateEnum.Stopped;

			abnormalExit	= false;
			exceptionExit	= false;

			message			= string.Empty;

			keepMessage		= false;
		}

		private InstanceStateEnum state;
		private bool abnormalExit;
		private bool exceptionExit;
		private string message;
		private int gas;
		private bool keepMessage;

		#region Public Interface

		public event EventHandler StateChanged;
		public event EventHandler MessageChanged;
		public event EventHandler GasChanged;

		public InstanceStateEnum State
		{
			get 
			{ 
				return state;
			}
			set 
			{ 
				lock(stateLock)
				{
					if(state != value)
					{
						InstanceStateEnum newState	= value;
						InstanceStateEnum oldState	= this.state;

						// Going to Stopped from Exception marks an exception exit. Going to
						// Stopped from any state other than Stopping or Hanging marks an abnormal
						// exit. Any state other than Stopped clears both flags, so they only
						// describe the latest stop.
						if(newState == InstanceStateEnum.Stopped)
						{
							if(oldState == InstanceStateEnum.Exception)
							{
								exceptionExit	= true;
							}
							else if( oldState != InstanceStateEnum.Stopping &&
									 oldState != InstanceStateEnum.Hanging) 
							{ 
								// Abnormal exit
								abnormalExit	= true; 
							}
						}
						else
						{
							exceptionExit	= false;
							abnormalExit	= false;
						}

						state				= value; 
						// The gas is reset silently here, so no GasChanged event is raised for it.
						gas					= 0;

						onStateChanged(EventArgs.Empty);

						// An error message kept by VerboseErrMsg survives state changes until a
						// Stopping or VerboseOpen message clears keepMessage.
						if(!keepMessage && message != string.Empty)
						{
							message			= string.Empty;

							onMessageChanged(EventArgs.Empty);
						}
					}
				}
			}
		}

		public bool AbnormalExit
		{
			get 
			{
				return abnormalExit; 
			}
		}

		public bool ExceptionExit
		{
			get 
			{
				return exceptionExit; 
			}
		}

		public string Message
		{
			get 
			{ 
				return message; 
			}
			set 
			{
				lock(stateLock)
				{
					if(message != value)
					{
						message			= value; 
						gas				= 0;

						onMessageChanged(EventArgs.Empty);
					}
				}
			}
		}

		public int Gas
		{
			get 
			{ 
				return gas; 
			}
			set 
			{
				// Clamped to the 0 to 100 percent range, e.g. -5 gives 0 and 150 gives 100.
				int newValue			= (value < 0 ? 0 : value);
				newValue				= (newValue > 100 ? 100 : newValue);

				lock(stateLock)
				{
					if(gas != newValue)
					{
						gas				= newValue; 

						onGasChanged(EventArgs.Empty);
					}
				}
			}
		}

		public override string ToString()
		{
			return "State(" + state + ", " + message + ", " + gas + ")";
		}

		#endregion
		
		#region Event-handling methods

		private object stateLock = new object();

		/// <summary>
		/// Start and Started go through multipleUpdate, which skips the State setter. A transition
		/// to Starting or Running therefore leaves the exit flags and keepMessage as they were.
		/// </summary>
		private void instanceMessageReceived(object sender, MessageReceivedEventArgs e)
		{
			if(e.Message.MsgType == CommunicationMessageTypeEnum.Start)
			{
				// Change the State
				// Set the message to empty
				// Set the gas bar to zero
				multipleUpdate(InstanceStateEnum.Starting, string.Empty, 0);
			}
			else if(e.Message.MsgType == CommunicationMessageTypeEnum.Started)
			{
				// Change the State
				// Set the message to empty
				// Set the gas bar to zero
				multipleUpdate(InstanceStateEnum.Running, string.Empty, 0);
			}
			else if(e.Message.MsgType == CommunicationMessageTypeEnum.Stopping)
			{
				// Change the State
				// Set the message to empty
				// Set the gas bar to zero
				this.State			= InstanceStateEnum.Stopping;

				keepMessage			= false;
			}
			else if(e.Message.MsgType == CommunicationMessageTypeEnum.VerboseOpen)
			{
				// Reset the message and the gas bar
				multipleUpdate(this.state, string.Empty, 0);

				// Allow messages to be updated
				keepMessage			= false;
			}
			else if(e.Message.MsgType == CommunicationMessageTypeEnum.VerboseClose)
			{
				// Reset the message and the gas bar
				multipleUpdate(this.state, string.Empty, 0);
			}
			else if(e.Message.MsgType == CommunicationMessageTypeEnum.VerboseMsg)
			{
				if(! keepMessage)
				{
					// Update the message but not the gas bar
					this.Message	= e.Message.StringField;
				}
			}
			else if(e.Message.MsgType == CommunicationMessageTypeEnum.VerboseErrMsg)
			{
				// Update the message and set the 'keepMessage' to true so new VerboseMsgs do not
				// override the Err Message
				this.Message		= e.Message.StringField;
				// Later VerboseMsg and VerboseGas messages are ignored until keepMessage is
				// cleared.
				keepMessage			= true;
			}
			else if(e.Message.MsgType == CommunicationMessageTypeEnum.VerboseGas)
			{
				if(! keepMessage)
				{
					// Update gas bar but not the message
					this.Gas		= e.Message.IntField;
				}
			}
			else if(e.Message.MsgType == CommunicationMessageTypeEnum.Exception)
			{
				State				= InstanceStateEnum.Exception;
			}
			else if(e.Message.MsgType == CommunicationMessageTypeEnum.ExceptionCompleted)
			{
				// Exception recovery has finished, so the process is stopped
				State				= InstanceStateEnum.Stopped;
			}
		}

		/// <summary>
		/// Events are raised while stateLock is held. A handler that blocks on another thread which
		/// is waiting to update this status would deadlock.
		/// </summary>
		private void multipleUpdate(InstanceStateEnum state, string message, int gas)
		{
			lock(stateLock)
			{
				if(this.state != state)
				{
					this.state		= state;

					this.onStateChanged(EventArgs.Empty);
				}

				if(this.message != message)
				{
					this.message	= message;

					this.onMessageChanged(EventArgs.Empty);
				}

				if(this.gas != gas)
				{
					this.gas		= gas;

					this.onGasChanged(EventArgs.Empty);
				}
			}
		}

		#endregion

		#region OnEvent Methods

		private void onStateChanged(EventArgs e)
		{
			if (StateChanged != null)
			{
				StateChanged(this, e);
			}
		}

		private void onMessageChanged(EventArgs e)
		{
			if (MessageChanged != null)
			{
				MessageChanged(this, e);
			}
		}

		private void onGasChanged(EventArgs e)
		{
			if (GasChanged != null)
			{
				GasChanged(this, e);
			}
		}
		#endregion

	}
}

/*
 * Carries one message between processes as a plain value: an object ID, the sender's process ID, a
 * message type, and one integer and one string payload. MessageReceivedEventArgs wraps such a
 * value so that an event can hand it to its handlers.
 */
using System;

using Torleren.PelnoVik.RuntimeManager.Resources;

namespace Torleren.PelnoVik.RuntimeManager
{
	public class MessageReceivedEventArgs : EventArgs
    {
        private CommunicationMessage message;

        public MessageReceivedEventArgs(CommunicationMessage comMsg)
        {
            this.Message = comMsg;
        }

        public CommunicationMessage Message
        {
            set 
            { 
                this.message = value; 
            }
            get 
            { 
                return this.message; 
            }
        }
    }

    /// <summary>
    /// Because this is a struct, assigning it copies the fields. ID and StringField still point to
    /// the same objects after a copy.
    /// </summary>
    public struct CommunicationMessage
    {
        public const int BroadCastID = 0;

        public CommunicationMessage(object id, int processID, CommunicationMessageTypeEnum msgType, int msgIntField, string msgStringField)
        {
            this.ID = id;
            this.ProcessID = processID;
            this.MsgType = msgType;
            this.IntField = msgIntField;
            this.StringField = msgStringField;
        }

        public object ID;
        public Int32 ProcessID;
        public CommunicationMessageTypeEnum MsgType;
        public int IntField;
        public string StringField;
    }
}

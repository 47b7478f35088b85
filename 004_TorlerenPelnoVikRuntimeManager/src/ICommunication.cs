/*
 * Defines a message channel that sends CommunicationMessage objects, reports success as a bool,
 * and raises MessageReceived for incoming ones.
 */
using System;

namespace Torleren.PelnoVik.RuntimeManager
{
    public delegate void MessageReceivedEventHandler(Object sender, MessageReceivedEventArgs e);

    public interface ICommunication
    {
        event MessageReceivedEventHandler MessageReceived;
        void ClearMessageReceived();
        bool SendMessage(CommunicationMessage comMsg);
    }
}

// Stand-in for the Torleren.Platform SDK's messaging sessions (Torleren.Platform.Net, Torleren.Platform.Net.Session):
// an in-memory session that hands each sent message to its peer.
using System;

namespace Torleren.Platform.Net
{
    public interface IMessage
    {
    }

    public class SessionEventArgs : EventArgs
    {
        public SessionEventArgs(IMessage message)
        {
            Message = message;
        }

        public IMessage Message { get; private set; }
    }
}

namespace Torleren.Platform.Net.Session
{
    using Torleren.Platform.Net;

    /// <summary>Session states; a session can carry messages only when Active.</summary>
    public enum SessionStates
    {
        Idle = 0,
        Connecting = 1,
        Connected = 2,
        Negotiating = 3,
        Authenticating = 4,
        Active = 5,
        Closing = 6,
        Closed = 7
    }

    public interface ISession
    {
        SessionStates State { get; }

        bool Send(IMessage message);
    }

    /// <summary>
    /// In-memory session. Send hands the message to the peer's MessageReceived handlers and returns
    /// true only when both ends are Active and the peer has a handler to take it.
    /// </summary>
    public class Session : ISession
    {
        public Session(SessionStates state)
        {
            State = state;
        }

        public SessionStates State { get; set; }

        public Session Peer { get; private set; }

        public event EventHandler<SessionEventArgs> MessageReceived;

        public event EventHandler<SessionEventArgs> Closed;

        public static void Connect(Session first, Session second)
        {
            first.Peer = second;
            second.Peer = first;
        }

        public bool Send(IMessage message)
        {
            Session peer = Peer;
            if (State != SessionStates.Active || peer == null || peer.State != SessionStates.Active)
                return false;
            EventHandler<SessionEventArgs> handler = peer.MessageReceived;
            if (handler == null)
                return false;
            handler(peer, new SessionEventArgs(message));
            return true;
        }

        /// <summary>Ends the session and tells its Closed handlers.</summary>
        public void Close()
        {
            State = SessionStates.Closed;
            EventHandler<SessionEventArgs> handler = Closed;
            if (handler != null)
                handler(this, new SessionEventArgs(null));
        }
    }
}

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Torleren.PelnoVik.TimeSynchronization.Networking.Messages;

namespace Torleren.PelnoVik.TimeSynchronization.Networking
{
    /// <summary>
    /// Asks a <see cref="TimeServer"/> for its time over one lasting TCP connection.
    /// </summary>
    public sealed class TimeClient : IDisposable
    {
        /// <summary>
        /// Short, because the callers wait for a connect or an answer on threads they join.
        /// </summary>
        private const int TimeoutMilliseconds = 2000;

        private readonly string _timeSourceHostName;
        private readonly int _port;
        private Socket _socket;

        public TimeClient(string timeSourceHostName, int port)
        {
            _timeSourceHostName = timeSourceHostName;
            _port = port;
        }

        public string TimeSourceHostName
        {
            get { return _timeSourceHostName; }
        }

        public bool Connected
        {
            get { return _socket != null; }
        }

        /// <summary>
        /// Connects to the time source, unless already connected; false when its name is unknown or no
        /// address of it answers.
        /// </summary>
        public bool Connect()
        {
            if (Connected)
            {
                return true;
            }

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(_timeSourceHostName);
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }

            foreach (IPAddress address in addresses)
            {
                if (address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = true;
                socket.ReceiveTimeout = TimeoutMilliseconds;
                socket.SendTimeout = TimeoutMilliseconds;
                try
                {
                    IAsyncResult result = socket.BeginConnect(address, _port, null, null);
                    if (result.AsyncWaitHandle.WaitOne(TimeoutMilliseconds))
                    {
                        socket.EndConnect(result);
                        _socket = socket;
                        return true;
                    }
                }
                catch (SocketException)
                {
                }
                socket.Close();
            }
            return false;
        }

        /// <summary>
        /// Sends one request on the open connection and reads its answer; false on any error, which also
        /// closes the connection.
        /// </summary>
        public bool GetRemoteTime(ref SystemTime remoteTime)
        {
            Socket socket = _socket;
            if (socket != null)
            {
                try
                {
                    socket.Send(TimeRequest.ToBytes());
                    byte[] answer = new byte[TimeResponse.Length];
                    if (Message.Receive(socket, answer) && TimeResponse.TryParse(answer, ref remoteTime))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                Disconnect();
            }
            return false;
        }

        /// <summary>
        /// Closes the connection, if any. A call blocked on it in another thread then returns false.
        /// </summary>
        public void Disconnect()
        {
            Socket socket = Interlocked.Exchange(ref _socket, null);
            if (socket != null)
            {
                socket.Close();
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}

/*
 * Runs a small TCP time server on one port. Start opens a listener and a background thread that
 * accepts connections. Each accepted socket is recorded in _clients and served by its own
 * background thread, which answers every one-byte time request with the current UTC clock until
 * the client sends anything else or the connection ends. _clients is shared by the accept thread,
 * the serve threads and Stop, and is only touched under its lock. Stop closes the listener, waits
 * for the accept thread, then closes every client still recorded.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Torleren.PelnoVik.TimeSynchronization.Networking.Messages;

namespace Torleren.PelnoVik.TimeSynchronization.Networking
{
    /// <summary>
    /// Answers the <see cref="TimeRequest"/>s of any number of <see cref="TimeClient"/>s, each on its own
    /// lasting connection, with this computer's clock in UTC.
    /// </summary>
    public sealed class TimeServer : IDisposable
    {
        private readonly int _port;
        private readonly List<Socket> _clients = new List<Socket>();
        private TcpListener _listener;
        private Thread _listenThread;

        public TimeServer(int port)
        {
            _port = port;
        }

        /// <summary>
        /// Listens on every address of this computer; throws a SocketException when the port is taken.
        /// </summary>
        public void Start()
        {
            // A second Start while running does nothing; after Stop has cleared _listener, the
            // server can be started again.
            if (_listener == null)
            {
                TcpListener listener = new TcpListener(IPAddress.Any, _port);
                listener.Start();
                _listener = listener;
                _listenThread = new Thread(Listen);
                _listenThread.Name = "TimeServerListenThread";
                _listenThread.IsBackground = true;
                _listenThread.Start(listener);
            }
        }

        /// <summary>
        /// Stops listening and closes every client connection.
        /// </summary>
        public void Stop()
        {
            // The exchange lets only the first of several Stop calls do the shutdown.
            TcpListener listener = Interlocked.Exchange(ref _listener, null);
            if (listener != null)
            {
                // Stopping the listener makes the blocked AcceptSocket throw, which ends Listen.
                // Joining that thread before closing the clients means no new client can be added
                // after the list is cleared.
                listener.Stop();
                _listenThread.Join();
                lock (_clients)
                {
                    foreach (Socket client in _clients)
                    {
                        client.Close();
                    }
                    _clients.Clear();
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Listen(object listener)
        {
            while (true)
            {
                Socket client;
                try
                {
                    // Each caught exception comes from the listener being stopped or unusable, and
                    // ends the accept loop.
                    client = ((TcpListener)listener).AcceptSocket();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }

                client.NoDelay = true;
                lock (_clients)
                {
                    _clients.Add(client);
                }
                Thread serveThread = new Thread(Serve);
                serveThread.Name = "TimeServerClientThread";
                serveThread.IsBackground = true;
                serveThread.Start(client);
            }
        }

        private void Serve(object state)
        {
            Socket client = (Socket)state;
            try
            {
                byte[] request = new byte[TimeRequest.Length];
                // Any byte other than TimeRequest.Code, or a closed connection, ends the loop; a
                // socket closed by Stop surfaces as one of the caught exceptions.
                while (Message.Receive(client, request) && (request[0] == TimeRequest.Code))
                {
                    client.Send(TimeResponse.ToBytes(CommonTimeMethods.GetLocalSystemTime()));
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (_clients)
            {
                // When Stop has already cleared the list, Remove finds nothing, and closing the
                // socket a second time is harmless.
                _clients.Remove(client);
            }
            client.Close();
        }
    }
}

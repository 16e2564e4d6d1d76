/*
 * Runs a loopback TCP relay that accepts connections and pipes each one, in both directions, to a
 * second loopback port. Each accepted client gets its own outgoing connection to the target, and
 * both sockets are recorded so that Stop can close every pair at once along with the listener.
 * Start can be called again after Stop, and it listens on the same port as before.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZalveRia.Tests
{
    // Forwards loopback connections to the farm server; stopping it is the server going away for this phone only.
    internal sealed class Relay : IDisposable
    {
        private readonly int _target;
        /// <summary>
        /// Holds both ends of every relayed pair; it is locked because the accept loop adds to it
        /// while Stop may be clearing it.
        /// </summary>
        private readonly List<TcpClient> _open = new List<TcpClient>();
        private TcpListener _listener;

        public Relay(int target)
        {
            _target = target;
            Start();
        }

        public int Port { get; private set; }

        public void Start()
        {
            // On the first call Port is 0, so the system picks a free port; later calls bind that
            // same port again, so clients keep the same address across a stop and start.
            _listener = new TcpListener(IPAddress.Loopback, Port);
            // Lets the port be bound again right after Stop, while the old sockets are still
            // closing.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Accept(_listener);
        }

        private async Task Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    var server = new TcpClient();
                    // The target connection is opened only after a client arrives, so each client
                    // gets its own server socket.
                    await server.ConnectAsync(IPAddress.Loopback, _target);
                    lock (_open)
                    {
                        _open.Add(client);
                        _open.Add(server);
                    }
                    // When either copy ends, the other side's socket is disposed, so a close on
                    // one end ends the whole pair.
                    _ = client.GetStream().CopyToAsync(server.GetStream()).ContinueWith(_ => server.Dispose());
                    _ = server.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Dispose());
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        public void Stop()
        {
            // Stopping the listener makes the pending accept throw, which ends the loop through
            // the empty catch.
            _listener.Stop();
            lock (_open)
            {
                _open.ForEach(c => c.Dispose());
                _open.Clear();
            }
        }

        public void Dispose() => Stop();
    }
}

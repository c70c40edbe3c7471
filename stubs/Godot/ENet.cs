// Stand-in for the Godot engine: ENet's multiplayer peer as plain TCP on the loopback, a line of
// JSON a packet. The host is peer 1 and sends each client its id as the first line.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Godot
{
    public class ENetMultiplayerPeer : MultiplayerPeer
    {
        private readonly Dictionary<long, Link> _links = new();
        private TcpListener _listener;
        private int _maxClients, _id = 1, _nextId = 2;
        private TcpClient _client;
        private Task _connecting;

        internal override bool IsServer => _listener != null;
        public override int GetUniqueId() => _id;

        public Error CreateServer(int port, int maxClients = 32)
        {
            try
            {
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
            }
            catch (SocketException)
            {
                _listener = null;
                return Error.CantCreate;
            }
            _maxClients = maxClients;
            return Error.Ok;
        }

        public Error CreateClient(string address, int port)
        {
            IPAddress ip;
            if (string.IsNullOrWhiteSpace(address)) return Error.CantResolve;
            try
            {
                ip = IPAddress.TryParse(address, out ip) ? ip : Dns.GetHostAddresses(address).First();
            }
            catch (SocketException)
            {
                return Error.CantResolve;
            }
            _id = 0; // until the host sends it
            _client = new TcpClient();
            _connecting = _client.ConnectAsync(ip, port);
            return Error.Ok;
        }

        public override void Close()
        {
            _listener?.Stop();
            _listener = null;
            _client?.Close();
            foreach (var link in _links.Values) link.Client.Close();
            _links.Clear();
        }

        internal override void Send(long peerId, string packet)
        {
            foreach (var (id, link) in _links)
                if (peerId == 0 || peerId == id) link.Write(packet);
        }

        public override void Poll()
        {
            while (_listener?.Pending() == true)
            {
                var client = _listener.AcceptTcpClient();
                if (_links.Count >= _maxClients)
                {
                    client.Close();
                    continue;
                }
                long id = _nextId++;
                _links[id] = new Link(client);
                _links[id].Write(id.ToString());
                Received.Enqueue((id, null));
            }
            if (_connecting?.IsCompleted == true)
            {
                // A connection that fails is dropped without a word here, where Godot's
                // multiplayer emits connection_failed.
                if (_connecting.IsCompletedSuccessfully) _links[1] = new Link(_client);
                _connecting = null;
            }
            foreach (var (id, link) in _links)
                foreach (var line in link.ReadLines())
                {
                    if (_id != 0) Received.Enqueue((id, line));
                    else
                    {
                        _id = int.Parse(line);
                        Received.Enqueue((1, null));
                    }
                }
        }

        private class Link
        {
            internal readonly TcpClient Client;
            private readonly List<byte> _buffer = new();

            internal Link(TcpClient client) { Client = client; }

            internal void Write(string line)
            {
                // A peer that has gone is only skipped on writes here and is never reported;
                // Godot's multiplayer emits peer_disconnected for it.
                try { Client.GetStream().Write(Encoding.UTF8.GetBytes(line + "\n")); }
                catch (IOException) { } // the other copy has gone
            }

            internal List<string> ReadLines()
            {
                var chunk = new byte[4096];
                while (Client.Available > 0) _buffer.AddRange(chunk[..Client.GetStream().Read(chunk)]);
                var lines = new List<string>();
                for (int end; (end = _buffer.IndexOf((byte)'\n')) >= 0; _buffer.RemoveRange(0, end + 1))
                    lines.Add(Encoding.UTF8.GetString(_buffer.GetRange(0, end).ToArray()));
                return lines;
            }
        }
    }
}

// Stand-in for the Godot engine: the multiplayer API (RPCs between copies of the program), its
// peers, and the spawner that makes the host's new nodes again on the other copies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Godot
{
    public class MultiplayerApi : GodotObject
    {
        public enum RpcMode { Disabled, AnyPeer, Authority }

        private const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly SceneTree _tree;

        internal MultiplayerApi(SceneTree tree) { _tree = tree; }

        public MultiplayerPeer MultiplayerPeer { get; set; } = new OfflineMultiplayerPeer();
        public event Action<long> PeerConnected;
        public bool IsServer() => MultiplayerPeer.IsServer;
        public int GetUniqueId() => MultiplayerPeer.GetUniqueId();
        public int GetRemoteSenderId() => (int)_sender;
        private long _sender; // the peer whose call runs now, 0 outside of one

        // An [Rpc] method aimed at peer peerId (0: every peer) is sent to the other copies it is aimed
        // at, and runs on this copy too when it is aimed here and CallLocal allows it.
        internal Error Call(Node node, long peerId, string method, object[] args)
        {
            var (info, rpc) = RpcMethod(node, method);
            if (rpc == null) return Error.Failed;
            if (peerId != GetUniqueId()) MultiplayerPeer.Send(peerId, JsonSerializer.Serialize(new Packet { Path = node.GetPath(), Method = method, Args = args }));
            if (rpc.CallLocal && (peerId == 0 || peerId == GetUniqueId())) Invoke(info, node, args, GetUniqueId());
            return Error.Ok;
        }

        private void Invoke(MethodInfo info, Node node, object[] args, long sender)
        {
            var outer = _sender;
            _sender = sender;
            info.Invoke(node, args);
            _sender = outer;
        }

        private static (MethodInfo, RpcAttribute) RpcMethod(Node node, string method)
        {
            var info = node?.GetType().GetMethod(method, Methods);
            return (info, info?.GetCustomAttribute<RpcAttribute>());
        }

        internal void Spawned(MultiplayerSpawner spawner, Node node) =>
            MultiplayerPeer.Send(0, JsonSerializer.Serialize(new Packet { Path = spawner.GetPath(), Scene = node.SceneFilePath, Name = node.Name }));

        // Takes what the peer received: new peers, spawns, and calls to the node at the same path here.
        internal void Poll()
        {
            MultiplayerPeer.Poll();
            while (MultiplayerPeer.Received.TryDequeue(out var received))
            {
                if (received.Packet == null)
                {
                    PeerConnected?.Invoke(received.From);
                    continue;
                }
                var packet = JsonSerializer.Deserialize<Packet>(received.Packet);
                var node = _tree.Root.GetNode<Node>(packet.Path);
                if (packet.Scene != null)
                {
                    (node as MultiplayerSpawner)?.Spawn(packet.Scene, packet.Name);
                    continue;
                }
                var (info, rpc) = RpcMethod(node, packet.Method);
                // Authority methods are taken only from the host, the authority of every node.
                if (rpc == null || rpc.Mode == RpcMode.Disabled || rpc.Mode == RpcMode.Authority && received.From != 1) continue;
                var parameters = info.GetParameters();
                Invoke(info, node, packet.Args.Select((arg, i) => ((JsonElement)arg).Deserialize(parameters[i].ParameterType)).ToArray(), received.From);
            }
        }

        private class Packet
        {
            public string Path { get; set; }
            public string Method { get; set; }
            public object[] Args { get; set; }
            public string Scene { get; set; }
            public string Name { get; set; }
        }
    }

    public class MultiplayerPeer : GodotObject
    {
        // What came in, in order: a packet from a peer, or a new peer (no packet).
        internal readonly Queue<(long From, string Packet)> Received = new();
        internal virtual bool IsServer => true;
        public virtual int GetUniqueId() => 1;
        public virtual void Close() { }
        public virtual void Poll() { }
        internal virtual void Send(long peerId, string packet) { }
    }

    // No connection: this copy is the host (id 1), with no one to send to.
    public class OfflineMultiplayerPeer : MultiplayerPeer { }

    public class MultiplayerSpawner : Node
    {
        private readonly List<string> _scenes = new();
        public string SpawnPath { get; set; } = "";
        public event Action<Node> Spawned;

        public void AddSpawnableScene(string path) => _scenes.Add(path);

        public override void _Ready()
        {
            GetNode<Node>(SpawnPath).ChildEnteredTree += node =>
            {
                if (Multiplayer.IsServer() && _scenes.Contains(node.SceneFilePath)) Multiplayer.Spawned(this, node);
            };
        }

        internal void Spawn(string scene, string name)
        {
            var node = GD.Load<PackedScene>(scene).Instantiate<Node>();
            node.Name = name;
            GetNode<Node>(SpawnPath).AddChild(node);
            Spawned?.Invoke(node);
        }
    }
}

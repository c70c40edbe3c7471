// Stand-in for the Godot engine: objects, nodes, attributes, math and random numbers.
// StringName and NodePath are plain strings here, and Variant is object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Godot
{
    public enum Error { Ok, Failed, CantCreate, CantResolve }

    [AttributeUsage(AttributeTargets.Property)] public class ExportAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class GlobalClassAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(MultiplayerApi.RpcMode mode = MultiplayerApi.RpcMode.Authority) { Mode = mode; }
        public MultiplayerApi.RpcMode Mode { get; }
        public bool CallLocal { get; set; }
    }

    public class GodotObject : IDisposable
    {
        public SignalAwaiter ToSignal(GodotObject source, string signal) => new SignalAwaiter(source, signal);
        public void Dispose() { }

        // Signals are C# events named in PascalCase: "timeout" is Timeout.
        internal static string Pascal(string snake) => string.Concat(snake.Split('_').Select(w => char.ToUpper(w[0]) + w[1..]));
    }

    // Awaits a signal without arguments; the code after the await runs when the signal is emitted.
    public class SignalAwaiter : INotifyCompletion
    {
        private Action _continuation;
        public SignalAwaiter(GodotObject source, string signal)
        {
            // The handler stays attached, so every later emission runs the continuation again,
            // whereas Godot's awaiter connects for one emission only; an event whose type is not
            // Action makes AddEventHandler throw here.
            source.GetType().GetEvent(GodotObject.Pascal(signal)).AddEventHandler(source, (Action)(() => { IsCompleted = true; _continuation?.Invoke(); }));
        }
        public bool IsCompleted { get; private set; }
        public SignalAwaiter GetAwaiter() => this;
        public void OnCompleted(Action continuation) => _continuation = continuation;
        /// <summary>
        /// Always an empty array in this stub; Godot's awaiter returns the arguments the signal was
        /// emitted with.
        /// </summary>
        public object[] GetResult() => System.Array.Empty<object>();
    }

    public class Node : GodotObject
    {
        private static int _autoNames;
        private readonly List<Node> _children = new();
        private bool _readied;
        internal SceneTree Tree;

        public string Name { get; set; } = "";
        public string SceneFilePath { get; set; } = "";
        public event Action<Node> ChildEnteredTree;

        public virtual void _Ready() { }
        public SceneTree GetTree() => Tree;
        public Node GetParent() => Parent;
        internal Node Parent { get; private set; }
        public bool IsInsideTree() => Tree != null;
        public MultiplayerApi Multiplayer => Tree.GetMultiplayer();
        public Collections.Array<Node> GetChildren() => new(_children);
        public string GetPath() => Parent == null ? "/" + Name : Parent.GetPath() + "/" + Name;

        public void AddChild(Node node)
        {
            // Unnamed nodes and clashing names get an "@Type@N" name, as in Godot.
            if (node.Name == "" || _children.Any(c => c.Name == node.Name)) node.Name = $"@{node.GetType().Name}@{++_autoNames}";
            node.Parent = this;
            _children.Add(node);
            if (Tree == null) return;
            ChildEnteredTree?.Invoke(node);
            node.Enter(Tree);
        }

        public void RemoveChild(Node node)
        {
            _children.Remove(node);
            node.Parent = null;
            node.Exit();
        }

        /// <summary>
        /// Here the node is only taken off its parent at the end of the frame, and nothing happens
        /// when it is outside the tree; Godot deletes the object itself.
        /// </summary>
        public void QueueFree() => Tree?.FreeQueue.Add(this);

        // Enters the tree top-down; _Ready runs once, children before their parent.
        internal void Enter(SceneTree tree)
        {
            Tree = tree;
            foreach (var child in _children.ToList()) child.Enter(tree);
            if (_readied) return;
            _readied = true;
            _Ready();
        }

        private void Exit()
        {
            Tree = null;
            foreach (var child in _children) child.Exit();
        }

        public T GetNode<T>(string path) where T : class
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            Node node = this;
            if (path.StartsWith("/")) (node, parts) = (Tree.Root, parts[1..]);
            foreach (var part in parts)
                node = part == ".." ? node?.Parent : node?._children.FirstOrDefault(c => c.Name == part);
            return (T)(object)node;
        }

        public Tween CreateTween()
        {
            var tween = new Tween(this);
            Tree.Tweens.Add(tween);
            return tween;
        }

        public Error Rpc(string method, params object[] args) => Multiplayer.Call(this, 0, method, args);
        public Error RpcId(long peerId, string method, params object[] args) => Multiplayer.Call(this, peerId, method, args);

        // What the node shows on the console display, or null.
        internal virtual string Show() => null;
        internal virtual bool Shown => true;
        // Takes a typed command aimed at the node: a press (no value) or a value; returns what went wrong.
        internal virtual string Input(string value) => Name + " can't be used";
    }

    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vector3 Normalized()
        {
            float length = MathF.Sqrt(X * X + Y * Y + Z * Z);
            return length == 0 ? this : this * (1 / length);
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
    }

    public struct Color
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    }

    public static class Mathf
    {
        public static int RoundToInt(float s) => (int)MathF.Round(s);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static double Min(double a, double b) => Math.Min(a, b);
    }

    public static partial class GD
    {
        private static Random _random = new();
        /// <summary>
        /// Only the low 32 bits of the seed are kept, and System.Random gives other numbers than
        /// Godot's generator for the same seed.
        /// </summary>
        public static void Seed(ulong seed) => _random = new Random((int)seed);
        public static float Randf() => _random.NextSingle();
        public static int RandRange(int from, int to) => _random.Next(from, to + 1);
    }
}

namespace Godot.Collections
{
    public class Array<T> : List<T>
    {
        public Array() { }
        public Array(IEnumerable<T> items) : base(items) { }
    }
}

// Stand-in for the Godot engine: the scene tree and its frame loop, timers and tweens, with the
// console in place of the renderer (what shows is printed) and of the input devices (typed commands).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Godot
{
    public class SceneTree : GodotObject
    {
        private readonly MultiplayerApi _multiplayer;
        private readonly List<SceneTreeTimer> _timers = new();
        private readonly ConcurrentQueue<string> _input = new();
        internal readonly List<Tween> Tweens = new();
        internal readonly List<Node> FreeQueue = new();
        private string _nextScene;
        private string _shown;

        public Node Root { get; } = new Node { Name = "root" };
        public Node CurrentScene { get; private set; }
        public bool HasQuit { get; private set; }

        // Starts the project: the autoloads, then the main scene, as project.godot lists them.
        public SceneTree()
        {
            _multiplayer = new MultiplayerApi(this);
            Root.Enter(this);
            string section = "", mainScene = null;
            foreach (var line in File.ReadLines(ProjectSettings.GlobalizePath("res://project.godot")))
            {
                if (line.StartsWith("[")) section = line;
                else if (line.StartsWith("run/main_scene=")) mainScene = line.Split('"')[1];
                else if (section == "[autoload]" && line.Contains('='))
                {
                    var node = (Node)Activator.CreateInstance(GD.ClassOf(line.Split('"')[1]));
                    node.Name = line[..line.IndexOf('=')];
                    Root.AddChild(node);
                }
            }
            ChangeSceneToFile(mainScene);
            Step(0);
        }

        public MultiplayerApi GetMultiplayer() => _multiplayer;
        public void Quit(int exitCode = 0) => HasQuit = true;

        public Error ChangeSceneToFile(string path)
        {
            _nextScene = path;
            return Error.Ok;
        }

        public SceneTreeTimer CreateTimer(double timeSec)
        {
            var timer = new SceneTreeTimer { TimeLeft = timeSec };
            _timers.Add(timer);
            return timer;
        }

        // The program's loop: a frame about every 16 ms of real time, commands read from standard input.
        public int Run()
        {
            new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) _input.Enqueue(line); }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            for (double last = 0, now; !HasQuit; last = now)
            {
                Thread.Sleep(16);
                now = clock.Elapsed.TotalSeconds;
                Step(now - last);
            }
            _multiplayer.MultiplayerPeer.Close();
            return 0;
        }

        // Moves time on by whole frames of 1/60 s, for tests.
        public void Advance(double seconds)
        {
            for (double time = 0; time < seconds; time += 1 / 60.0) Step(1 / 60.0);
        }

        // One frame: network, typed commands, timers, tweens, then what waits for the frame's end.
        private void Step(double delta)
        {
            _multiplayer.Poll();
            if (_input.TryDequeue(out var line)) Command(line); // one a frame, so that each sees the last one's scene
            foreach (var timer in _timers.ToList())
                if ((timer.TimeLeft -= delta) <= 0)
                {
                    _timers.Remove(timer);
                    timer.Fire();
                }
            foreach (var tween in Tweens.ToList())
                if (!tween.Step(delta)) Tweens.Remove(tween);
            foreach (var node in FreeQueue) node.GetParent()?.RemoveChild(node);
            FreeQueue.Clear();
            if (_nextScene != null)
            {
                if (CurrentScene != null) Root.RemoveChild(CurrentScene);
                CurrentScene = GD.Load<PackedScene>(_nextScene).Instantiate<Node>();
                _nextScene = null;
                Root.AddChild(CurrentScene);
            }
            Display();
        }

        // NAME presses a button (by name or text), NAME=VALUE types into a field or picks an item,
        // click NAME left-clicks a fighter.
        public void Command(string line)
        {
            line = line.Trim();
            bool click = line.StartsWith("click ");
            int equals = line.IndexOf('=');
            string name = click ? line[6..].Trim() : equals > 0 ? line[..equals] : line;
            var node = Visible(Root).FirstOrDefault(n => n.Name == name || n is Button button && button.Text == name);
            string error = node == null ? "nothing visible is named " + name
                : click ? node.GetChildren().OfType<Area3D>().FirstOrDefault()?.Click() ?? name + " can't be clicked"
                : node.Input(equals > 0 ? line[(equals + 1)..] : null);
            if (error != null) Console.WriteLine("! " + error);
        }

        private static IEnumerable<Node> Visible(Node node) =>
            node.Shown ? node.GetChildren().SelectMany(Visible).Prepend(node) : Enumerable.Empty<Node>();

        // Prints the visible controls and fighters when what shows has changed, and new console lines once.
        private void Display()
        {
            var lines = new List<string>();
            Collect(Root, lines);
            string screen = string.Join("\n", lines);
            if (screen == _shown) return;
            _shown = screen;
            Console.WriteLine($"== {CurrentScene?.Name} ==\n{screen}");
        }

        private static void Collect(Node node, List<string> lines)
        {
            if (!node.Shown) return;
            if (node is RichTextLabel console) foreach (var line in console.TakeNewLines()) Console.WriteLine("> " + line);
            string shown = node.Show();
            if (shown != null) lines.Add(node.Name.StartsWith("@") ? shown : shown == "" ? node.Name : $"{node.Name}: {shown}");
            // A 3D body's line already holds what its children show.
            if (shown == null || node is not Node3D)
                foreach (var child in node.GetChildren()) Collect(child, lines);
        }
    }

    public class SceneTreeTimer : GodotObject
    {
        public double TimeLeft { get; set; }
        public event Action Timeout;
        internal void Fire() => Timeout?.Invoke();
    }

    public class PropertyTweener : GodotObject
    {
        internal GodotObject Target;
        internal PropertyInfo Property;
        internal object From, To;
        internal double Duration;
    }

    // Steps run one after the other; a tween stops when the node that made it leaves the tree.
    public class Tween : GodotObject
    {
        private readonly Node _owner;
        private readonly Queue<PropertyTweener> _steps = new();
        private double _elapsed;

        internal Tween(Node owner) { _owner = owner; }

        public PropertyTweener TweenProperty(GodotObject obj, string property, object finalVal, double duration)
        {
            var step = new PropertyTweener { Target = obj, Property = obj.GetType().GetProperty(Pascal(property)), To = finalVal, Duration = duration };
            _steps.Enqueue(step);
            return step;
        }

        internal bool Step(double delta)
        {
            _elapsed += delta;
            while (_owner.IsInsideTree() && _steps.TryPeek(out var step))
            {
                step.From ??= step.Property.GetValue(step.Target);
                double weight = Math.Min(1, _elapsed / step.Duration);
                step.Property.SetValue(step.Target, step.From is Vector3 from && step.To is Vector3 to ? from + (to - from) * (float)weight : weight < 1 ? step.From : step.To);
                if (weight < 1) return true;
                _elapsed -= step.Duration;
                _steps.Dequeue();
            }
            return false;
        }
    }
}

// Stand-in for the Godot engine: the controls and 3D nodes the game uses, each knowing what it
// shows on the console display and what a typed command does to it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public enum HorizontalAlignment { Left, Center, Right, Fill }
    public enum VerticalAlignment { Top, Center, Bottom, Fill }
    public enum MouseButton { None, Left, Right, Middle }

    public class Control : Node
    {
        public enum LayoutPreset { FullRect = 15 }
        public enum MouseFilterEnum { Stop, Pass, Ignore }

        public bool Visible { get; set; } = true;
        public Vector2 CustomMinimumSize { get; set; }
        public MouseFilterEnum MouseFilter { get; set; }
        /// <summary>
        /// Does nothing in this stub, unlike Godot, where it moves the control's anchors to the
        /// preset and, when keepOffsets is false, resets its offsets to fill the parent.
        /// </summary>
        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) { }
        /// <summary>
        /// Ignores its arguments in this stub; Godot sets the theme font size of that name for this
        /// control only.
        /// </summary>
        public void AddThemeFontSizeOverride(string name, int fontSize) { }
        internal override bool Shown => Visible;
    }

    public class Label : Control
    {
        public string Text { get; set; } = "";
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        internal override string Show() => Text.Trim().Replace("\n", " | ");
    }

    public class Button : Control
    {
        public string Text { get; set; } = "";
        public bool Disabled { get; set; }
        public event Action Pressed;
        internal override string Show() => Disabled ? (Text + " [disabled]").Trim() : Text;

        internal override string Input(string value)
        {
            if (value != null || Disabled) return (Name.StartsWith("@") ? Text : Name) + (Disabled ? " is disabled" : " is a button");
            Pressed?.Invoke();
            return null;
        }
    }

    public class OptionButton : Button
    {
        private readonly List<(string Text, int Id)> _items = new();
        private int _selected = -1;
        public event Action<long> ItemSelected;

        public void AddItem(string label, int id = -1)
        {
            _items.Add((label, id < 0 ? _items.Count : id));
            if (_selected < 0) _selected = 0;
        }
        public void Select(int idx) => _selected = idx;
        public int GetSelectedId() => _selected < 0 ? -1 : _items[_selected].Id;
        public int GetItemIndex(int id) => _items.FindIndex(item => item.Id == id);
        internal override string Show() =>
            string.Join(" | ", _items.Select((item, i) => i == _selected ? $"[{item.Text}]" : item.Text)) + (Disabled ? " [disabled]" : "");

        // The item is picked by its text or its position, as a user's pick fires ItemSelected.
        internal override string Input(string value)
        {
            int index = _items.FindIndex(item => item.Text == value);
            if (index < 0 && !int.TryParse(value, out index) || index < 0 || index >= _items.Count) return Name + " has no item " + value;
            if (Disabled) return Name + " is disabled";
            Select(index);
            ItemSelected?.Invoke(index);
            return null;
        }
    }

    public class LineEdit : Control
    {
        public string Text { get; set; } = "";
        public bool Editable { get; set; } = true;
        internal override string Show() => Text;

        internal override string Input(string value)
        {
            if (value == null || !Editable) return Name + (Editable ? " takes NAME=TEXT" : " is read-only");
            Text = value;
            return null;
        }
    }

    public class Range : Control
    {
        /// <summary>
        /// Stored as given here, with no clamping; Godot's Range clamps Value between its minimum
        /// and MaxValue.
        /// </summary>
        public double Value { get; set; }
        public double MaxValue { get; set; } = 100;
        internal override string Show() => Value.ToString();
    }

    public class SpinBox : Range
    {
        public bool Editable { get; set; } = true;

        internal override string Input(string value)
        {
            if (!double.TryParse(value, out double number) || !Editable) return Name + (Editable ? " takes NAME=NUMBER" : " is read-only");
            Value = number;
            return null;
        }
    }

    public class ProgressBar : Range
    {
        internal override string Show() => $"{Value}/{MaxValue}";
    }

    public class HBoxContainer : Control { }

    public class ColorRect : Control
    {
        /// <summary>
        /// Starts as all zeros here (transparent black), unlike Godot's ColorRect, whose color
        /// defaults to opaque white.
        /// </summary>
        public Color Color { get; set; }
    }

    // Text is printed on the console display a line at a time, as it comes, BBCode included.
    public class RichTextLabel : Control
    {
        private int _shownLength;
        public bool BbcodeEnabled { get; set; }
        public string Text { get; private set; } = "";
        public void AppendText(string bbcode) => Text += bbcode;

        public void Clear()
        {
            Text = "";
            _shownLength = 0;
        }

        internal IEnumerable<string> TakeNewLines()
        {
            int end = Text.LastIndexOf('\n') + 1;
            if (end <= _shownLength) return Enumerable.Empty<string>();
            var lines = Text[_shownLength..(end - 1)].Split('\n');
            _shownLength = end;
            return lines;
        }
    }

    public class Node3D : Node
    {
        public bool Visible { get; set; } = true;
        public Vector3 Position { get; set; }

        public Vector3 GlobalPosition
        {
            // Only parent positions are added here, so a parent's rotation or scale is ignored;
            // Godot applies the parent's whole transform in both directions.
            get => GetParent() is Node3D parent ? parent.GlobalPosition + Position : Position;
            set => Position = GetParent() is Node3D parent ? value - parent.GlobalPosition : value;
        }

        internal override bool Shown => Visible;

        // A clickable body (one with an Area3D) shows on one line what its children show:
        // bars, effect icons, and the markers that are visible.
        internal override string Show() => GetChildren().Any(c => c is Area3D) ? string.Join("  ", Parts(this)) : null;

        private static IEnumerable<string> Parts(Node node) =>
            node.GetChildren().Where(c => c.Shown && c is not Area3D).SelectMany(c =>
                c.Show() is string shown ? new[] { c.Name.StartsWith("@") ? shown : $"{c.Name} {shown}".Trim() }
                : c is Node3D && c.GetChildren().Count == 0 ? new[] { c.Name }
                : Parts(c));
    }

    public class Label3D : Node3D
    {
        public string Text { get; set; } = "";
        public Color Modulate { get; set; }
        internal override string Show() => Text;
    }

    public class Camera3D : Node3D
    {
        public bool Current { get; set; }
        /// <summary>
        /// Only sets this camera's flag here; in Godot the camera that was current before stops
        /// being current.
        /// </summary>
        public void MakeCurrent() => Current = true;
    }

    public class Area3D : Node3D
    {
        public event Action<Node, Godot.InputEvent, Vector3, Vector3, long> InputEvent;

        internal string Click()
        {
            // The camera argument is null in this stub, where Godot passes the camera whose view
            // picked the body.
            InputEvent?.Invoke(null, new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left }, GlobalPosition, new Vector3(0, 1, 0), 0);
            return null;
        }
    }

    public class InputEvent : GodotObject { }

    public class InputEventMouseButton : InputEvent
    {
        public bool Pressed { get; set; }
        public MouseButton ButtonIndex { get; set; }
    }
}

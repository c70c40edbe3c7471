// Stand-in for the Godot engine: resources, res:// paths, the resource cache and the reader of
// text resources (.tres); scenes are node trees that the start registers in place of .tscn files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Godot
{
    public class Resource : GodotObject
    {
        // Copies the exported properties; with subresources, the resources they hold are copied too
        // (never those inside arrays).
        public Resource Duplicate(bool subresources = false)
        {
            var copy = (Resource)Activator.CreateInstance(GetType());
            foreach (var property in GetType().GetProperties().Where(p => p.IsDefined(typeof(ExportAttribute), true)))
            {
                var value = property.GetValue(this);
                property.SetValue(copy, subresources && value is Resource resource ? resource.Duplicate(true) : value);
            }
            return copy;
        }
    }

    public class PackedScene : Resource
    {
        private Func<Node> _build;
        private string _path;

        public static void Register(string path, Func<Node> build) => GD.Loaded[path] = new PackedScene { _build = build, _path = path };

        public T Instantiate<T>() where T : class
        {
            var node = _build();
            node.SceneFilePath = _path;
            return (T)(object)node;
        }
    }

    public class DirAccess : GodotObject
    {
        private string _path;
        private string[] _entries;
        private int _next;
        private bool _currentIsDir;

        public static DirAccess Open(string path)
        {
            string folder = ProjectSettings.GlobalizePath(path);
            return Directory.Exists(folder) ? new DirAccess { _path = folder } : null;
        }

        public Error ListDirBegin()
        {
            _entries = Directory.GetFileSystemEntries(_path).Order(StringComparer.Ordinal).ToArray();
            _next = 0;
            return Error.Ok;
        }

        public string GetNext()
        {
            if (_next >= _entries.Length) return "";
            string entry = _entries[_next++];
            _currentIsDir = Directory.Exists(entry);
            return Path.GetFileName(entry);
        }

        public bool CurrentIsDir() => _currentIsDir;
    }

    public static class ProjectSettings
    {
        // res:// is the folder of project.godot, found above the program's own folder.
        private static readonly string ProjectFolder = FindProject(new DirectoryInfo(AppContext.BaseDirectory));

        private static string FindProject(DirectoryInfo folder) =>
            File.Exists(Path.Combine(folder.FullName, "project.godot")) ? folder.FullName : FindProject(folder.Parent);

        public static string GlobalizePath(string path) => path.StartsWith("res://") ? Path.Combine(ProjectFolder, path[6..]) : path;
    }

    public static partial class GD
    {
        internal static readonly Dictionary<string, object> Loaded = new();

        // Loads a resource once per path, as Godot caches them.
        public static T Load<T>(string path) where T : class
        {
            if (!Loaded.TryGetValue(path, out var resource) && File.Exists(ProjectSettings.GlobalizePath(path)))
                Loaded[path] = resource = new TextResource().Read(ProjectSettings.GlobalizePath(path));
            return resource as T;
        }

        // The C# class of a script file, by its name, as Godot ties a script to its class.
        internal static Type ClassOf(string script) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(Path.GetFileNameWithoutExtension(script))).First(t => t != null);
    }

    // Reads a .tres file: each section with properties is made as the class of its script, then its
    // properties are set; [sub_resource]s are kept by id for the ones after them, the [resource] is returned.
    internal class TextResource
    {
        private readonly Dictionary<string, object> _references = new();
        private string _text;
        private int _position;

        internal Resource Read(string file)
        {
            Resource made = null;
            string id = null;
            var properties = new List<string[]>();
            foreach (var line in File.ReadLines(file).Append("[end]"))
            {
                if (line.StartsWith("["))
                {
                    if (properties.Count > 0)
                    {
                        made = Make(properties);
                        if (id != null) _references["SubResource" + id] = made;
                    }
                    properties.Clear();
                    id = Attribute(line, "id");
                    if (line.StartsWith("[ext_resource")) _references["ExtResource" + id] = Attribute(line, "path");
                }
                else if (line.Contains(" = ")) properties.Add(line.Split(" = ", 2));
            }
            return made;
        }

        // A section header's name="value", or null.
        private static string Attribute(string header, string name) =>
            header.Contains($" {name}=\"") ? header.Split($" {name}=\"")[1].Split('"')[0] : null;

        private Resource Make(List<string[]> properties)
        {
            var type = GD.ClassOf((string)Parse(properties.First(p => p[0] == "script")[1]));
            var resource = (Resource)Activator.CreateInstance(type);
            foreach (var property in properties.Where(p => p[0] != "script"))
            {
                var info = type.GetProperty(property[0]);
                info.SetValue(resource, Convert(Parse(property[1]), info.PropertyType));
            }
            return resource;
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return Enum.ToObject(type, value);
            if (value is not List<object> items) return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            var list = (IList)Activator.CreateInstance(type);
            foreach (var item in items) list.Add(Convert(item, type.GetGenericArguments()[0]));
            return list;
        }

        private object Parse(string text)
        {
            (_text, _position) = (text, 0);
            return Value();
        }

        // A value: "string", [list], number, true/false/null, SubResource("id"), ExtResource("id"),
        // or a constructor such as Array[Type]([list]).
        private object Value()
        {
            while (_text[_position] == ' ') _position++;
            if (_text[_position] == '"')
            {
                // A string ends at the next quote mark and no escape sequences are read, so a \"
                // inside a string cuts it short here. Godot reads escape sequences in .tres
                // strings.
                int end = _text.IndexOf('"', _position + 1);
                string text = _text[(_position + 1)..end];
                _position = end + 1;
                return text;
            }
            if (_text[_position] == '[') return List('[', ']');
            int start = _position;
            while (_position < _text.Length && (char.IsLetterOrDigit(_text[_position]) || "_.-+".Contains(_text[_position]))) _position++;
            string word = _text[start.._position];
            if (_position < _text.Length && _text[_position] == '[') List('[', ']'); // an array's element type
            if (_position < _text.Length && _text[_position] == '(')
            {
                var arguments = List('(', ')');
                if (word is "SubResource" or "ExtResource") return _references[word + arguments[0]];
                // A constructor with several arguments gives only its list of arguments. So a
                // value such as Vector3(0, 1, 0), which Godot reads as a vector, stays a list here
                // and can't be set on a Vector3 property.
                return arguments.Count == 1 ? arguments[0] : arguments;
            }
            if (word is "true" or "false") return word == "true";
            if (word == "null") return null;
            return word.Contains('.') ? double.Parse(word, CultureInfo.InvariantCulture) : (object)long.Parse(word);
        }

        private List<object> List(char open, char close)
        {
            var items = new List<object>();
            for (_position++; _text[_position] != close; )
            {
                items.Add(Value());
                while (_text[_position] is ' ' or ',') _position++;
            }
            _position++;
            return items;
        }
    }
}

// Stand-in for the settings kit Keystone: a page per mod with its rows in order, values that can
// be read and set, detailed and plain rows, a status line, a log, and cameras found by name.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        static readonly Dictionary<string, Mod> pages = new Dictionary<string, Mod>();

        // Every line logged, as "mod: text".
        public static readonly List<string> Logged = new List<string>();

        // A new page for the mod, in place of any it had.
        public static Mod Register(string name, string version, string description) =>
            pages[name] = new Mod(name, version, description);

        public static Mod Find(string name) => pages.TryGetValue(name, out var mod) ? mod : null;

        // Lets go of the mod's page, as when the kit's pages are made anew.
        public static void Unregister(string name) => pages.Remove(name);

        public static void Log(string mod, string text) => Logged.Add(mod + ": " + text);
    }

    public sealed class Mod
    {
        bool detailed;

        internal Mod(string name, string version, string description)
        {
            Name = name;
            Version = version;
            Description = description;
        }

        public string Name { get; }
        public string Version { get; }
        public string Description { get; }
        public List<Row> Rows { get; } = new List<Row>();

        // Asked each time the page is shown.
        public Func<string> Status { get; set; }

        public Row this[string id] => Rows.FirstOrDefault(r => r.Id == id);

        // The rows added after Advanced are detailed ones, after Simple plain ones.
        public void Advanced() { detailed = true; }
        public void Simple() { detailed = false; }

        public void Heading(string text) => Add(new Heading { Label = text });

        public Toggle Toggle(string id, string label, bool value, string help) =>
            Add(new Toggle { Id = id, Label = label, Value = value, Help = help });

        public Slider Slider(string id, string label, float value, float min, float max, string unit, int decimals, string help) =>
            Add(new Slider { Id = id, Label = label, Min = min, Max = max, Value = value, Unit = unit, Decimals = decimals, Help = help });

        public Choice Choice(string id, string label, int value, string[] options, string help) =>
            Add(new Choice { Id = id, Label = label, Options = options, Value = value, Help = help });

        public Hotkey Hotkey(string id, string label, KeyCode key, bool bindable, string help) =>
            Add(new Hotkey { Id = id, Label = label, Value = key, Bindable = bindable, Help = help });

        T Add<T>(T row) where T : Row
        {
            row.Detailed = detailed;
            Rows.Add(row);
            return row;
        }

        // The page as the kit shows it: a line a row, detailed rows marked with a star.
        public override string ToString() =>
            Name + " " + Version + "\n" + Description + "\n" + string.Join("\n", Rows.Select(r => (r.Detailed ? " * " : "   ") + r))
            + "\n   status: " + (Status?.Invoke() ?? "").Replace("\n", "\n           ");
    }

    public abstract class Row
    {
        public string Id, Label, Help;
        public bool Detailed;

        public override string ToString() => Label;
    }

    public sealed class Heading : Row
    {
        public override string ToString() => "== " + Label + " ==";
    }

    public sealed class Toggle : Row
    {
        public bool Value;

        public static implicit operator bool(Toggle t) => t.Value;

        public override string ToString() => Label + ": " + (Value ? "on" : "off");
    }

    public sealed class Slider : Row
    {
        float value;
        public float Min, Max;
        public string Unit;
        public int Decimals;

        // Held within the slider's range.
        public float Value { get => value; set => this.value = Mathf.Clamp(value, Min, Max); }

        public static implicit operator float(Slider s) => s.Value;

        public override string ToString() => Label + ": " + Value.ToString("F" + Decimals) + Unit;
    }

    public sealed class Choice : Row
    {
        public string[] Options;
        public int Value;

        public override string ToString() => Label + ": " + Options[Value];
    }

    public sealed class Hotkey : Row
    {
        public KeyCode Value;
        public bool Bindable;

        // True in the frame the key went down.
        public bool Pressed => Value != KeyCode.None && Input.GetKeyDown(Value);
        public string Shown => Value == KeyCode.None ? "no key" : Value.ToString();

        public override string ToString() => Label + ": " + Shown;
    }

    public static class Names
    {
        public static Camera CameraNamed(string name, bool includeInactive) =>
            UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == name);

        public static bool Is(Camera cam, string name) => cam != null && cam.name == name;
    }
}

// Stand-in for the host mod loader's config files: a readable .cfg written with every bound
// entry, values read back from the file on Bind and Reload, change events, range clamping.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private bool loading;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path)) { Read(); } else if (saveOnInit) { Save(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            // A second Bind of the same section and key adds another entry here; BepInEx returns
            // the entry already bound.
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out string text) && TryRead(entry, text, out object v)) { entry.Load((T)v); }
            Save();
            return entry;
        }

        /// <summary>Re-reads the file; each entry whose value changed raises SettingChanged, then ConfigReloaded is raised.</summary>
        public void Reload()
        {
            Read();
            loading = true;
            try
            {
                foreach (ConfigEntryBase entry in entries)
                {
                    if (fileValues.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text) && TryRead(entry, text, out object v)) { entry.BoxedValue = v; }
                }
            }
            finally { loading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>A file value that does not parse is skipped with a warning; the entry keeps its value.</summary>
        private static bool TryRead(ConfigEntryBase entry, string text, out object value)
        {
            try { value = TomlTypeConverter.Read(text, entry.SettingType); return true; }
            catch (Exception e)
            {
                Logging.Logger.CreateLogSource("Config").LogWarning($"Value \"{text}\" of setting \"{entry.Definition.Section}/{entry.Definition.Key}\" could not be read as {entry.SettingType.Name} and is ignored ({e.Message})");
                value = null;
                return false;
            }
        }

        private void Read()
        {
            fileValues = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int i = line.IndexOf('=');
                    fileValues[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }

        public void Save()
        {
            if (loading) { return; }
            StringBuilder sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    sb.Append("## ").AppendLine(e.Description.Description);
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(TomlTypeConverter.Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) { sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString()); }
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }

    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.Write(MinValue)} to {TomlTypeConverter.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.Write(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.Read(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        /// <summary>Value read from the file at Bind: no event.</summary>
        internal void Load(T v) => value = Clamp(v);

        public T Value
        {
            get => value;
            set
            {
                T v = Clamp(value);
                if (Equals(this.value, v)) { return; }
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// Only a main key here; BepInEx's KeyboardShortcut also holds modifier keys and has IsDown,
    /// IsPressed and IsUp checks.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public override string ToString() => MainKey.ToString();
    }

    /// <summary>Text form of each value type in the file.</summary>
    public static class TomlTypeConverter
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case Color c:
                    byte B(float x) => (byte)Math.Round(Math.Clamp(x, 0f, 1f) * 255);
                    return $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}{B(c.a):X2}";
                case Vector2 v: return v.x.ToString(CultureInfo.InvariantCulture) + ", " + v.y.ToString(CultureInfo.InvariantCulture);
                // Any other type falls back to Convert.ToString here, where BepInEx throws for a
                // type with no registered converter.
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static object Read(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(bool)) { return bool.Parse(text); }
            if (type == typeof(int)) { return int.Parse(text, CultureInfo.InvariantCulture); }
            if (type == typeof(float)) { return float.Parse(text, CultureInfo.InvariantCulture); }
            if (type == typeof(string)) { return text; }
            if (type.IsEnum) { return Enum.Parse(type, text, true); }
            if (type == typeof(KeyboardShortcut)) { return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true)); }
            if (type == typeof(Color))
            {
                float C(int i) => Convert.ToByte(text.Substring(i * 2, 2), 16) / 255f;
                return new Color(C(0), C(1), C(2), text.Length >= 8 ? C(3) : 1f);
            }
            if (type == typeof(Vector2))
            {
                string[] p = text.Split(',');
                return new Vector2(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture));
            }
            throw new NotSupportedException(type.Name);
        }
    }
}

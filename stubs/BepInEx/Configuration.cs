// Stand-in for BepInEx's configuration (BepInEx.Configuration), which cannot be had here: config files
// of "[Section]" headers and "Key = value" lines ('#' starts a comment), bound entries with clamping and
// change events, keyboard shortcuts read from the Unity key state, and the text form of each value type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are stored as given here; BepInEx's ConfigDefinition throws for null and
        /// for characters such as '=', '[', ']' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, whereas BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value to the given one.</summary>
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts a minimum above the maximum, where BepInEx's AcceptableValueRange
        /// throws ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its text form; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored: {e.Message}; value: {value}");
                return;
            }
            BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => typedValue = Clamp(defaultValue);

        /// <summary>Raised after the value changed (the config file is saved first when it saves on set).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                value = Clamp(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                ConfigFile.OnSettingChanged(this, SettingChanged);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>
    /// A config file. Values read for keys not bound yet are kept, written back on save, and applied when
    /// the key is bound.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object ioLock = new object();
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (ioLock) return entries[key]; } }
        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return entries.ContainsKey(key); }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (ioLock)
            {
                entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase found);
                entry = found as ConfigEntry<T>;
                return entry != null;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>The entry for the key, made on the first call; a later call with the same type returns it.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase bound))
                    return bound as ConfigEntry<T> ?? throw new ArgumentException($"Setting {configDefinition} is already bound as {bound.SettingType.Name}.");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries.Add(configDefinition, entry);
                if (orphans.TryGetValue(configDefinition, out string text))
                {
                    orphans.Remove(configDefinition);
                    Load(() => entry.SetSerializedValue(text));
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                var text = new StringBuilder();
                string section = null;
                foreach (ConfigDefinition definition in entries.Keys.Concat(orphans.Keys)
                    .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (definition.Section != section) text.Append('[').Append(section = definition.Section).AppendLine("]").AppendLine();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        if (entry.Description.Description.Length > 0)
                            foreach (string line in entry.Description.Description.Split('\n')) text.AppendLine("## " + line.TrimEnd('\r'));
                        // BepInEx also writes the acceptable values here, e.g. "# Acceptable value
                        // range: From 1 to 10"; this stub writes only the type and the default.
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                        text.AppendLine(definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
                    }
                    else text.AppendLine(definition.Key + " = " + orphans[definition]).AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        /// <summary>Reads the file again: bound entries take its values (raising SettingChanged where one changed), the rest are kept.</summary>
        public void Reload()
        {
            lock (ioLock)
            {
                string[] lines = File.ReadAllLines(ConfigFilePath);
                string section = "";
                orphans.Clear();
                Load(() =>
                {
                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();
                        int equals = line.IndexOf('=');
                        if (line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                        else if (equals > 0)
                        {
                            var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                            string value = line.Substring(equals + 1).Trim();
                            if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                            else orphans[definition] = value;
                        }
                    }
                });
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry, EventHandler entryChanged)
        {
            if (SaveOnConfigSet && !loading) Save();
            entryChanged?.Invoke(entry, EventArgs.Empty);
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        // Values set while the file is read are not written back to it.
        private void Load(Action read)
        {
            bool was = loading;
            loading = true;
            try { read(); }
            finally { loading = was; }
        }
    }

    /// <summary>A key with modifier keys, in text "LeftAlt + R" (modifiers, then the main key); "None" when empty.</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k).ToArray();
        }
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Append(MainKey));
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);
    }

    /// <summary>The text form of config values, in the invariant culture.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape(value as string ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum || valueType == typeof(KeyboardShortcut)) return value.ToString();
            if (typeof(IConvertible).IsAssignableFrom(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            // Unity types such as Color, Vector3 or Quaternion are not IConvertible and throw in
            // this stub, while BepInEx's converter handles them.
            throw new NotSupportedException("Config values of type " + valueType + " are not supported.");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (typeof(IConvertible).IsAssignableFrom(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new NotSupportedException("Config values of type " + valueType + " are not supported.");
        }

        // A string stays on its one line: backslash, line breaks and tabs are written as escapes.
        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            var result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c;
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}

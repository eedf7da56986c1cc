// Stand-in for the BepInEx loader's configuration API (plain replacement, see README): config files kept on disk in the loader's text format.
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
    /// <summary>Section and key of one setting.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // A null section or key becomes an empty string here and edge whitespace is trimmed;
            // BepInEx instead throws ArgumentNullException for null and ArgumentException for
            // leading or trailing whitespace or for reserved characters such as '=' and line
            // breaks.
            Section = (section ?? "").Trim();
            Key = (key ?? "").Trim();
        }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public override string ToString() { return Section + "." + Key; }
    }

    /// <summary>Text written above a setting, and the values it accepts.</summary>
    public partial class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string in this stub, unlike BepInEx, which
            // throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    /// <summary>Limits the values a setting may hold.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written to the file, starting with "# ".</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Accepts values from MinValue to MaxValue; Clamp pulls others to the nearer end.</summary>
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigValueText.Serialize(MinValue, typeof(T))
                   + " To " + ConfigValueText.Serialize(MaxValue, typeof(T));
        }
    }

    /// <summary>Carries the setting that changed.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    /// <summary>One bound setting, untyped view.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // This stub does not check that AcceptableValues was made for SettingType; BepInEx
            // throws ArgumentException when the two types differ.
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() { return ConfigValueText.Serialize(BoxedValue, SettingType); }

        /// <summary>Parses the text form and sets the value (raising SettingChanged when it changes).</summary>
        public void SetSerializedValue(string value) { BoxedValue = ConfigValueText.Deserialize(value, SettingType); }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }

        internal abstract void SetSilently(object value);
        internal abstract void RaiseSettingChanged(object sender);
    }

    /// <summary>One bound setting of type T.</summary>
    public partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        /// <summary>Raised after Value changed.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal override void SetSilently(object value) { _typedValue = ClampValue((T)value); }

        internal override void RaiseSettingChanged(object sender)
        {
            EventHandler handler = SettingChanged;
            if (handler != null) handler(sender, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A config file on disk. Bind reads values the file already holds; values not bound (orphans) are kept and
    /// written back by Save.
    /// </summary>
    public partial class ConfigFile
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _ownerMetadata;
        private bool _reloading;

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), Bind and every Value change write the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose setting is not bound (yet).</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Raised after any bound setting's Value changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValueText.IsSupported(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (_entries.TryGetValue(definition, out existing))
                {
                    var typed = existing as ConfigEntry<T>;
                    if (typed == null)
                        throw new ArgumentException("The setting " + definition + " is already bound with type " + existing.SettingType.Name);
                    return typed;
                }

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                string text;
                if (OrphanedEntries.TryGetValue(definition, out text))
                {
                    try { entry.SetSilently(ConfigValueText.Deserialize(text, typeof(T))); }
                    catch (Exception e) { Log.LogWarning("Config value of " + definition + " (\"" + text + "\") is invalid, using the default: " + e.Message); }
                    OrphanedEntries.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Re-reads the file: bound settings take the file's values, the rest become orphans.</summary>
        public void Reload()
        {
            // Unlike BepInEx, this stub raises no ConfigReloaded event after the file has been
            // read.
            lock (_ioLock)
            {
                var read = new List<KeyValuePair<ConfigDefinition, string>>();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    read.Add(new KeyValuePair<ConfigDefinition, string>(
                        new ConfigDefinition(section, line.Substring(0, eq)), line.Substring(eq + 1).Trim()));
                }

                OrphanedEntries.Clear();
                var toApply = new List<KeyValuePair<ConfigEntryBase, string>>();
                foreach (var kv in read)
                {
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(kv.Key, out entry)) toApply.Add(new KeyValuePair<ConfigEntryBase, string>(entry, kv.Value));
                    else OrphanedEntries[kv.Key] = kv.Value;
                }

                _reloading = true;
                try
                {
                    foreach (var kv in toApply)
                    {
                        try { kv.Key.SetSerializedValue(kv.Value); }
                        catch (Exception e) { Log.LogWarning("Config value of " + kv.Key.Definition + " (\"" + kv.Value + "\") is invalid, keeping the current value: " + e.Message); }
                    }
                }
                finally { _reloading = false; }
            }
        }

        /// <summary>Writes every bound setting (with its comments) and every orphan to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                var w = new StringBuilder();
                if (_ownerMetadata != null)
                {
                    w.AppendLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                    w.AppendLine("## Plugin GUID: " + _ownerMetadata.GUID);
                    w.AppendLine();
                }

                var sections = _entries.Keys.Select(d => d.Section)
                    .Concat(OrphanedEntries.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    w.AppendLine("[" + section + "]");
                    var keys = _entries.Keys.Where(d => d.Section == section)
                        .Concat(OrphanedEntries.Keys.Where(d => d.Section == section))
                        .OrderBy(d => d.Key, StringComparer.Ordinal);
                    foreach (ConfigDefinition def in keys)
                    {
                        w.AppendLine();
                        ConfigEntryBase entry;
                        if (_entries.TryGetValue(def, out entry))
                        {
                            if (!string.IsNullOrEmpty(entry.Description.Description))
                                w.AppendLine("## " + entry.Description.Description.Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "## "));
                            w.AppendLine("# Setting type: " + entry.SettingType.Name);
                            w.AppendLine("# Default value: " + ConfigValueText.Serialize(entry.DefaultValue, entry.SettingType));
                            if (entry.Description.AcceptableValues != null)
                                w.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                            w.AppendLine(def.Key + " = " + entry.GetSerializedValue());
                        }
                        else
                        {
                            w.AppendLine(def.Key + " = " + OrphanedEntries[def]);
                        }
                    }
                    w.AppendLine();
                }
                File.WriteAllText(ConfigFilePath, w.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>Called by an entry whose Value changed: saves (if SaveOnConfigSet) and raises the events.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet && !_reloading) Save();
            try { changedEntry.RaiseSettingChanged(sender); }
            catch (Exception e) { Log.LogError("SettingChanged handler of " + changedEntry.Definition + " failed: " + e); }
            EventHandler<SettingChangedEventArgs> handler = SettingChanged;
            if (handler == null) return;
            // All subscribers run as one multicast call inside a single try, so one handler that
            // throws stops the ones after it; BepInEx calls each subscriber in its own try and
            // logs each failure separately.
            try { handler(sender, new SettingChangedEventArgs(changedEntry)); }
            catch (Exception e) { Log.LogError("ConfigFile.SettingChanged handler failed: " + e); }
        }
    }

    /// <summary>Key combination: a main key plus modifier keys; text form "Main + Mod1 + Mod2".</summary>
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _keys;   // main key first, then the modifiers; null when empty

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // A None main key yields an empty shortcut here and any modifiers are silently
            // dropped; BepInEx throws ArgumentException when the main key is None but modifiers
            // are given.
            if (mainKey == KeyCode.None)
            {
                _keys = null;
                return;
            }
            var list = new List<KeyCode> { mainKey };
            if (modifiers != null)
                foreach (KeyCode m in modifiers)
                    if (m != KeyCode.None && !list.Contains(m)) list.Add(m);
            // Modifiers keep the order they were given, so "A + LeftShift + LeftControl" and "A +
            // LeftControl + LeftShift" are not equal; BepInEx sorts the modifiers by key code, so
            // that order does not matter there.
            _keys = list.ToArray();
        }

        public KeyCode MainKey { get { return _keys == null ? KeyCode.None : _keys[0]; } }

        public IEnumerable<KeyCode> Modifiers { get { return _keys == null ? new KeyCode[0] : _keys.Skip(1).ToArray(); } }

        /// <summary>Parses "Main + Mod1 + ..." (KeyCode names, case-insensitive); Empty when the text is not a shortcut.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                // This stub splits only on '+', ignores case and logs nothing when the text fails
                // to parse; BepInEx also accepts spaces, commas, semicolons and bars as
                // separators, matches KeyCode names case-sensitively and logs an error before
                // returning Empty.
                KeyCode[] keys = (str ?? "").Split('+')
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true))
                    .ToArray();
                if (keys.Length == 0) return Empty;
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception)
            {
                return Empty;
            }
        }

        /// <summary>"Main + Mod1 + ..."; "None" when empty.</summary>
        public string Serialize()
        {
            return _keys == null ? KeyCode.None.ToString() : string.Join(" + ", _keys.Select(k => k.ToString()));
        }

        public bool Equals(KeyboardShortcut other)
        {
            KeyCode[] a = _keys ?? new KeyCode[0], b = other._keys ?? new KeyCode[0];
            return a.SequenceEqual(b);
        }

        public override bool Equals(object obj) { return obj is KeyboardShortcut && Equals((KeyboardShortcut)obj); }

        public override int GetHashCode()
        {
            int h = 17;
            if (_keys != null) foreach (KeyCode k in _keys) h = h * 31 + (int)k;
            return h;
        }

        public override string ToString() { return Serialize(); }
    }

    /// <summary>Text form of setting values: invariant-culture numbers, lower-case booleans, enum names, escaped strings.</summary>
    internal static class ConfigValueText
    {
        public static bool IsSupported(Type t)
        {
            // Unity Color, Vector2, Vector3, Vector4 and Quaternion settings are rejected here, so
            // Bind throws for them; the BepInEx converter supports those types.
            if (t == typeof(string) || t == typeof(bool) || t == typeof(KeyboardShortcut) || t.IsEnum) return true;
            TypeCode c = Type.GetTypeCode(t);
            return c >= TypeCode.SByte && c <= TypeCode.Decimal;
        }

        public static string Serialize(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (t.IsEnum) return value.ToString();
            return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        }

        public static object Deserialize(string text, Type t)
        {
            text = text ?? "";
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text.Trim());
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t.IsEnum) return Enum.Parse(t, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == '\\') { sb.Append('\\'); i++; continue; }
                    if (n == 'n') { sb.Append('\n'); i++; continue; }
                    if (n == 'r') { sb.Append('\r'); i++; continue; }
                    if (n == 't') { sb.Append('\t'); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

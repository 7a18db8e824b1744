// Stand-in for BepInEx.Configuration (ConfigFile, ConfigEntry, ConfigDefinition, ConfigDescription,
// acceptable values, TomlTypeConverter) as the plug-in uses it: a real .cfg file in BepInEx's plain format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly object ioLock = new object();
        readonly BepInPlugin ownerMetadata;
        bool disableSaving;
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (ioLock) return Entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return Entries.ContainsKey(key); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (ioLock) return Entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out var stored))
                {
                    entry.SetSerializedValue(stored);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                disableSaving = true;
                try
                {
                    string section = string.Empty;
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2); continue; }
                        string[] split = line.Split(new[] { '=' }, 2);
                        if (split.Length != 2) continue;
                        var definition = new ConfigDefinition(section, split[0].Trim());
                        string value = split[1].Trim();
                        if (Entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally { disableSaving = false; }
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                if (disableSaving) return;
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null) Directory.CreateDirectory(directory);
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (ownerMetadata != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                    writer.WriteLine($"## Plugin GUID: {ownerMetadata.GUID}");
                    writer.WriteLine();
                }
                var all = Entries.Select(x => (x.Key, Entry: x.Value, Value: x.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(x => (x.Key, Entry: (ConfigEntryBase)null, x.Value)));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (var item in section)
                    {
                        writer.WriteLine();
                        item.Entry?.WriteDescription(writer);
                        writer.WriteLine($"{item.Key.Key} = {item.Value}");
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (changed == null) throw new ArgumentNullException(nameof(changed));
            var handlers = SettingChanged;
            if (handlers != null)
            {
                var args = new SettingChangedEventArgs(changed);
                foreach (EventHandler<SettingChangedEventArgs> callback in handlers.GetInvocationList())
                {
                    try { callback(sender, args); }
                    catch (Exception exception) { ConfigLog.LogError(exception); }
                }
            }
            if (SaveOnConfigSet && !ReferenceEquals(sender, this)) Save();
        }

        static readonly ManualLogSource ConfigLog = new ManualLogSource("BepInEx");
    }

    public partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception exception)
            {
                new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {exception.Message}; Value: {value}");
            }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine($"## {Description.Description.Replace("\n", "\n## ")}");
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
            typedValue = ClampValue(defaultValue);
        }
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public static partial class TomlTypeConverter
    {
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (valueType.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        static string Escape(string text) => text.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");
        static string Unescape(string text)
        {
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length) { builder.Append(text[i]); continue; }
                char next = text[++i];
                builder.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return builder.ToString();
        }
    }
}

// Stand-in for BepInEx.Configuration (BepInEx can't be had here): a ConfigFile that binds entries and
// reads and writes its .cfg file in BepInEx's layout ([Section], "## description", "Key = Value").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        /// <summary>
        /// Description is a plain string in this stub; in BepInEx it is a ConfigDescription that
        /// can also carry acceptable values and tags.
        /// </summary>
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.FromText(text, SettingType); }
            catch (Exception e) { Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        bool quiet;   // no save while the file itself is being read in

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// This is the only Bind overload in the stub; BepInEx also has overloads taking a
        /// ConfigDefinition and a ConfigDescription.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            entries[def] = entry;
            if (orphaned.TryGetValue(def, out var text))
            {
                quiet = true;
                entry.SetSerializedValue(text);
                quiet = false;
                orphaned.Remove(def);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            orphaned.Clear();
            quiet = true;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(text);
                else orphaned[def] = text;
            }
            quiet = false;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var all = entries.Keys.Concat(orphaned.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var sec in all)
            {
                sb.Append('[').Append(sec.Key).Append("]\n\n");
                foreach (var def in sec.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    if (entries.TryGetValue(def, out var e))
                    {
                        if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                        sb.Append(def.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    else sb.Append(def.Key).Append(" = ").Append(orphaned[def]).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !quiet) Save();
        }

        internal static string ToText(object v) => v is bool b ? (b ? "true" : "false") : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        /// <summary>
        /// Any type that Convert.ChangeType handles is accepted here; BepInEx converts through its
        /// TomlTypeConverter, and its Bind throws for a type that has no registered converter.
        /// </summary>
        internal static object FromText(string s, Type t) =>
            t == typeof(string) ? s
            : t.IsEnum ? Enum.Parse(t, s, true)
            : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }
}

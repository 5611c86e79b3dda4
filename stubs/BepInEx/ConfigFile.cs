// Stand-in for BepInEx.Configuration.ConfigFile and ConfigEntry<T>: a real .cfg file in BepInEx's
// format. Bind reads the saved value (or keeps the default), Save writes every entry (and keys of the
// file that nothing bound), Reload reads the file back into the entries, Value raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase old = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (saved.TryGetValue((section, key), out string text)) entry.SetText(text, false);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using var w = new StreamWriter(ConfigFilePath);
            if (owner != null)
            {
                w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                w.WriteLine($"## Plugin GUID: {owner.GUID}");
                w.WriteLine();
            }
            var orphans = saved.Where(s => !entries.Any(e => e.Section == s.Key.Item1 && e.Key == s.Key.Item2)).ToList();
            var sections = entries.Select(e => e.Section).Concat(orphans.Select(o => o.Key.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                w.WriteLine($"[{section}]");
                foreach (ConfigEntryBase e in entries.Where(e => e.Section == section))
                {
                    w.WriteLine();
                    if (!string.IsNullOrEmpty(e.Description)) w.WriteLine("## " + e.Description.Replace("\n", "\n## "));
                    w.WriteLine("# Setting type: " + e.SettingType.Name);
                    w.WriteLine("# Default value: " + ToText(e.DefaultValue));
                    w.WriteLine($"{e.Key} = {ToText(e.BoxedValue)}");
                }
                foreach (var o in orphans.Where(o => o.Key.Item1 == section))
                {
                    w.WriteLine();
                    w.WriteLine($"{o.Key.Item2} = {o.Value}");
                }
                w.WriteLine();
            }
        }

        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase e in entries)
                if (saved.TryGetValue((e.Section, e.Key), out string text)) e.SetText(text, true);
        }

        private void Read()
        {
            saved.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry, bool fromFile)
        {
            entry.RaiseSettingChanged();
            if (!fromFile && SaveOnConfigSet) Save();
        }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        internal abstract void SetText(string text, bool raise);
        internal abstract void RaiseSettingChanged();
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            set => Set(value, false);
        }
        public override object BoxedValue => value;

        private void Set(T newValue, bool fromFile)
        {
            if (Equals(value, newValue)) return;
            value = newValue;
            ConfigFile.OnSettingChanged(this, fromFile);
        }

        // A value the file holds; a malformed one leaves the entry as it is.
        internal override void SetText(string text, bool raise)
        {
            T parsed;
            try
            {
                // BepInEx catches any parse failure and logs a warning naming the setting; this
                // stub catches only format and overflow errors and drops the value without a word.
                parsed = typeof(T) == typeof(string) ? (T)(object)text
                    : typeof(T) == typeof(bool) ? (T)(object)bool.Parse(text)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException) { return; }
            catch (OverflowException) { return; }
            if (raise) Set(parsed, true); else value = parsed;
        }

        internal override void RaiseSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }
}

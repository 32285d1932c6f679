// Stand-in for BepInEx.Configuration: a .cfg file of sections and keys with descriptions, typed entries bound to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Section and key are not validated here; BepInEx's ConfigDefinition throws for characters
    /// such as '=', '[', ']' or a line break in them.
    /// </summary>
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty in this stub; BepInEx's ConfigDescription throws
            // ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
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

        /// <summary>
        /// The bounds are not checked here; BepInEx's AcceptableValueRange throws ArgumentException
        /// unless the minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);

        // A value that does not parse leaves the entry as it is.
        public void SetSerializedValue(string text)
        {
            // A value that fails to parse is dropped silently, and only these four exception types
            // are caught; BepInEx catches any exception here and logs a warning naming the
            // setting.
            try
            {
                BoxedValue = ConfigFile.Read(text, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
            }
        }

        protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                var clamped = (T)Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, m_value))
                {
                    return;
                }
                m_value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values in the file that no entry is bound to yet, kept for a later Bind and written back on Save.
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private bool m_loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry for section and key: the bound one, or a new one holding the file's value if it has
        /// one, else the default (then written to the file).</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out var bound))
            {
                return (ConfigEntry<T>)bound;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            m_entries[definition] = entry;
            if (m_orphans.Remove(definition, out string text))
            {
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Reads the file again; entries whose value changed raise SettingChanged.</summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            string section = "";
            m_loading = true;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (m_entries.TryGetValue(definition, out var entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    m_orphans[definition] = value;
                }
            }
            m_loading = false;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = m_entries.Keys.Concat(m_orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key);
            foreach (var section in sections)
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var definition in section.OrderBy(d => d.Key))
                {
                    if (m_entries.TryGetValue(definition, out var entry))
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                        {
                            text.AppendLine("## " + line.Trim());
                        }
                        text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                        text.AppendLine($"# Default value: {Write(entry.DefaultValue)}");
                        if (entry.Description.AcceptableValues != null)
                        {
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        else if (entry.SettingType.IsEnum)
                        {
                            text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                        }
                    }
                    string value = entry != null ? entry.GetSerializedValue() : m_orphans[definition];
                    text.AppendLine($"{definition.Key} = {value}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        // A changed value is written at once, except while it comes from the file.
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !m_loading)
            {
                Save();
            }
        }

        /// <summary>
        /// Strings are written and read back unchanged in this stub; BepInEx's TOML converter
        /// escapes backslashes, tabs and line breaks on write and unescapes them on read.
        /// </summary>
        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f and not Enum => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static object Read(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(string) ? text
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

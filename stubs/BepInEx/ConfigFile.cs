// Stand-in for the mod loader's settings file: bound entries, saved with their descriptions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> inFile = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            Read();
        }

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> e = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // Binding the same section and key again adds a second entry here, which Save then
            // writes twice; BepInEx instead hands back the entry already bound.
            entries.Add(e);
            string v;
            if (inFile.TryGetValue(section + "." + key, out v)) e.Parse(v);
            Save();
            return e;
        }

        /// <summary>
        /// Only bound entries are written here, so keys read from the file but never bound are lost
        /// on save, whereas BepInEx keeps them.
        /// </summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in entries)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string s in sections)
            {
                sb.Append("[" + s + "]\n\n");
                foreach (ConfigEntryBase e in entries)
                    if (e.Section == s)
                        sb.Append("## " + e.Description + "\n# Default value: " + e.DefaultText + "\n" + e.Key + " = " + e.Text + "\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }

        // Reads the file again into the entries.
        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase e in entries)
            {
                string v;
                if (inFile.TryGetValue(e.Section + "." + e.Key, out v)) e.Parse(v);
            }
        }

        private void Read()
        {
            inFile.Clear();
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) inFile[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }
        internal abstract void Parse(string text);

        // Booleans, numbers, text and enums by name.
        protected static string ToText(object v) { return v is bool ? ((bool)v ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            this.defaultValue = value = defaultValue;
        }

        // Setting a different value saves the file.
        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Save();
            }
        }

        internal override string Text { get { return ToText(value); } }
        internal override string DefaultText { get { return ToText(defaultValue); } }

        // A value that does not convert leaves the entry as it was.
        internal override void Parse(string text)
        {
            try
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }
}

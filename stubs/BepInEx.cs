/*
 * Stands in for BepInEx, the plug-in loader: a plain stand-in, not BepInEx. It holds only what the
 * mod and its host call: the BepInPlugin attribute, BaseUnityPlugin with its Config, Paths.ConfigPath,
 * and a ConfigFile that binds typed entries to a plain text file, reads it once when made and writes
 * the whole file back when a new key is bound or a value is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace BepInEx
{
    // Names a plug-in class: the GUID names its settings file.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // What a plug-in class derives from. Its settings file is made with it, from its BepInPlugin.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        protected ConfigFile Config { get; }
    }

    public static class Paths
    {
        // BepInEx/config under the working folder, unless the host points it elsewhere.
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Configuration
{
    // What the file writer needs of an entry, whatever its type.
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        Type SettingType { get; }
        string ValueText { get; }
        string DefaultText { get; }
    }

    // One plug-in's settings file. Read once, when made; an entry bound to a key the file holds
    // takes the file's value (text that does not read as the entry's type leaves the default).
    // Binding a new key, or setting any entry's value, writes the whole file again.
    public class ConfigFile
    {
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        private readonly string path;
        private readonly List<IConfigEntry> entries = new List<IConfigEntry>();
        // Values read from the file and not bound yet.
        private readonly Dictionary<(string Section, string Key), string> unbound =
            new Dictionary<(string, string), string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (File.Exists(path))
            {
                Read();
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            bool inFile = unbound.TryGetValue((section, key), out string text);
            if (inFile)
            {
                unbound.Remove((section, key));
                if (TryRead(text, out T read))
                {
                    value = read;
                }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, value, description);
            entries.Add(entry);
            if (!inFile)
            {
                Save();
            }
            return entry;
        }

        // Lines are `[Section]` or `Key = value`; blank lines and # comments are passed over.
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // The whole file: a header, then each section (in the order first bound) with its entries.
        internal void Save()
        {
            var sb = new StringBuilder();
            sb.Append("## Settings file for ").Append(Path.GetFileNameWithoutExtension(path)).Append('\n');
            var sections = new List<string>();
            foreach (IConfigEntry e in entries)
            {
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            }
            foreach (string section in sections)
            {
                sb.Append('\n').Append('[').Append(section).Append("]\n");
                foreach (IConfigEntry e in entries)
                {
                    if (e.Section != section) continue;
                    sb.Append('\n');
                    sb.Append("## ").Append((e.Description ?? "").Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.ValueText).Append('\n');
                }
            }
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case int i: return i.ToString(IC);
                case float f: return f.ToString("R", IC);
                default: return value as string ?? "";
            }
        }

        private static bool TryRead<T>(string text, out T value)
        {
            object read = null;
            Type type = typeof(T);
            if (type == typeof(bool) && bool.TryParse(text, out bool b)) read = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, IC, out int i)) read = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, IC, out float f)) read = f;
            else if (type == typeof(string)) read = text;
            value = read != null ? (T)read : default(T);
            return read != null;
        }
    }

    // One bound setting. Setting its value writes the file.
    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile file;
        private readonly string section;
        private readonly string key;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, T value, string description)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.value = value;
            DefaultValue = defaultValue;
            Description = description;
        }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                file.Save();
            }
        }

        public T DefaultValue { get; }
        public string Description { get; }

        string IConfigEntry.Section => section;
        string IConfigEntry.Key => key;
        Type IConfigEntry.SettingType => typeof(T);
        string IConfigEntry.ValueText => ConfigFile.Write(value);
        string IConfigEntry.DefaultText => ConfigFile.Write(DefaultValue);
    }
}

// Stand-in for BepInEx's ConfigFile: binds settings, reading and writing the plug-in's .cfg in BepInEx's INI form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public string Section, Key, Description;
        public T DefaultValue;
        public T Value;
    }

    public class ConfigFile
    {
        public readonly string ConfigFilePath;
        private readonly BepInPlugin owner;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<(string section, string key, Func<string> value, string description, object defaultValue)> entries =
            new List<(string, string, Func<string>, string, object)>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (saved.TryGetValue(section + "\n" + key, out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            // Binding the same section and key again adds a second entry and a second line to the
            // file, while BepInEx hands back the entry already bound.
            entries.Add((section, key, () => Format(entry.Value), description, defaultValue));
            Save();
            return entry;
        }

        private static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            text.AppendLine($"## Plugin GUID: {owner.GUID}");
            var sections = new List<string>();
            foreach (var e in entries) if (!sections.Contains(e.section)) sections.Add(e.section);
            sections.Sort(StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.AppendLine().AppendLine($"[{section}]");
                foreach (var e in entries)
                {
                    if (e.section != section) continue;
                    text.AppendLine().AppendLine("## " + e.description);
                    text.AppendLine($"# Setting type: {e.defaultValue.GetType().Name}");
                    text.AppendLine($"# Default value: {Format(e.defaultValue)}");
                    text.AppendLine($"{e.key} = {e.value()}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

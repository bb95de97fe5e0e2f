// Stand-in of ScriptHookVDotNet's ScriptSettings: a plain INI reader and writer. A line with no key
// under a key continues that key's value on a new line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GTA
{
    public sealed class ScriptSettings
    {
        private readonly string fileName;
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private ScriptSettings(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// A missing file gives empty settings.
        /// </summary>
        public static ScriptSettings Load(string filename)
        {
            ScriptSettings settings = new ScriptSettings(filename);
            if (!File.Exists(filename))
            {
                return settings;
            }
            Dictionary<string, string> section = null;
            string key = null;
            foreach (string rawLine in File.ReadAllLines(filename))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = settings.Section(line.Substring(1, line.Length - 2).Trim());
                    key = null;
                }
                else if (section != null && line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    key = line.Substring(0, equals).Trim();
                    section[key] = line.Substring(equals + 1).Trim();
                }
                else if (key != null && line.Length > 0)
                {
                    section[key] += "\n" + line;
                }
            }
            return settings;
        }

        public bool ContainsSection(string name) => sections.ContainsKey(name);

        /// <summary>
        /// The value is converted with the invariant culture; a missing key or a value that does not
        /// convert gives the default.
        /// </summary>
        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            Dictionary<string, string> keys;
            string value;
            if (!sections.TryGetValue(section, out keys) || !keys.TryGetValue(name, out value))
            {
                return defaultvalue;
            }
            try
            {
                // Convert.ChangeType cannot turn a string into an enum, so an enum setting gives
                // the default here, unlike ScriptHookVDotNet, which parses enum names.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultvalue;
            }
        }

        public void SetValue<T>(string section, string name, T value)
        {
            Section(section)[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> section in sections)
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (KeyValuePair<string, string> entry in section.Value)
                {
                    text.Append(entry.Key).Append('=').AppendLine(entry.Value);
                }
                text.AppendLine();
            }
            File.WriteAllText(fileName, text.ToString());
        }

        private Dictionary<string, string> Section(string name)
        {
            Dictionary<string, string> keys;
            if (!sections.TryGetValue(name, out keys))
            {
                keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                sections[name] = keys;
            }
            return keys;
        }
    }
}

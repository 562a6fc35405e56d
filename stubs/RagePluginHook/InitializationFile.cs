// Stand-in for RAGE Plugin Hook's InitializationFile class (not the real library): reads and writes an
// INI file ([Section] lines, key=value lines); writing one key keeps every other line of the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Rage
{
    public class InitializationFile
    {
        private readonly string path;

        public InitializationFile(string filePath, bool keepOpen)
        {
            path = filePath;
        }

        public bool Exists()
        {
            return File.Exists(path);
        }

        public T ReadEnum<T>(string section, string key, T defaultValue)
            where T : struct
        {
            // Names are read case-insensitively; a number is taken only when the enum defines it.
            string text = Read(section, key);
            if (text == null || !Enum.TryParse(text, true, out T value))
            {
                return defaultValue;
            }
            bool numeric = text.Length > 0 && (char.IsDigit(text[0]) || text[0] == '-' || text[0] == '+');
            return !numeric || Enum.IsDefined(typeof(T), value) ? value : defaultValue;
        }

        public int ReadInt32(string section, string key, int defaultValue)
        {
            string text = Read(section, key);
            return text != null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : defaultValue;
        }

        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            string text = Read(section, key);
            return text != null && bool.TryParse(text, out bool value) ? value : defaultValue;
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            return Read(section, key) ?? defaultValue;
        }

        public void Write<T>(string section, string key, T value)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            string entry = key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);

            string currentSection = null;
            int lastLineOfSection = -1;
            for (int index = 0; index < lines.Count; index++)
            {
                string line = lines[index].Trim();
                if (IsSectionLine(line))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    if (SameName(currentSection, section))
                    {
                        lastLineOfSection = index;
                    }
                    continue;
                }
                if (!SameName(currentSection, section))
                {
                    continue;
                }
                if (line.Length > 0)
                {
                    lastLineOfSection = index;
                }
                if (SameName(KeyOf(line), key))
                {
                    lines[index] = entry;
                    Save(lines);
                    return;
                }
            }

            if (lastLineOfSection >= 0)
            {
                lines.Insert(lastLineOfSection + 1, entry);
            }
            else
            {
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0)
                {
                    lines.Add(string.Empty);
                }
                lines.Add("[" + section + "]");
                lines.Add(entry);
            }
            Save(lines);
        }

        private string Read(string section, string key)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (IsSectionLine(line))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                }
                else if (SameName(currentSection, section) && SameName(KeyOf(line), key))
                {
                    return line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            return null;
        }

        private void Save(List<string> lines)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllLines(path, lines);
        }

        private static bool IsSectionLine(string line)
        {
            return line.StartsWith("[") && line.EndsWith("]");
        }

        // The key of a key=value line; null for comments, blank lines and lines without '='.
        private static string KeyOf(string line)
        {
            int equals = line.IndexOf('=');
            if (equals <= 0 || line.StartsWith(";") || line.StartsWith("#"))
            {
                return null;
            }
            return line.Substring(0, equals).Trim();
        }

        private static bool SameName(string a, string b)
        {
            return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NordeVan
{
    /// <summary>
    /// settings.ini in the user's application data: key=value lines, with the keys lang (ru, en)
    /// and url (the update server's address). The same line format serves accounts.ini.
    /// </summary>
    internal static class Settings
    {
        // Read on every call, so that a changed XDG_CONFIG_HOME (Mono) takes effect.
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordeVan"); }
        }

        public static string Get(string key)
        {
            return Get("settings.ini", key);
        }

        public static void Set(string key, string value)
        {
            Set("settings.ini", key, value);
        }

        /// <summary>The value of a key in a file in Folder, or null.</summary>
        public static string Get(string file, string key)
        {
            List<KeyValuePair<string, string>> all = Read(file);
            int i = Find(all, key);
            return i >= 0 ? all[i].Value : null;
        }

        /// <summary>Replaces the key's line in place, or adds it at the end.</summary>
        public static void Set(string file, string key, string value)
        {
            List<KeyValuePair<string, string>> all = Read(file);
            int i = Find(all, key);
            KeyValuePair<string, string> line = new KeyValuePair<string, string>(key, value);
            if (i >= 0) all[i] = line;
            else all.Add(line);
            Write(file, all);
        }

        /// <summary>The key=value lines of a file in Folder, in order; none when it is missing.</summary>
        public static List<KeyValuePair<string, string>> Read(string file)
        {
            string path = Path.Combine(Folder, file);
            List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>();
            if (!File.Exists(path)) return all;
            foreach (string line in File.ReadAllLines(path))
            {
                // Only the first '=' splits, so a value may hold more of them (base64 does).
                int eq = line.IndexOf('=');
                if (eq > 0) all.Add(new KeyValuePair<string, string>(line.Substring(0, eq), line.Substring(eq + 1)));
            }
            return all;
        }

        public static void Write(string file, List<KeyValuePair<string, string>> all)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(Path.Combine(Folder, file), all.Select(delegate(KeyValuePair<string, string> p) { return p.Key + "=" + p.Value; }));
        }

        /// <summary>The index of a key, matched case-insensitively, or -1.</summary>
        public static int Find(List<KeyValuePair<string, string>> all, string key)
        {
            return all.FindIndex(delegate(KeyValuePair<string, string> p) { return string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase); });
        }
    }
}

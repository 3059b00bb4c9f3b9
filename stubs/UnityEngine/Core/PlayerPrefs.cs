// Stand-in for UnityEngine.PlayerPrefs: kept in persistentDataPath/PlayerPrefs.txt, one "key=value" line per key, written on each change.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        static string s_File;

        static Dictionary<string, string> Values()
        {
            var file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
            if (s_Values != null && file == s_File) return s_Values;
            s_File = file;
            s_Values = new Dictionary<string, string>();
            if (File.Exists(file))
                foreach (var line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) s_Values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            return s_Values;
        }

        public static int GetInt(string key, int defaultValue) =>
            Values().TryGetValue(key, out var s) && int.TryParse(s, out var v) ? v : defaultValue;

        public static void SetInt(string key, int value)
        {
            var values = Values();
            values[key] = value.ToString();
            var lines = new List<string>();
            foreach (var pair in values) lines.Add(pair.Key + "=" + pair.Value);
            // Writes the whole file on every SetInt, unlike Unity, which by default writes
            // preferences to disk only on quit or when PlayerPrefs.Save is called.
            File.WriteAllLines(s_File, lines);
        }

        internal static void Reset() => s_Values = null;
    }
}

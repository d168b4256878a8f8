/*
 * Translates French interface text into the chosen language using a table read from an embedded
 * tab-separated resource. Load fills an exact-match table and a list of fragments sorted longest
 * first. T serves results from a locked cache and otherwise calls Translate. Translate tries a
 * whole-string match, then line by line for multi-line text, and finally substitutes word-bounded
 * fragments through numbered placeholders so translated text is never matched again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace LunaQuest
{
    /// <summary>
    /// UI translation. French is the source language; the embedded lang.tsv holds
    /// fr <TAB> en <TAB> zh <TAB> ja, one row per string.
    /// </summary>
    static class Lang
    {
        public static readonly string[] Codes = { "fr", "en", "zh", "ja" };
        public static readonly string[] Names = { "Français", "English", "中文", "日本語" };
        public static string Code = "fr";

        /// <summary>
        /// French text to translation, used for whole-string and whole-line matches.
        /// </summary>
        static readonly Dictionary<string, string> exact = new Dictionary<string, string>();
        // Longest keys first, so "en cours" does not eat "passage du mode casque en cours".
        static readonly List<KeyValuePair<string, string>> fragments = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Input to final result, guarded by sync together with the translation itself.
        /// </summary>
        static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        static readonly object sync = new object();

        public static void Load(string code)
        {
            // An unknown code falls back to French, which leaves all tables empty so T returns its
            // input.
            Code = Array.IndexOf(Codes, code) >= 0 ? code : "fr";
            exact.Clear(); fragments.Clear(); cache.Clear();
            if (Code == "fr") return;
            // The column index equals the code's position in Codes, for example 2 for "zh".
            int col = Array.IndexOf(Codes, Code);
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("lang.tsv"))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Blank lines and lines starting with '#' are skipped.
                        if (line.Length == 0 || line[0] == '#') continue;
                        var cells = line.Split('\t');
                        // Rows with no cell, or an empty cell, for the target language are skipped
                        // and stay untranslated.
                        if (cells.Length <= col || cells[col].Length == 0) continue;
                        string fr = Unescape(cells[0]);
                        string translated = Unescape(cells[col]);
                        // When a French key repeats, the later row wins for exact matches.
                        exact[fr] = translated;
                        // Keys shorter than three characters after trimming are used only for
                        // exact matches.
                        if (fr.Trim().Length >= 3) fragments.Add(new KeyValuePair<string, string>(fr, translated));
                    }
                }
                fragments.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            }
            catch { }
        }

        /// <summary>
        /// Turns the two-character sequences \n and \t in a cell into a real newline and tab.
        /// </summary>
        static string Unescape(string s) { return s.Replace("\\n", "\n").Replace("\\t", "\t"); }

        public static string T(string s)
        {
            // Null and empty strings pass through untouched, as does everything when the language
            // is French.
            if (Code == "fr" || string.IsNullOrEmpty(s)) return s;
            lock (sync)
            {
                string cached;
                if (cache.TryGetValue(s, out cached)) return cached;
                string result = Translate(s);
                // The cache is emptied once it holds more than 4000 entries, which caps memory for
                // many distinct dynamic strings.
                if (cache.Count > 4000) cache.Clear();
                cache[s] = result;
                return result;
            }
        }

        static string Translate(string s)
        {
            string hit;
            if (exact.TryGetValue(s, out hit)) return hit;
            // Multi-line text without an exact match is translated line by line, so each line gets
            // its own exact lookup first.
            if (s.IndexOf('\n') >= 0)
            {
                var lines = s.Split('\n');
                for (int i = 0; i < lines.Length; i++) lines[i] = Translate(lines[i]);
                return string.Join("\n", lines);
            }
            // Word-bounded so "Ok" never matches inside "Token" or "Socket".
            var placeholders = new List<string>();
            var buf = new StringBuilder(s);
            foreach (var pair in fragments)
            {
                string current = buf.ToString();
                int at = current.IndexOf(pair.Key, StringComparison.Ordinal);
                while (at >= 0)
                {
                    int end = at + pair.Key.Length;
                    // A match is kept only if both edges fall on a word boundary; a key ending in
                    // a letter fails inside a longer word, as "mode" does inside "modem".
                    bool left = at == 0 || !char.IsLetterOrDigit(pair.Key[0]) || !char.IsLetterOrDigit(current[at - 1]);
                    bool right = end >= current.Length || !char.IsLetterOrDigit(pair.Key[pair.Key.Length - 1]) || !char.IsLetterOrDigit(current[end]);
                    if (left && right)
                    {
                        string ph = "\u0001" + placeholders.Count + "\u0002";
                        placeholders.Add(pair.Value);
                        buf.Remove(at, pair.Key.Length).Insert(at, ph);
                        current = buf.ToString();
                        // Searching resumes after the inserted marker; a rejected match moves
                        // ahead by only one character.
                        at = current.IndexOf(pair.Key, at + ph.Length, StringComparison.Ordinal);
                    }
                    else at = current.IndexOf(pair.Key, at + 1, StringComparison.Ordinal);
                }
            }
            string result = buf.ToString();
            // Markers are swapped for their translations only after every fragment has run, so
            // translated text is never fed to a later fragment.
            for (int i = placeholders.Count - 1; i >= 0; i--)
                result = result.Replace("\u0001" + i + "\u0002", placeholders[i]);
            return result;
        }
    }
}

/*
 * Loads every preset from the file once at construction, or seeds two defaults and writes them
 * when the file is absent. After that, all reads are served from the in-memory dictionary. Save
 * and Delete change that dictionary and then rewrite the whole file in sorted key order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LunaQuest {
    // Plain-text preset storage, one line per
    // preset: Name=fps;bitrateMbps;codec;gameAudio;mic;skeleton;foveation;eyeWidth.
    internal class PresetStore {
        readonly string path;
        /// <summary>
        /// Keys compare case-insensitively under the current culture, so "vrchat" and "VRChat" are
        /// the same preset. Names lists them in sorted order.
        /// </summary>
        readonly SortedDictionary<string, AlvrValues> items =
            new SortedDictionary<string, AlvrValues>(StringComparer.CurrentCultureIgnoreCase);

        public PresetStore(string path) {
            this.path = path;
            if (!File.Exists(path)) {
                // Seed two presets on first run.
                items["Beat Saber"] = new AlvrValues {
                    Fps = 120, Bitrate = 70, Codec = "H264", EyeWidth = 2064,
                    GameAudio = true, Mic = true, Skeleton = true, Foveation = true
                };
                items["VRChat"] = new AlvrValues {
                    Fps = 90, Bitrate = 125, Codec = "Hevc", EyeWidth = 2448,
                    GameAudio = true, Mic = true, Skeleton = true, Foveation = false
                };
                Write();
                return;
            }
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                // The last '=' splits the name from the values, and eq <= 0 skips lines with no
                // '=' or with an empty name.
                int eq = line.LastIndexOf('=');
                if (eq <= 0) continue;
                // For example, "VRChat=90;125;Hevc;1;1;1;0;2448" gives eight fields, with fps 90
                // and bitrate 125.
                string[] p = line.Substring(eq + 1).Split(';');
                double fps;
                int bitrate;
                // A line is dropped without notice if it has fewer than seven fields or an
                // unparsable fps or bitrate. When a name appears twice, the later line wins.
                if (p.Length >= 7 && double.TryParse(p[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out fps) && int.TryParse(p[1], out bitrate)) {
                    items[line.Substring(0, eq)] = new AlvrValues {
                        Fps = fps, Bitrate = bitrate, Codec = p[2],
                        GameAudio = p[3] == "1", Mic = p[4] == "1",
                        Skeleton = p[5] == "1", Foveation = p[6] == "1",
                    };
                    // The eighth field is optional, so seven-field lines load without setting
                    // EyeWidth.
                    int ew;
                    if (p.Length >= 8 && int.TryParse(p[7], out ew))
                        items[line.Substring(0, eq)].EyeWidth = ew;
                }
            }
        }

        public IEnumerable<string> Names { get { return items.Keys; } }

        public AlvrValues Get(string name) {
            AlvrValues v;
            // A null name is looked up as an empty string, and an unknown name returns null.
            return items.TryGetValue(name ?? "", out v) ? v : null;
        }

        public void Save(string name, AlvrValues v) {
            // Replacing '=' and line breaks keeps each preset on one line, so the loader's split
            // by '=' still works.
            items[name.Replace("=", "-").Replace("\r", " ").Replace("\n", " ")] = v;
            Write();
        }

        /// <summary>
        /// The file is rewritten even when the name was not present.
        /// </summary>
        public void Delete(string name) { items.Remove(name); Write(); }

        void Write() {
            var lines = new List<string>();
            foreach (var kv in items) {
                AlvrValues v = kv.Value;
                lines.Add(kv.Key + "=" + string.Join(";", new[] {
                    v.Fps.ToString(CultureInfo.InvariantCulture),
                    v.Bitrate.ToString(CultureInfo.InvariantCulture),
                    v.Codec, v.GameAudio ? "1" : "0", v.Mic ? "1" : "0",
                    v.Skeleton ? "1" : "0", v.Foveation ? "1" : "0",
                    v.EyeWidth.ToString(CultureInfo.InvariantCulture) }));
            }
            // UTF-8 is written without a byte order mark and read back as UTF-8.
            try { File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false)); }
            catch { /* unwritable file: presets stay in-memory for this session */ }
        }
    }
}

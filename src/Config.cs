/*
 * LunaQuest.ini beside the executable: the user's choices, one Key=value a line. A missing file
 * or key keeps the default, and Save rewrites every key, so the file always lists them all.
 */
using System;
using System.IO;
using System.Text;

namespace LunaQuest
{
    /// <summary>Settings read from and written to LunaQuest.ini.</summary>
    class Config
    {
        readonly string path;
        /// <summary>The streamer's install folder, "" when unset.</summary>
        public string AlvrFolder = "";
        public bool AutoConnect = true;
        public bool KeepAwake = true;
        public bool DesktopViewer = true;
        public bool BasesAuto = false;
        public bool Intro = true;
        public bool TutorialSeen = false;
        public string Language = "fr";
        public string Theme = "";

        public Config(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // The first '=' splits the key from the value, so a folder may hold '='.
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string value = line.Substring(eq + 1).Trim();
                bool flag = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                switch (line.Substring(0, eq).Trim())
                {
                    case "AlvrFolder": AlvrFolder = value; break;
                    case "AutoConnect": AutoConnect = flag; break;
                    case "KeepAwake": KeepAwake = flag; break;
                    case "DesktopViewer": DesktopViewer = flag; break;
                    case "BasesAuto": BasesAuto = flag; break;
                    case "Intro": Intro = flag; break;
                    case "TutorialSeen": TutorialSeen = flag; break;
                    case "Language": Language = value; break;
                    case "Theme": Theme = value; break;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file. An unwritable file (read-only folder) is ignored: the settings
        /// then last for this session only.
        /// </summary>
        public void Save()
        {
            string[] lines =
            {
                "AlvrFolder=" + AlvrFolder,
                "AutoConnect=" + AutoConnect.ToString().ToLowerInvariant(),
                "KeepAwake=" + KeepAwake.ToString().ToLowerInvariant(),
                "DesktopViewer=" + DesktopViewer.ToString().ToLowerInvariant(),
                "BasesAuto=" + BasesAuto.ToString().ToLowerInvariant(),
                "Intro=" + Intro.ToString().ToLowerInvariant(),
                "TutorialSeen=" + TutorialSeen.ToString().ToLowerInvariant(),
                "Language=" + Language,
                "Theme=" + Theme,
            };
            try { File.WriteAllLines(path, lines, new UTF8Encoding(false)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

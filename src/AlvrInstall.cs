/*
 * Locates the streamer's install folder (the copy bundled beside LunaQuest first, then the usual
 * places) and registers it with SteamVR through the external_drivers list of openvrpaths.vrpath.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LunaQuest
{
    /// <summary>The ALVR streamer folder on the PC.</summary>
    static class AlvrInstall
    {
        /// <summary>The ALVR folder shipped beside the executable.</summary>
        public static readonly string Bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ALVR");

        /// <summary>A non-empty folder holding the SteamVR driver manifest.</summary>
        public static bool IsValidFolder(string folder)
        {
            return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, "driver.vrdrivermanifest"));
        }

        public static string SessionPath(string folder) { return Path.Combine(folder, "session.json"); }

        public static string DashboardPath(string folder) { return Path.Combine(folder, "ALVR Dashboard.exe"); }

        /// <summary>The bundled folder when valid, else the first valid usual install, else null.</summary>
        public static string Find()
        {
            foreach (string folder in new[] { Bundled, "%ProgramFiles%\\ALVR", "%LocalAppData%\\ALVR", "%UserProfile%\\Downloads\\ALVR" })
            {
                string full = Environment.ExpandEnvironmentVariables(folder);
                if (IsValidFolder(full)) return full;
            }
            return null;
        }

        static string VrPath { get { return Environment.ExpandEnvironmentVariables("%LocalAppData%\\openvr\\openvrpaths.vrpath"); } }

        /// <summary>Full path without trailing separator, for case-insensitive comparison.</summary>
        static string Normalize(string folder) { return Path.GetFullPath(folder).TrimEnd('\\', '/'); }

        static bool Listed(object[] drivers, string folder)
        {
            string wanted = Normalize(folder);
            foreach (object d in drivers)
            {
                try { if (d is string && string.Equals(Normalize((string)d), wanted, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (ArgumentException) { }
            }
            return false;
        }

        /// <summary>True when SteamVR's driver list holds the folder; false on any read error.</summary>
        public static bool IsRegistered(string folder)
        {
            try
            {
                object drivers;
                return AlvrSession.ReadTree(VrPath).TryGetValue("external_drivers", out drivers)
                    && drivers is object[] && Listed((object[])drivers, folder);
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds the folder to SteamVR's driver list once, keeping every other key of the file.
        /// Throws when the file is missing (SteamVR never ran) or unreadable.
        /// </summary>
        public static void Register(string folder)
        {
            if (!File.Exists(VrPath)) throw new FileNotFoundException("openvrpaths.vrpath introuvable : lance SteamVR une fois.");
            Dictionary<string, object> tree = AlvrSession.ReadTree(VrPath);
            object found;
            var drivers = new List<object>(tree.TryGetValue("external_drivers", out found) && found is object[] ? (object[])found : new object[0]);
            if (Listed(drivers.ToArray(), folder)) return;
            drivers.Add(Normalize(folder));
            tree["external_drivers"] = drivers.ToArray();
            AlvrSession.WriteTree(VrPath, tree);
        }
    }
}

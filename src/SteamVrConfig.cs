/*
 * Edits SteamVR's steamvr.vrsettings, found in the first config folder listed by
 * openvrpaths.vrpath: tracker roles, the safe-mode block of a driver, and the render scale.
 * The file is read and written whole, keeping every section it does not touch.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LunaQuest
{
    /// <summary>SteamVR's user settings file.</summary>
    static class SteamVrConfig
    {
        /// <summary>steamvr.vrsettings' path, or null when the vrpath lists no config folder.</summary>
        static string SettingsPath()
        {
            string vrpath = Environment.ExpandEnvironmentVariables("%LocalAppData%\\openvr\\openvrpaths.vrpath");
            if (!File.Exists(vrpath)) return null;
            object configs;
            if (AlvrSession.ReadTree(vrpath).TryGetValue("config", out configs) && configs is object[]
                && ((object[])configs).Length > 0 && ((object[])configs)[0] is string)
                return Path.Combine((string)((object[])configs)[0], "steamvr.vrsettings");
            return null;
        }

        static Dictionary<string, object> Section(Dictionary<string, object> tree, string name)
        {
            object s;
            return tree.TryGetValue(name, out s) ? s as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Roles given to real Vive trackers in SteamVR, keyed by serial (the part of the device
        /// path after vive_tracker, e.g. LHR-1A2B3C4D). Trackers set to no role are left out.
        /// Empty when there is no file or no role.
        /// </summary>
        public static Dictionary<string, string> ReadViveTrackerRoles()
        {
            var roles = new Dictionary<string, string>();
            try
            {
                string file = SettingsPath();
                if (file == null || !File.Exists(file)) return roles;
                Dictionary<string, object> trackers = Section(AlvrSession.ReadTree(file), "trackers");
                if (trackers == null) return roles;
                foreach (var kv in trackers)
                {
                    string role = kv.Value as string;
                    if (string.IsNullOrEmpty(role) || role == "TrackerRole_None") continue;
                    string serial = kv.Key.Substring(kv.Key.LastIndexOf('/') + 1);
                    if (serial.StartsWith("vive_tracker") && serial.Length > 12) serial = serial.Substring(12);
                    roles[serial] = role;
                }
            }
            catch { }
            return roles;
        }

        /// <summary>
        /// Lifts the block SteamVR puts on a driver after a crash ("driver_&lt;name&gt;":
        /// {"blocked_by_safe_mode": true}). True when the driver was blocked.
        /// </summary>
        public static bool UnblockDriver(string name)
        {
            string file = SettingsPath();
            if (file == null || !File.Exists(file)) return false;
            Dictionary<string, object> tree = AlvrSession.ReadTree(file);
            Dictionary<string, object> driver = Section(tree, "driver_" + name);
            object blocked;
            if (driver == null || !driver.TryGetValue("blocked_by_safe_mode", out blocked) || blocked as bool? != true) return false;
            driver.Remove("blocked_by_safe_mode");
            if (driver.Count == 0) tree.Remove("driver_" + name);
            AlvrSession.WriteTree(file, tree);
            return true;
        }

        /// <summary>
        /// Sets SteamVR's render scale to exactly 100 %, so the game renders the streamer's width.
        /// Creates the section or the file when missing.
        /// </summary>
        public static void LockRenderScale()
        {
            string file = SettingsPath();
            if (file == null) throw new FileNotFoundException("configuration de SteamVR introuvable (openvrpaths.vrpath).");
            Dictionary<string, object> tree = File.Exists(file) ? AlvrSession.ReadTree(file) : new Dictionary<string, object>();
            Dictionary<string, object> steamvr = Section(tree, "steamvr");
            if (steamvr == null) tree["steamvr"] = steamvr = new Dictionary<string, object>();
            steamvr["supersampleScale"] = 1.0;
            steamvr["supersampleManualOverride"] = true;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            AlvrSession.WriteTree(file, tree);
        }
    }
}

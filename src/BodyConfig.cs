/*
 * body.json in %AppData%\LunaQuest, read by the LunaQuest build of the streamer's driver: the body
 * mode, which estimated joints it publishes as virtual trackers, and a position and rotation
 * offset per joint. Layout:
 * {"mode":"fbt","knees_from_real_trackers":false,
 *  "joints":{"chest":{"enabled":true,"offset":[x,y,z,rx,ry,rz]},...}}
 * with offsets in metres and degrees. Missing parts load as defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LunaQuest
{
    /// <summary>Body tracking settings shared with the streamer's driver.</summary>
    class BodyConfig
    {
        /// <summary>Virtual tracker roles, in display order.</summary>
        public static readonly string[] Joints = { "chest", "waist", "left_elbow", "right_elbow", "left_knee", "right_knee", "left_foot", "right_foot" };
        /// <summary>French names of Joints, same order.</summary>
        public static readonly string[] JointLabels = { "Torse", "Hanches", "Coude gauche", "Coude droit", "Genou gauche", "Genou droit", "Pied gauche", "Pied droit" };

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LunaQuest", "body.json"); }
        }

        /// <summary>"fbe", "fbt", or an old "mix".</summary>
        public string Mode = "fbt";
        public bool KneesFromRealTrackers;
        /// <summary>Every joint of Joints, on or off.</summary>
        public Dictionary<string, bool> Enabled = new Dictionary<string, bool>();
        /// <summary>Every joint of Joints: x y z in metres, rx ry rz in degrees.</summary>
        public Dictionary<string, double[]> Offsets = new Dictionary<string, double[]>();

        /// <summary>Defaults: fbt, every joint enabled, zero offsets.</summary>
        public BodyConfig()
        {
            foreach (string j in Joints)
            {
                Enabled[j] = true;
                Offsets[j] = new double[6];
            }
        }

        /// <summary>Reads body.json; a missing or unreadable file gives the defaults.</summary>
        public static BodyConfig Load()
        {
            var body = new BodyConfig();
            Dictionary<string, object> tree;
            try { tree = AlvrSession.ReadTree(FilePath); }
            catch { return body; }
            object v;
            if (tree.TryGetValue("mode", out v) && v is string) body.Mode = (string)v;
            if (tree.TryGetValue("knees_from_real_trackers", out v) && v is bool) body.KneesFromRealTrackers = (bool)v;
            var joints = tree.TryGetValue("joints", out v) ? v as Dictionary<string, object> : null;
            if (joints == null) return body;
            foreach (string j in Joints)
            {
                var joint = joints.TryGetValue(j, out v) ? v as Dictionary<string, object> : null;
                if (joint == null) continue;
                if (joint.TryGetValue("enabled", out v) && v is bool) body.Enabled[j] = (bool)v;
                var offset = joint.TryGetValue("offset", out v) ? v as object[] : null;
                for (int i = 0; offset != null && i < 6 && i < offset.Length; i++)
                    if (offset[i] != null && !(offset[i] is string) && !(offset[i] is bool))
                        body.Offsets[j][i] = Convert.ToDouble(offset[i], CultureInfo.InvariantCulture);
            }
            return body;
        }

        /// <summary>Writes body.json, creating its folder.</summary>
        public void Save()
        {
            var joints = new Dictionary<string, object>();
            foreach (string j in Joints)
                joints[j] = new Dictionary<string, object> { { "enabled", Enabled[j] }, { "offset", Offsets[j].Cast<object>().ToArray() } };
            var tree = new Dictionary<string, object>
            {
                { "mode", Mode }, { "knees_from_real_trackers", KneesFromRealTrackers }, { "joints", joints },
            };
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AlvrSession.WriteTree(FilePath, tree);
        }

        /// <summary>The enabled joints joined with ',', for comparing two states.</summary>
        public string JointsKey()
        {
            return string.Join(",", Joints.Where(j => Enabled[j]).ToArray());
        }
    }
}

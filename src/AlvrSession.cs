/*
 * The streamer's session.json, loaded whole as a tree of dictionaries and written back whole, so
 * every key this class does not touch (other branches of each choice, unknown settings) survives.
 * Properties read and write the few settings LunaQuest offers, under session_settings, and the
 * wired clients under client_connections. Also holds the JSON read and write helpers shared by the
 * other files that edit JSON settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace LunaQuest
{
    /// <summary>ALVR's session.json.</summary>
    class AlvrSession
    {
        const string Loopback = "127.0.0.1";
        string path;
        Dictionary<string, object> root;

        /// <summary>Reads the file; throws when it is missing, unreadable or not a JSON object.</summary>
        public static AlvrSession Load(string path)
        {
            return new AlvrSession { path = path, root = ReadTree(path) };
        }

        /// <summary>Writes the whole tree back (no indentation).</summary>
        public void Save() { WriteTree(path, root); }

        /// <summary>Parses a JSON file whose root is an object; arrays come back as object[].</summary>
        internal static Dictionary<string, object> ReadTree(string file)
        {
            var tree = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object>;
            if (tree == null) throw new InvalidDataException(Path.GetFileName(file) + " : objet JSON attendu.");
            return tree;
        }

        /// <summary>Writes a tree as compact JSON in UTF-8 without byte order mark.</summary>
        internal static void WriteTree(string file, Dictionary<string, object> tree)
        {
            File.WriteAllText(file, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(tree), new UTF8Encoding(false));
        }

        /// <summary>
        /// The object at a dotted path under session_settings. Missing or non-object steps give
        /// null, or are created as empty objects when create is set.
        /// </summary>
        Dictionary<string, object> Obj(string dotted, bool create)
        {
            Dictionary<string, object> node = root;
            foreach (string key in ("session_settings." + dotted).Split('.'))
            {
                object child;
                if (!node.TryGetValue(key, out child) || !(child is Dictionary<string, object>))
                {
                    if (!create) return null;
                    child = new Dictionary<string, object>();
                    node[key] = child;
                }
                node = (Dictionary<string, object>)child;
            }
            return node;
        }

        object Get(string dotted)
        {
            int dot = dotted.LastIndexOf('.');
            Dictionary<string, object> parent = Obj(dotted.Substring(0, dot), false);
            object value;
            return parent != null && parent.TryGetValue(dotted.Substring(dot + 1), out value) ? value : null;
        }

        void Set(string dotted, object value)
        {
            int dot = dotted.LastIndexOf('.');
            Obj(dotted.Substring(0, dot), true)[dotted.Substring(dot + 1)] = value;
        }

        /// <summary>Numbers come back as int, long or decimal: all are read as double.</summary>
        double Num(string dotted, double fallback)
        {
            object v = Get(dotted);
            return v == null || v is string || v is bool ? fallback : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        bool Flag(string dotted) { return Get(dotted) as bool? == true; }

        string Text(string dotted) { return Get(dotted) as string; }

        public double Fps
        {
            get { return Num("video.preferred_fps", 72); }
            set { Set("video.preferred_fps", value); }
        }

        /// <summary>Constant bitrate in Mbit/s; setting it also selects the constant mode.</summary>
        public int BitrateMbps
        {
            get { return (int)Num("video.bitrate.mode.ConstantMbps", 30); }
            set { Set("video.bitrate.mode.variant", "ConstantMbps"); Set("video.bitrate.mode.ConstantMbps", value); }
        }

        /// <summary>"H264", "Hevc" or "AV1".</summary>
        public string Codec
        {
            get { return Text("video.preferred_codec.variant") ?? "H264"; }
            set { Set("video.preferred_codec.variant", value); }
        }

        /// <summary>
        /// Rendered and streamed width per eye, 0 when the resolution is a scale. Setting it makes
        /// both resolutions absolute and keeps their height setting.
        /// </summary>
        public int EyeWidth
        {
            get
            {
                return Text("video.transcoding_view_resolution.variant") == "Absolute"
                    ? (int)Num("video.transcoding_view_resolution.Absolute.width", 0) : 0;
            }
            set
            {
                foreach (string key in new[] { "video.transcoding_view_resolution", "video.emulated_headset_view_resolution" })
                {
                    Set(key + ".variant", "Absolute");
                    Set(key + ".Absolute.width", value);
                }
            }
        }

        public bool GameAudio
        {
            get { return Flag("audio.game_audio.enabled"); }
            set { Set("audio.game_audio.enabled", value); }
        }

        public bool Microphone
        {
            get { return Flag("audio.microphone.enabled"); }
            set { Set("audio.microphone.enabled", value); }
        }

        public bool HandSkeleton
        {
            get { return Flag("headset.controllers.content.hand_skeleton.enabled"); }
            set { Set("headset.controllers.content.hand_skeleton.enabled", value); }
        }

        public bool Foveation
        {
            get { return Flag("video.foveated_encoding.enabled"); }
            set { Set("video.foveated_encoding.enabled", value); }
        }

        /// <summary>
        /// On: no recentering at all, so the play space stays the headset's guardian zone. Off:
        /// ALVR's defaults (LocalFloor position, Yaw rotation).
        /// </summary>
        public bool ZoneMemory
        {
            get
            {
                return Text("headset.position_recentering_mode.variant") == "Disabled"
                    && Text("headset.rotation_recentering_mode.variant") == "Disabled";
            }
            set
            {
                Set("headset.position_recentering_mode.variant", value ? "Disabled" : "LocalFloor");
                Set("headset.rotation_recentering_mode.variant", value ? "Disabled" : "Yaw");
            }
        }

        public bool BodyTracking
        {
            get { return Flag("headset.body_tracking.enabled"); }
            set { Set("headset.body_tracking.enabled", value); }
        }

        /// <summary>
        /// The headset's downscaling filter. Switching it on picks Quality when super sampling was
        /// Disabled and keeps Normal or Quality otherwise.
        /// </summary>
        public bool SuperSampling
        {
            get
            {
                return Flag("video.clientside_post_processing.enabled")
                    && Text("video.clientside_post_processing.content.super_sampling.variant") != "Disabled";
            }
            set
            {
                Set("video.clientside_post_processing.enabled", value);
                string variant = Text("video.clientside_post_processing.content.super_sampling.variant");
                if (value && (variant == null || variant == "Disabled"))
                    Set("video.clientside_post_processing.content.super_sampling.variant", "Quality");
            }
        }

        /// <summary>"Udp" or "Tcp".</summary>
        public string Protocol
        {
            get { return Text("connection.stream_protocol.variant") ?? "Udp"; }
            set { Set("connection.stream_protocol.variant", value); }
        }

        public int WebServerPort { get { return (int)Num("connection.web_server_port", 8082); } }

        Dictionary<string, object> Clients(bool create)
        {
            object c;
            if (root.TryGetValue("client_connections", out c) && c is Dictionary<string, object>) return (Dictionary<string, object>)c;
            if (!create) return null;
            var clients = new Dictionary<string, object>();
            root["client_connections"] = clients;
            return clients;
        }

        static bool IsWired(object entry)
        {
            var client = entry as Dictionary<string, object>;
            object ips;
            return client != null && client.TryGetValue("manual_ips", out ips) && ips is object[]
                && Array.IndexOf((object[])ips, Loopback) >= 0;
        }

        /// <summary>Hostnames of the clients reached over the USB tunnel (manual IP 127.0.0.1).</summary>
        public List<string> WiredClients
        {
            get
            {
                var hosts = new List<string>();
                Dictionary<string, object> clients = Clients(false);
                if (clients != null)
                    foreach (var kv in clients)
                        if (IsWired(kv.Value)) hosts.Add(kv.Key);
                return hosts;
            }
        }

        /// <summary>Registers a headset for the cable, or adds 127.0.0.1 to a known one.</summary>
        public void AddWiredClient(string host)
        {
            Dictionary<string, object> clients = Clients(true);
            object entry;
            var client = clients.TryGetValue(host, out entry) ? entry as Dictionary<string, object> : null;
            if (client == null)
            {
                clients[host] = new Dictionary<string, object>
                {
                    { "display_name", host }, { "current_ip", null }, { "manual_ips", new object[] { Loopback } },
                    { "trusted", false }, { "connection_state", "Disconnected" },
                };
                return;
            }
            if (IsWired(client)) return;
            var ips = new List<object>(client.TryGetValue("manual_ips", out entry) && entry is object[] ? (object[])entry : new object[0]);
            ips.Add(Loopback);
            client["manual_ips"] = ips.ToArray();
        }

        /// <summary>
        /// Trusts host and no other wired client (ALVR connects to trusted clients only). True
        /// when a flag changed.
        /// </summary>
        public bool SetActiveWiredClient(string host)
        {
            bool changed = false;
            Dictionary<string, object> clients = Clients(false);
            if (clients == null) return false;
            foreach (var kv in clients)
            {
                if (!IsWired(kv.Value)) continue;
                var client = (Dictionary<string, object>)kv.Value;
                bool want = kv.Key == host;
                object trusted;
                if (client.TryGetValue("trusted", out trusted) && trusted as bool? == want) continue;
                client["trusted"] = want;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Width of the streamed picture: both eyes side by side, each eye rounded down to a
        /// multiple of 32, then shrunk by foveated encoding when it is on (2144 gives 1280 per eye
        /// with ALVR's defaults). 0 when the resolution is a scale.
        /// </summary>
        public int EncodedWidth
        {
            get
            {
                double w = EyeWidth / 32 * 32;
                double eye = w;
                if (Foveation && w > 0)
                {
                    double centerSize = Num("video.foveated_encoding.content.center_size_x", 0.45);
                    double edgeRatio = Num("video.foveated_encoding.content.edge_ratio_x", 4.0);
                    double edge = w - centerSize * w;
                    double centerArea = 1 - Math.Ceiling(edge / (2 * edgeRatio)) * 2 * edgeRatio / w;
                    double scale = centerArea + (1 - centerArea) / edgeRatio;
                    eye = Math.Ceiling(scale * w / 32) * 32;
                }
                return (int)(2 * eye);
            }
        }

        /// <summary>H264 stops at 4096 px wide: a wider picture switches to HEVC. True when changed.</summary>
        public bool FixCodecForWidth()
        {
            if (Codec != "H264" || EncodedWidth <= 4096) return false;
            Codec = "Hevc";
            return true;
        }
    }
}

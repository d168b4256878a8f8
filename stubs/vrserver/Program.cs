/*
 * Stand-in for two native programs, chosen by this executable's own file name:
 * - vrserver, SteamVR's server: runs until killed. It reads %LocalAppData%\openvr\openvrpaths.vrpath
 *   and steamvr.vrsettings in its first config folder, loads every registered driver folder that
 *   is not blocked by safe mode (logged to $LUNAQUEST_STANDIN/SteamVR/vrserver.txt) and, for the
 *   ALVR driver, serves ALVR's web API on the session's port: statistics every 500 ms on
 *   /api/events while the headset's ALVR app runs with the USB tunnel forwarded (from the adb
 *   stand-in's headset folders), and StartRecording/StopRecording on /api/dashboard-request.
 * - ALVR Dashboard: writes a default session.json in its own folder when there is none, then
 *   stays open until killed.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class Program
{
    static readonly string State = Environment.GetEnvironmentVariable("LUNAQUEST_STANDIN") ?? "";
    /// <summary>Folder of the loaded ALVR driver; it holds session.json and the recordings.</summary>
    static string alvrFolder;
    static readonly object recordLock = new object();
    static FileStream recording;
    /// <summary>When the current stream began, for the running totals; null while not streaming.</summary>
    static DateTime? streamStart;

    static void Main()
    {
        string exe = Environment.ProcessPath;
        if (Path.GetFileName(exe).StartsWith("ALVR Dashboard")) Dashboard(Path.GetDirectoryName(exe));
        else Server();
        Thread.Sleep(Timeout.Infinite);
    }

    static void Dashboard(string folder)
    {
        string path = Path.Combine(folder, "session.json");
        if (!File.Exists(path))
            File.WriteAllText(path, JsonNode.Parse(DefaultSession).ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    static void Log(string text)
    {
        string log = Path.Combine(State, "SteamVR", "vrserver.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + Environment.ProcessId + "] " + text + "\n");
    }

    static void Server()
    {
        Log("vrserver started");
        var paths = JsonNode.Parse(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("LocalAppData") ?? "", "openvr", "openvrpaths.vrpath")));
        JsonNode settings = null;
        try { settings = JsonNode.Parse(File.ReadAllText(Path.Combine((string)paths["config"][0], "steamvr.vrsettings"))); }
        catch (Exception e) { Log("steamvr.vrsettings unreadable: " + e.Message); }
        var loaded = new HashSet<string>();
        foreach (var node in paths["external_drivers"]?.AsArray() ?? new JsonArray())
        {
            string dir = (string)node;
            string manifest = Path.Combine(dir, "driver.vrdrivermanifest");
            if (!File.Exists(manifest)) { Log("skipped " + dir + ": no driver.vrdrivermanifest"); continue; }
            string name = (string)JsonNode.Parse(File.ReadAllText(manifest))["name"];
            if (Get(settings, false, "driver_" + name, "blocked_by_safe_mode")) { Log("skipped " + name + " in " + dir + ": blocked_by_safe_mode"); continue; }
            if (!loaded.Add(name)) { Log("skipped " + name + " in " + dir + ": already loaded"); continue; }
            Log("loaded " + name + " from " + dir);
            if (name == "alvr_server") alvrFolder = dir;
        }
        if (alvrFolder == null) return;
        int port = Get(Session(), 8082, "connection", "web_server_port");
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        try { listener.Start(); }
        catch (Exception e) { Log("ALVR web server failed on port " + port + ": " + e.Message); return; }
        Log("ALVR web server on 127.0.0.1:" + port);
        new Thread(RecordLoop) { IsBackground = true }.Start();
        while (true)
        {
            var context = listener.GetContext();
            Task.Run(() => Handle(context));
        }
    }

    /// <summary>session_settings of the ALVR session, re-read on each call; null when unreadable.</summary>
    static JsonNode Session()
    {
        try { return JsonNode.Parse(File.ReadAllText(Path.Combine(alvrFolder, "session.json")))["session_settings"]; }
        catch { return null; }
    }

    /// <summary>The value at path under root, or def when missing or of another type.</summary>
    static T Get<T>(JsonNode root, T def, params string[] path)
    {
        try
        {
            foreach (string key in path) root = root[key];
            return root.GetValue<T>();
        }
        catch { return def; }
    }

    static async Task Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            if (context.Request.Headers["X-ALVR"] == null) response.StatusCode = 403;
            else if (context.Request.Url.AbsolutePath == "/api/events" && context.Request.IsWebSocketRequest)
            {
                await Events((await context.AcceptWebSocketAsync(null)).WebSocket);
                return;
            }
            else if (context.Request.Url.AbsolutePath == "/api/dashboard-request" && context.Request.HttpMethod == "POST")
            {
                JsonNode request;
                try { request = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()); }
                catch (JsonException) { response.StatusCode = 400; response.Close(); return; }
                string name = request is JsonValue v && v.TryGetValue(out string s) ? s : null;
                if (name == "StartRecording") StartRecording();
                else if (name == "StopRecording") StopRecording();
                response.StatusCode = 200;
            }
            else response.StatusCode = 404;
            response.Close();
        }
        catch (Exception e) { Log("request failed: " + e.Message); }
    }

    static async Task Events(WebSocket socket)
    {
        // A pending receive notices the client's close; nothing else is expected from it.
        _ = socket.ReceiveAsync(new byte[4096], CancellationToken.None);
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                // Only StatisticsSummary events are ever sent on this socket; ALVR's event stream
                // also carries other kinds, such as log lines.
                string json = Statistics();
                if (json != null) await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
                await Task.Delay(500);
            }
        }
        catch { }
        socket.Dispose();
    }

    /// <summary>
    /// The headset folder of the adb stand-in whose ALVR app runs with port 9943 forwarded, or null.
    /// </summary>
    static string StreamingHeadset()
    {
        string root = Path.Combine(State, "headset");
        if (!Directory.Exists(root)) return null;
        return Directory.GetDirectories(root).FirstOrDefault(dir => !File.Exists(Path.Combine(dir, "unplugged"))
            && Read(dir, "running").StartsWith("alvr.") && Read(dir, "forwards").Contains("tcp:9943"));
    }

    static string Read(string dir, string file)
    {
        try { return File.ReadAllText(Path.Combine(dir, file)).Trim(); }
        catch { return ""; }
    }

    /// <summary>One StatisticsSummary event from the session's fps and bitrate, or null while not streaming.</summary>
    static string Statistics()
    {
        string headset = StreamingHeadset();
        if (headset == null) { streamStart = null; return null; }
        streamStart ??= DateTime.UtcNow;
        double seconds = (DateTime.UtcNow - streamStart.Value).TotalSeconds;
        var session = Session();
        double fps = Get(session, 72.0, "video", "preferred_fps");
        double mbps = Get(session, 30.0, "video", "bitrate", "mode", "ConstantMbps");
        double frameMs = 1000 / fps, packetsPerSec = Math.Round(mbps * 1e6 / 8 / 1400);
        double encode = Math.Round(frameMs * 0.4, 2), decode = Math.Round(frameMs * 0.3, 2), network = Math.Round(1 + frameMs * 0.1, 2);
        var battery = Regex.Match(Read(headset, "battery"), @"\d+");
        var message = new
        {
            timestamp = DateTime.Now.ToString("HH:mm:ss.fff"),
            event_type = new
            {
                id = "StatisticsSummary",
                data = new
                {
                    video_packets_total = (long)(packetsPerSec * seconds),
                    video_packets_per_sec = packetsPerSec,
                    video_mbytes_total = Math.Round(mbps / 8 * seconds, 3),
                    video_mbits_per_sec = mbps,
                    total_latency_ms = Math.Round(frameMs * 2 + encode + decode + network, 2),
                    network_latency_ms = network,
                    encode_latency_ms = encode,
                    decode_latency_ms = decode,
                    packets_lost_total = 0,
                    packets_lost_per_sec = 0,
                    client_fps = fps,
                    server_fps = fps,
                    battery_hmd = battery.Success ? int.Parse(battery.Value) : 0,
                    hmd_plugged = true,
                },
            },
        };
        return JsonSerializer.Serialize(message);
    }

    static void StartRecording()
    {
        lock (recordLock)
        {
            if (recording != null) return;
            string codec = Get(Session(), "H264", "video", "preferred_codec", "variant");
            string ext = codec == "Hevc" ? "h265" : codec == "AV1" ? "av1" : "h264";
            string path = Path.Combine(alvrFolder, "recording." + DateTime.Now.ToString("yyyy-MM-dd.HH-mm-ss") + "." + ext);
            recording = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            Append();
            Log("recording to " + path);
        }
    }

    static void StopRecording()
    {
        lock (recordLock)
        {
            if (recording == null) return;
            Log("recording stopped: " + recording.Name + ", " + recording.Length + " bytes");
            recording.Dispose();
            recording = null;
        }
    }

    /// <summary>Appends one stand-in video chunk (an Annex B start code and filler); called under recordLock.</summary>
    static void Append()
    {
        // The file gets a start code followed by zero filler in each 4096-byte chunk, one chunk
        // now and one every 500 ms from RecordLoop, whether or not a headset streams; ALVR records
        // the encoded frames it actually sends.
        var chunk = new byte[4096];
        chunk[3] = 1;
        recording.Write(chunk, 0, chunk.Length);
        recording.Flush();
    }

    static void RecordLoop()
    {
        while (true)
        {
            Thread.Sleep(500);
            lock (recordLock) if (recording != null) Append();
        }
    }

    /// <summary>ALVR v20's default session, as its dashboard writes it on first start.</summary>
    const string DefaultSession = """{"server_version":"20.6.1","openvr_config":{"universe_id":2,"headset_serial_number":"1WMHH000X00000","headset_tracking_system_name":"oculus","headset_model_number":"Miramar","headset_manufacturer_name":"Oculus","headset_render_model_name":"generic_hmd","target_eye_resolution_width":2144,"target_eye_resolution_height":1072,"refresh_rate":72,"use_separate_hand_trackers":false,"enable_foveated_encoding":true,"force_sw_encoding":false},"client_connections":{},"session_settings":{"video":{"adapter_index":0,"preferred_fps":72.0,"max_buffering_frames":2.0,"buffering_history_weight":0.9,"bitrate":{"mode":{"variant":"ConstantMbps","ConstantMbps":30,"Adaptive":{"saturation_multiplier":0.95,"max_throughput_mbps":{"set":false,"content":100},"min_throughput_mbps":{"set":false,"content":5},"max_network_latency_ms":{"set":false,"content":8},"encoder_latency_limiter":{"enabled":true,"content":{"max_saturation_multiplier":0.9}}}},"adapt_to_framerate":{"enabled":false,"content":{"framerate_reset_threshold_multiplier":2.0}},"history_size":256},"preferred_codec":{"variant":"H264"},"encoder_config":{"rate_control_mode":{"variant":"Cbr"},"filler_data":false,"h264_profile":{"variant":"High"},"entropy_coding":{"variant":"Cavlc"},"use_10bit":false},"transcoding_view_resolution":{"variant":"Absolute","Absolute":{"width":2144,"height":{"set":false,"content":1072}},"Scale":1.0},"emulated_headset_view_resolution":{"variant":"Absolute","Absolute":{"width":2144,"height":{"set":false,"content":1072}},"Scale":1.0},"foveated_encoding":{"enabled":true,"content":{"force_enable":false,"center_size_x":0.45,"center_size_y":0.4,"center_shift_x":0.4,"center_shift_y":0.1,"edge_ratio_x":4.0,"edge_ratio_y":5.0}},"clientside_post_processing":{"enabled":false,"content":{"super_sampling":{"variant":"Disabled"}}},"color_correction":{"enabled":true,"content":{"brightness":0.0,"contrast":0.0,"saturation":0.5,"gamma":1.0,"sharpening":0.5}}},"audio":{"linux_backend":{"variant":"Alsa"},"game_audio":{"enabled":true,"content":{"device":{"set":false,"content":{"variant":"Default"}},"mute_when_streaming":true,"buffering":{"average_buffering_ms":50,"batch_ms":10}}},"microphone":{"enabled":false,"content":{"devices":{"variant":"Automatic"},"buffering":{"average_buffering_ms":50,"batch_ms":10}}}},"headset":{"emulation_mode":{"variant":"Quest2"},"position_recentering_mode":{"variant":"LocalFloor","Local":{"view_height":1.5}},"rotation_recentering_mode":{"variant":"Yaw"},"controllers":{"enabled":true,"content":{"tracked":true,"emulation_mode":{"variant":"Quest2Touch"},"hand_skeleton":{"enabled":true,"content":{"steamvr_input_2_0":true}},"haptics":{"enabled":true,"content":{"intensity_multiplier":1.0,"amplitude_curve":1.0}},"steamvr_pipeline_frames":3.0}},"body_tracking":{"enabled":false,"content":{"sources":{"body_tracking_fb":{"enabled":true,"content":{"full_body":true}}},"sink":{"variant":"FakeViveTracker"},"tracked":true}},"tracking_ref_only":false,"enable_vive_tracker_proxy":false},"connection":{"stream_protocol":{"variant":"Udp","Udp":{},"Tcp":{}},"client_discovery":{"enabled":true,"content":{"auto_trust_clients":false}},"web_server_port":8082,"stream_port":9944,"osc_local_port":9942,"packet_size":1400,"on_connect_script":"","on_disconnect_script":""},"extra":{"logging":{"log_to_disk":false,"show_notification_tip":true},"steamvr_launcher":{"driver_launch_action":{"variant":"UnregisterOtherDriversAtStartup"},"open_close_steamvr_with_dashboard":false}}}}""";
}

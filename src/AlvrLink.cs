/*
 * Connects to the local streaming server's HTTP API in two ways. A background thread keeps a
 * WebSocket open to the events endpoint while a vrserver process exists, reassembles fragmented
 * messages and turns statistics events into an AlvrStats snapshot held in a shared field. Latest
 * exposes that snapshot only while it is fresh. Request separately posts a named dashboard command
 * and reports failures as strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LunaQuest
{
    /// <summary>
    /// One statistics snapshot; Time is the UTC moment it was parsed, not a server timestamp.
    /// </summary>
    class AlvrStats
    {
        public float ClientFps, ServerFps, LatencyMs, NetworkMs, EncodeMs, DecodeMs, Mbps;
        public int LostPerSec;
        public DateTime Time;
    }

    /// <summary>
    /// Talks to ALVR's local dashboard API (127.0.0.1:8082).
    /// - /api/dashboard-request : "RequestSleep" / "RequestWakeUp"
    /// - /api/events WebSocket  : live statistics
    /// Both are sent with the X-ALVR header.
    /// </summary>
    static class AlvrLink
    {
        /// <summary>
        /// Read on every connection attempt, so a change takes effect at the next reconnect.
        /// </summary>
        public static volatile int Port = 8082;
        /// <summary>
        /// Always replaced by a whole new object and never changed in place, so readers see one
        /// consistent snapshot.
        /// </summary>
        static volatile AlvrStats latest;
        static Thread thread;

        public static AlvrStats Latest
        {
            get
            {
                var s = latest;
                // Returns null once the snapshot is 3 s old or older; a snapshot parsed 4 s ago
                // reads as null.
                return s != null && (DateTime.UtcNow - s.Time).TotalSeconds < 3 ? s : null;
            }
        }

        public static void Start()
        {
            // A second call does nothing, so at most one reader thread runs.
            if (thread != null) return;
            thread = new Thread(Loop) { IsBackground = true, Name = "LunaQuest statistiques ALVR" };
            thread.Start();
        }

        static void Loop()
        {
            var buffer = new byte[64 * 1024];
            while (true)
            {
                // Checks every 2 s for a vrserver process and does not connect until one exists.
                if (Process.GetProcessesByName("vrserver").Length == 0) { Thread.Sleep(2000); continue; }
                try
                {
                    using (var ws = new ClientWebSocket())
                    {
                        ws.Options.SetRequestHeader("X-ALVR", "true");
                        // Waits at most 5 s for the connection; a socket that is not open after
                        // that is retried 3 s later.
                        ws.ConnectAsync(new Uri("ws://127.0.0.1:" + Port + "/api/events"), CancellationToken.None).Wait(5000);
                        if (ws.State != WebSocketState.Open) { Thread.Sleep(3000); continue; }
                        var message = new MemoryStream();
                        while (ws.State == WebSocketState.Open)
                        {
                            var receive = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            // No data within 15 s drops the connection and starts a fresh one.
                            if (!receive.Wait(15000)) break;
                            var result = receive.Result;
                            if (result.MessageType == WebSocketMessageType.Close) break;
                            // Chunks of up to 64 KiB are appended until EndOfMessage, so messages
                            // larger than the buffer are rebuilt whole.
                            message.Write(buffer, 0, result.Count);
                            if (!result.EndOfMessage) continue;
                            // Decodes straight from the stream's internal buffer up to Length,
                            // then SetLength(0) reuses the stream for the next message.
                            string json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                            message.SetLength(0);
                            // A quick text check means only messages mentioning StatisticsSummary
                            // reach the JSON parser.
                            if (json.Contains("\"StatisticsSummary\"")) Parse(json);
                        }
                    }
                }
                catch { }
                // Any disconnect, close or exception ends in a 3 s pause before the process check
                // and reconnect.
                Thread.Sleep(3000);
            }
        }

        static void Parse(string json)
        {
            try
            {
                var envelope = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object o;
                // Expects the shape {"event_type": {"data": {...}}}; any other shape leaves the
                // previous snapshot unchanged.
                var evt = envelope != null && envelope.TryGetValue("event_type", out o) ? o as Dictionary<string, object> : null;
                var data = evt != null && evt.TryGetValue("data", out o) ? o as Dictionary<string, object> : null;
                if (data == null) return;
                // Missing or null keys become 0; numbers are converted with the invariant culture
                // so the system locale cannot change the decimal separator.
                Func<string, float> num = key => data.TryGetValue(key, out o) && o != null ? Convert.ToSingle(o, CultureInfo.InvariantCulture) : 0f;
                latest = new AlvrStats {
                    ClientFps = num("client_fps"), ServerFps = num("server_fps"),
                    LatencyMs = num("total_latency_ms"), NetworkMs = num("network_latency_ms"),
                    EncodeMs = num("encode_latency_ms"), DecodeMs = num("decode_latency_ms"),
                    Mbps = num("video_mbits_per_sec"), LostPerSec = (int)num("packets_lost_per_sec"),
                    Time = DateTime.UtcNow,
                };
            }
            catch { }
        }

        /// <summary>Returns an error message, or null on success.</summary>
        public static string Request(string name)
        {
            try
            {
                // Returns null on 200, "réponse N" for other success codes, and the exception
                // message otherwise, since GetResponse throws on HTTP error statuses and timeouts.
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/api/dashboard-request");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers["X-ALVR"] = "true";
                req.Timeout = 5000;
                // The command is sent as a bare JSON string, so "RequestSleep" becomes the body
                // "RequestSleep" in double quotes.
                byte[] body = Encoding.UTF8.GetBytes("\"" + name + "\"");
                using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return resp.StatusCode == HttpStatusCode.OK ? null : "réponse " + (int)resp.StatusCode;
            }
            catch (Exception e) { return e.Message; }
        }
    }
}

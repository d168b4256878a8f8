/*
 * Stand-in for SteamVR's overlay interface (CVROverlay), part of the Valve.VR stand-in (see
 * OpenVR.cs). Overlays are kept by key in memory for the session; what the headset would show lives
 * in $LUNAQUEST_STANDIN/vr/overlays: <key>.png is the last image uploaded (a dashboard overlay's
 * thumbnail is <key>.thumb.png) and <key>.txt its state, rewritten on every change, one
 * "name=value" a line: name, kind (overlay, dashboard, thumbnail), shown, width, curvature, input,
 * flags, transform ("absolute <origin> m0 … m11", "device <index> m0 … m11" or "none"),
 * mousescale ("<w> <h>" or "none"), and a last line "destroyed" once it is destroyed. Files are
 * never deleted. A dashboard overlay is shown while the dashboard has its tab open ("dashboard tab"
 * until "dashboard close" in the events file). Mouse and scroll lines reach an overlay only while
 * it is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Valve.VR
{
    public enum EVROverlayError { None, UnknownOverlay, KeyInUse, InvalidParameter }
    public enum VROverlayInputMethod { None, Mouse }
    public enum VROverlayFlags { MakeOverlaysInteractiveIfVisible, SendVRDiscreteScrollEvents }

    public class CVROverlay
    {
        class Panel
        {
            public string Key, Name, Kind;
            public string Input = "none", Transform = "none", MouseScale = "none";
            public bool Shown, Destroyed;
            public float Width = 1, Curvature;
            public ulong Thumbnail;
            public readonly SortedSet<string> Flags = new SortedSet<string>();
            public readonly Queue<VREvent_t> Events = new Queue<VREvent_t>();
            /// <summary>Last text written to the .txt file and last RGBA image saved, to skip unchanged writes.</summary>
            public string Written;
            public byte[] Pixels;
        }

        /// <summary>Static so that handles from an ended session are never given again.</summary>
        static ulong lastHandle = 0x1000;
        readonly Dictionary<ulong, Panel> panels = new Dictionary<ulong, Panel>();

        static string Dir { get { return VrWorld.PathOf("overlays"); } }

        public EVROverlayError FindOverlay(string key, ref ulong handle)
        {
            handle = panels.FirstOrDefault(kv => kv.Value.Key == key).Key;
            return handle == 0 ? EVROverlayError.UnknownOverlay : EVROverlayError.None;
        }

        public EVROverlayError CreateOverlay(string key, string name, ref ulong handle)
        {
            ulong found = 0;
            if (FindOverlay(key, ref found) == EVROverlayError.None) return EVROverlayError.KeyInUse;
            handle = Add(key, name, "overlay");
            return EVROverlayError.None;
        }

        public EVROverlayError CreateDashboardOverlay(string key, string name, ref ulong main, ref ulong thumbnail)
        {
            ulong found = 0;
            if (FindOverlay(key, ref found) == EVROverlayError.None) return EVROverlayError.KeyInUse;
            main = Add(key, name, "dashboard");
            thumbnail = Add(key + ".thumb", name, "thumbnail");
            panels[main].Thumbnail = thumbnail;
            return EVROverlayError.None;
        }

        ulong Add(string key, string name, string kind)
        {
            var p = new Panel { Key = key, Name = name, Kind = kind };
            panels[++lastHandle] = p;
            Save(p);
            return lastHandle;
        }

        /// <summary>Destroying a dashboard overlay destroys its thumbnail too.</summary>
        public EVROverlayError DestroyOverlay(ulong handle)
        {
            Panel p;
            if (!panels.TryGetValue(handle, out p)) return EVROverlayError.UnknownOverlay;
            panels.Remove(handle);
            p.Shown = false;
            p.Destroyed = true;
            Save(p);
            if (p.Thumbnail != 0) DestroyOverlay(p.Thumbnail);
            return EVROverlayError.None;
        }

        internal void DestroyAll()
        {
            foreach (ulong handle in panels.Keys.ToList()) DestroyOverlay(handle);
        }

        EVROverlayError Change(ulong handle, Action<Panel> change)
        {
            Panel p;
            if (!panels.TryGetValue(handle, out p)) return EVROverlayError.UnknownOverlay;
            change(p);
            Save(p);
            return EVROverlayError.None;
        }

        public EVROverlayError ShowOverlay(ulong handle) { return Change(handle, p => p.Shown = true); }
        public EVROverlayError HideOverlay(ulong handle) { return Change(handle, p => { p.Shown = false; p.Events.Clear(); }); }

        public bool IsOverlayVisible(ulong handle)
        {
            VrWorld.ReadEvents();
            Panel p;
            return panels.TryGetValue(handle, out p) && p.Shown;
        }

        public EVROverlayError SetOverlayWidthInMeters(ulong handle, float meters) { return Change(handle, p => p.Width = meters); }
        public EVROverlayError SetOverlayCurvature(ulong handle, float curvature) { return Change(handle, p => p.Curvature = curvature); }
        public EVROverlayError SetOverlayInputMethod(ulong handle, VROverlayInputMethod method) { return Change(handle, p => p.Input = method.ToString().ToLowerInvariant()); }

        public EVROverlayError SetOverlayFlag(ulong handle, VROverlayFlags flag, bool on)
        {
            return Change(handle, p => { if (on) p.Flags.Add(flag.ToString()); else p.Flags.Remove(flag.ToString()); });
        }

        public EVROverlayError SetOverlayMouseScale(ulong handle, ref HmdVector2_t scale)
        {
            string text = F(scale.v0) + " " + F(scale.v1);
            return Change(handle, p => p.MouseScale = text);
        }

        public EVROverlayError SetOverlayTransformAbsolute(ulong handle, ETrackingUniverseOrigin origin, ref HmdMatrix34_t m)
        {
            string text = "absolute " + origin + " " + Matrix(m);
            return Change(handle, p => p.Transform = text);
        }

        public EVROverlayError SetOverlayTransformTrackedDeviceRelative(ulong handle, uint device, ref HmdMatrix34_t m)
        {
            string text = "device " + device + " " + Matrix(m);
            return Change(handle, p => p.Transform = text);
        }

        /// <summary>Saves the RGBA image as &lt;key&gt;.png, unless it is the same as the last one.</summary>
        public EVROverlayError SetOverlayRaw(ulong handle, IntPtr rgba, uint width, uint height, uint depth)
        {
            Panel p;
            if (!panels.TryGetValue(handle, out p)) return EVROverlayError.UnknownOverlay;
            if (depth != 4 || width == 0 || height == 0) return EVROverlayError.InvalidParameter;
            var bytes = new byte[width * height * 4];
            Marshal.Copy(rgba, bytes, 0, bytes.Length);
            if (Same(p.Pixels, bytes)) return EVROverlayError.None;
            p.Pixels = bytes;
            var bgra = (byte[])bytes.Clone();
            for (int i = 0; i < bgra.Length; i += 4)
            {
                bgra[i] = bytes[i + 2];
                bgra[i + 2] = bytes[i];
            }
            using (var bmp = new Bitmap((int)width, (int)height, PixelFormat.Format32bppArgb))
            {
                var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);   // 32 bpp rows have no padding
                bmp.UnlockBits(data);
                Publish(p.Key + ".png", tmp => bmp.Save(tmp, ImageFormat.Png));
            }
            return EVROverlayError.None;
        }

        public bool PollNextOverlayEvent(ulong handle, ref VREvent_t ev, uint size)
        {
            VrWorld.ReadEvents();
            Panel p;
            if (!panels.TryGetValue(handle, out p) || p.Events.Count == 0) return false;
            ev = p.Events.Dequeue();
            return true;
        }

        /// <summary>Queues a mouse or scroll event for the overlay with that key, if it is shown.</summary>
        internal void Queue(string key, VREvent_t ev)
        {
            foreach (var p in panels.Values)
                if (p.Key == key && p.Shown) p.Events.Enqueue(ev);
        }

        /// <summary>The dashboard's tab for our dashboard overlays opens or closes.</summary>
        internal void ShowDashboard(bool shown)
        {
            foreach (var p in panels.Values.Where(p => p.Kind == "dashboard").ToList())
            {
                p.Shown = shown;
                if (!shown) p.Events.Clear();
                Save(p);
            }
        }

        static void Save(Panel p)
        {
            string text = "name=" + p.Name + "\nkind=" + p.Kind + "\nshown=" + (p.Shown ? "true" : "false")
                + "\nwidth=" + F(p.Width) + "\ncurvature=" + F(p.Curvature) + "\ninput=" + p.Input
                + "\nflags=" + string.Join(",", p.Flags) + "\ntransform=" + p.Transform
                + "\nmousescale=" + p.MouseScale + "\n" + (p.Destroyed ? "destroyed\n" : "");
            if (text == p.Written) return;
            p.Written = text;
            Publish(p.Key + ".txt", tmp => File.WriteAllText(tmp, text));
        }

        /// <summary>Writes a file under a temporary name and then renames it, so a reader never sees half of it.</summary>
        static void Publish(string name, Action<string> write)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name), tmp = path + ".tmp";
            write(tmp);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        static bool Same(byte[] a, byte[] b)
        {
            if (a == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        static string Matrix(HmdMatrix34_t m)
        {
            return string.Join(" ", new[] { m.m0, m.m1, m.m2, m.m3, m.m4, m.m5, m.m6, m.m7, m.m8, m.m9, m.m10, m.m11 }.Select(F));
        }
    }
}

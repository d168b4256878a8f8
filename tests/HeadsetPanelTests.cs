/*
 * The PC screen panel, the perf HUD and the battery alerts in the headset, and the
 * rules they rest on (double press and flick windows, toggle debounce, pointer mapping, re-arming).
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LunaQuest;
using Xunit;

public class HeadsetPanelTests
{
    /// <summary>
    /// Device entries are JSON objects joined into the array that Devices writes; the left
    /// controller's battery of 0.14 is what the alert test expects to read back as 14 %.
    /// </summary>
    const string Hmd = "{\"class\":\"HMD\",\"serial\":\"HMD1\"}";
    const string Left = "{\"class\":\"Controller\",\"serial\":\"LEFT1\",\"role\":\"LeftHand\",\"battery\":0.14}";

    /// <summary>
    /// Each overlay named by key is read back from two files under the state folder: key.txt for
    /// its status and key.png for its last frame.
    /// </summary>
    static string Ov(string key) => Path.Combine(H.State, "vr", "overlays", key);
    /// <summary>
    /// A missing or locked status file reads as an empty string, so Contains checks on it return
    /// false instead of throwing.
    /// </summary>
    static string Txt(string key) { try { return File.ReadAllText(Ov(key) + ".txt"); } catch (IOException) { return ""; } }
    /// <summary>
    /// The bytes are copied into a MemoryStream first, so the returned bitmap holds no lock on the
    /// png file.
    /// </summary>
    static Bitmap Png(string key) => new Bitmap(new MemoryStream(File.ReadAllBytes(Ov(key) + ".png")));

    static void Devices(params string[] devices) => File.WriteAllText(Path.Combine(H.State, "vr", "devices.json"), "[" + string.Join(",", devices) + "]");

    /// <summary>Devices, SteamVR started, the window open, and the viewer's session open.</summary>
    static MainForm Session(params string[] devices)
    {
        Devices(devices);
        // Runs the file at bin/steam:/rungameid/250820 under the state folder directly, without
        // the shell, and waits for it to exit before the window opens.
        Process.Start(new ProcessStartInfo(Path.Combine(H.State, "bin", "steam:", "rungameid", "250820")) { UseShellExecute = false }).WaitForExit();
        var f = H.Open();
        // The session counts as open once DesktopViewer.Devices is set; 40 s covers the startup.
        H.Until(() => DesktopViewer.Devices != null, 40000, "session");
        return f;
    }

    static void Close(MainForm f) { f.Close(); f.Dispose(); }

    /// <summary>
    /// Calls a private static DesktopViewer method by name with one argument, so a test can compare
    /// an overlay frame against the renderer's own output.
    /// </summary>
    static object Render(string name, object arg) => typeof(DesktopViewer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { arg });

    /// <summary>Share of sampled pixels that are the same in both images.</summary>
    static double Same(Bitmap a, Bitmap b)
    {
        // Samples every 7th pixel on each axis of a, so b must be at least as large. Example: a
        // 14×14 image samples (0,0), (7,0), (0,7) and (7,7), so all = 4 and one mismatch gives
        // 0.75.
        int same = 0, all = 0;
        for (int y = 0; y < a.Height; y += 7)
            for (int x = 0; x < a.Width; x += 7, all++)
                if (a.GetPixel(x, y) == b.GetPixel(x, y)) same++;
        return (double)same / all;
    }

    [Fact]
    public void ScreenPanelShownByDoubleMenuFollowsTheMouseAndGoesWithTheOption()
    {
        H.Reset();
        var f = Session(Hmd, Left);
        try
        {
            // Turning the option on must create the panel hidden, before any press.
            H.Get<ToggleSwitch>(f, "tglDesktop").Checked = true;
            H.Until(() => Txt("lunaquest.desktop").Contains("shown=false"), 5000, "panel");
            Cursor.Position = new Point(20, 20);
            // Two menu presses in a row make the double press that shows the panel.
            H.Event("menu left"); H.Event("menu left");
            H.Until(() => Txt("lunaquest.desktop").Contains("shown=true"), 5000, "shown");
            Rectangle b = Screen.PrimaryScreen.Bounds;
            using (var png = Png("lunaquest.desktop"))
            using (var live = new Bitmap(b.Width, b.Height))
            {
                // The live capture is taken after the panel frame, so the threshold lets up to a
                // tenth of the sampled pixels differ.
                using (var g = Graphics.FromImage(live)) g.CopyFromScreen(0, 0, 0, 0, b.Size);
                Assert.True(Same(png, live) > 0.9);
                // The cursor was placed at (20, 20); the panel frame must be white at (23, 32),
                // just below and right of it.
                Assert.Equal(Color.White.ToArgb(), png.GetPixel(23, 32).ToArgb());
            }

            var nav = H.Get<NavButton[]>(f, "nav")[1];
            var p = nav.PointToScreen(new Point(nav.Width / 2, nav.Height / 2));
            // Panel coordinates count y up from the bottom edge, so screen point p becomes (p.X,
            // height − p.Y); the frame here is screen-sized, so no scaling applies.
            string at = p.X + " " + (b.Height - p.Y);
            H.Event("mouse move lunaquest.desktop " + at);
            H.Until(() => Cursor.Position == p, 5000, "pointer");
            H.Event("mouse down lunaquest.desktop left " + at); H.Event("mouse up lunaquest.desktop left " + at);
            // A down and up at the centre of the second sidebar button must move the real cursor
            // there and open page 1.
            H.Until(() => H.Get<int>(f, "page") == 1, 5000, "click");

            H.Event("dashboard tab");
            // Opening the dashboard tab produces a second overlay whose frame has the full screen
            // size.
            H.Until(() => File.Exists(Ov("lunaquest.desktop.dashboard") + ".png"), 5000, "dashboard");
            using (var png = Png("lunaquest.desktop.dashboard")) Assert.Equal(b.Size, png.Size);
            H.Event("dashboard close");

            H.Event("menu left"); H.Event("menu left");
            H.Until(() => Txt("lunaquest.desktop").Contains("shown=false"), 5000, "hidden");
            H.Get<ToggleSwitch>(f, "tglDesktop").Checked = false;
            // Switching the option off must destroy both the panel and its dashboard overlay.
            H.Until(() => Txt("lunaquest.desktop").Contains("destroyed") && Txt("lunaquest.desktop.dashboard").Contains("destroyed"), 5000, "destroyed");
        }
        finally { Close(f); }
    }

    [Fact]
    public void BothSticksShowAlvrStatisticsInTheHeadsetThenHideThem()
    {
        H.Reset();
        H.Plugged(); H.MakeSession();
        Devices(Hmd, Left);
        var f = H.Open();
        try
        {
            H.Click(H.Get<Control>(f, "btnConnect"));
            // The HUD needs both the device list and a first ALVR statistics sample.
            H.Until(() => DesktopViewer.Devices != null && AlvrLink.Latest != null, 40000, "stats");
            H.Event("sticks down");
            H.Until(() => Txt("lunaquest.perf").Contains("shown=true"), 5000, "hud");
            // The HUD frame must match, at every sampled point, what RenderPerf draws for the
            // latest statistics.
            H.Until(() => { using (var png = Png("lunaquest.perf")) using (var want = (Bitmap)Render("RenderPerf", AlvrLink.Latest)) return Same(png, want) == 1; }, 5000, "figures");
            // Spaces the second both-sticks press 700 ms after the first before expecting it to
            // hide the HUD.
            H.Pump(700);
            H.Event("sticks up"); H.Event("sticks down");
            H.Until(() => Txt("lunaquest.perf").Contains("shown=false"), 5000, "hud hidden");
        }
        finally { Close(f); }
    }

    [Fact]
    public void LowControllerBatteryAlertsOnceInLogTrayAndHeadset()
    {
        H.Reset();
        // Besides the left controller at 14 %, a tracking reference and an ALVR tracker sit at 5
        // %; only the controller's line may appear in the log.
        var f = Session(Hmd, Left,
            "{\"class\":\"TrackingReference\",\"serial\":\"LHB-1\",\"battery\":0.05}",
            "{\"class\":\"GenericTracker\",\"serial\":\"V1\",\"system\":\"ALVR\",\"type\":\"ALVR/left_foot\",\"battery\":0.05}");
        try
        {
            int balloons = 0;
            H.Get<NotifyIcon>(f, "tray").BalloonTipShown += delegate { balloons++; };
            // 0.14 is written as 14, with a no-break space before the percent sign.
            const string alert = "Manette gauche : batterie faible (14\u00A0%).";
            H.WaitLog(f, alert, 15000);
            H.Until(() => Txt("lunaquest.alert").Contains("shown=true"), 5000, "alert panel");
            using (var png = Png("lunaquest.alert")) using (var want = (Bitmap)Render("RenderAlert", alert))
                Assert.Equal(1, Same(png, want));
            // The alert panel hides on its own within 9 s.
            H.Until(() => Txt("lunaquest.alert").Contains("shown=false"), 9000, "alert hidden");
            // Going past 20 stats ticks lets a later battery check run while the level is still
            // low; it must not alert again, leaving one log line and one tray balloon.
            H.Until(() => H.Get<int>(f, "statsTicks") > 20, 15000, "next check");
            Assert.Single(H.Log(f).Split('\n'), l => l.Contains("batterie faible"));
            Assert.Equal(1, balloons);
        }
        finally { Close(f); }
    }

    /// <summary>
    /// Sets a private DateTime field of o to ms milliseconds before now, so timing windows can be
    /// tested without waiting.
    /// </summary>
    static void Ago(object o, string field, int ms) => o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, DateTime.UtcNow.AddMilliseconds(-ms));

    [Fact]
    public void DoublePressAndFlickWindowsAndToggleDebounce()
    {
        H.Reset();
        var f = Session(Hmd, Left);
        try
        {
            var v = H.Get<DesktopViewer>(f, "desktopViewer");
            H.Get<ToggleSwitch>(f, "tglDesktop").Checked = true;
            // A nonzero overlay handle means the panel exists.
            H.Until(() => H.Get<ulong>(v, "overlay") != 0, 5000, "panel");
            Func<string, DateTime> at = name => H.Get<DateTime>(v, name);
            // Second menu press 200 ms after the first: shown; 600 ms after: nothing.
            foreach (var (ms, shown) in new[] { (200, true), (600, true) })
            {
                // Putting lastToggle 400 ms back lets each case toggle; lastMenuPress ms back acts
                // as the first press. Trace: 200 ms shows the panel, then 600 ms does nothing, so
                // visible stays true.
                Ago(v, "lastToggle", 400); Ago(v, "lastMenuPress", ms);
                DateTime before = at("lastMenuPress");
                H.Event("menu left");
                // A changed lastMenuPress shows the press was handled before visible is read.
                H.Until(() => at("lastMenuPress") != before, 5000, "press");
                Assert.Equal(shown, H.Get<bool>(v, "visible"));
            }
            // A double press and a flick in the same pass toggle once.
            Ago(v, "lastToggle", 400); Ago(v, "lastMenuPress", 5000); Ago(v, "dashboardOpened", 5000);
            // All four events go in one batch; the double press and the quick open and close would
            // each toggle, but together visible only goes from true to false.
            H.Event("menu left\nmenu left\ndashboard open\ndashboard close");
            // dashboardOpened returns to DateTime.MinValue when the dashboard closes.
            H.Until(() => at("dashboardOpened") == DateTime.MinValue, 5000, "batch");
            Assert.False(H.Get<bool>(v, "visible"));
            // Dashboard closed 300 ms after opening: shown; 1500 ms after: nothing.
            foreach (var ms in new[] { 300, 1500 })
            {
                Ago(v, "lastToggle", 400);
                H.Event("dashboard open");
                H.Until(() => at("dashboardOpened") != DateTime.MinValue, 5000, "open");
                // Backdating dashboardOpened after the open sets how long the dashboard stayed
                // open: at 300 ms the flick shows the panel the batch hid, at 1500 ms nothing
                // toggles and visible stays true.
                Ago(v, "dashboardOpened", ms);
                H.Event("dashboard close");
                H.Until(() => at("dashboardOpened") == DateTime.MinValue, 5000, "close");
                Assert.True(H.Get<bool>(v, "visible"));
            }
        }
        finally { Close(f); }
    }

    [Fact]
    public void PanelPointsMapToTheScreenScaledAndClamped()
    {
        Rectangle b = Screen.PrimaryScreen.Bounds;
        // Built outside any window; only the frame size matters for the mapping.
        var v = new DesktopViewer(H.AppDir, delegate { });
        // A half-size frame makes panel coordinates scale by 2 into screen coordinates.
        typeof(DesktopViewer).GetField("frame", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(v, new Bitmap(b.Width / 2, b.Height / 2));
        // Frame is h/2 tall with y counted from the bottom: (100, h/2−50) gives x 200 and y 50·2 =
        // 100; (w/2, 0) gives w and h, clamped to (w−1, h−1); (−50, h) gives −100 and −h, both
        // clamped to 0.
        foreach (var (x, y, want) in new[] { (100f, b.Height / 2 - 50f, new Point(200, 100)), (b.Width / 2f, 0f, new Point(b.Width - 1, b.Height - 1)), (-50f, b.Height * 1f, Point.Empty) })
        {
            H.Call(v, "MoveCursor", x, y);
            H.Until(() => Cursor.Position == want, 3000, "pointer " + want);
        }
    }

    [Fact]
    public void BatteryAlertRearmsOnlyAtTwentyFivePercentOrCharging()
    {
        H.Reset();
        // Writes an empty JSON object to the vrpath file before opening; this test drives
        // StatsTick itself.
        File.WriteAllText(H.Vrpath, "{}");
        var f = H.Open();
        try
        {
            int alerts = 0;
            // Trace as (level, charging, alert): 14 % alerts; 14 %, 20 % and 14 % again stay
            // quiet; 25 % re-arms without alerting; 15 % alerts; 10 % while charging re-arms
            // quietly; 16 % is above the alert level; 12 % alerts, three alerts in all.
            foreach (var (level, charging, alert) in new[] { (0.14f, false, true), (0.14f, false, false), (0.20f, false, false), (0.14f, false, false),
                (0.25f, false, false), (0.15f, false, true), (0.10f, true, false), (0.16f, false, false), (0.12f, false, true) })
            {
                // Sets the private counter statsTicks to 9 before each call; the battery check of
                // StatsTick in these steps relies on that value.
                typeof(MainForm).GetField("statsTicks", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, 9);
                DesktopViewer.Devices = new[] { new VrDevice { Class = Valve.VR.ETrackedDeviceClass.Controller, Serial = "L", Connected = true, Battery = level, Charging = charging } };
                H.Call(f, "StatsTick");
                if (alert) alerts++;
                // After each step the count of log lines holding the alert text must equal the
                // running expected total.
                Assert.Equal(alerts, H.Log(f).Split('\n').Count(l => l.Contains("batterie faible")));
            }
        }
        finally { DesktopViewer.Devices = null; Close(f); }
    }
}

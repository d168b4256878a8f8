/*
 * Runs one background thread that finds the SteamVR runtime, waits for a headset, opens an OpenVR
 * overlay session and then loops every 15 to 33 ms until it is stopped or told to quit. Each pass
 * drains system events (quit, dashboard flicks, double presses of the left menu button), and
 * creates or destroys the desktop overlays to match ScreenEnabled. It then samples tracked devices
 * into the static Devices array, checks the two-stick shortcut, refreshes the perf and alert HUDs,
 * replays overlay mouse events onto the Windows cursor, and captures and uploads the primary
 * screen when a view is open. Public flags and Flash are written by other threads and only read by
 * the loop, and every OpenVR call happens on the loop thread. When a session ends, all handles are
 * zeroed so the next session creates them again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Valve.VR;

namespace LunaQuest
{
    // Capture de l'écran principal affichée dans le casque par un panneau OpenVR et dans le dashboard.
    // Un double appui sur le bouton menu gauche montre ou masque le panneau.
    // Les ordres de souris du casque sont appliqués au curseur Windows.
    internal class DesktopViewer
    {
        /// <summary>
        /// CreateOverlays looks this key up with FindOverlay before creating, so a panel already
        /// registered under it is reused.
        /// </summary>
        const string OverlayKey = "lunaquest.desktop";
        const string DashboardKey = "lunaquest.desktop.dashboard";
        /// <summary>
        /// Captures wider than this are scaled down; e.g. a 3840×2160 screen becomes 2560×1440 in
        /// Capture.
        /// </summary>
        const int MaxWidth = 2560;
        const float WidthMeters = 2.6f;
        /// <summary>
        /// Distance ahead of the headset used by PlaceInFront.
        /// </summary>
        const float DistanceMeters = 1.40f;
        const float Curvature = 0.15f;
        /// <summary>
        /// Two left-menu presses closer together than this toggle the panel.
        /// </summary>
        const int DoublePressMs = 450;
        /// <summary>
        /// Flags passed to mouse_event; Wheel takes its amount in the data argument, 120 per notch.
        /// </summary>
        const uint LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010,
                   MiddleDown = 0x0020, MiddleUp = 0x0040, Wheel = 0x0800;
        /// <summary>
        /// Opening and then closing the dashboard within this time toggles the floating panel.
        /// </summary>
        const int DashboardFlickMs = 900;
        const string PerfKey = "lunaquest.perf";
        const string AlertKey = "lunaquest.alert";

        // Manifeste d'actions SteamVR : un clic sur chaque joystick.
        const string ActionManifest =
            "{\n" +
            "  \"default_bindings\": [ { \"controller_type\": \"oculus_touch\", \"binding_url\": \"bindings_oculus_touch.json\" } ],\n" +
            "  \"actions\": [\n" +
            "    { \"name\": \"/actions/lunaquest/in/left_stick\", \"type\": \"boolean\", \"requirement\": \"optional\" },\n" +
            "    { \"name\": \"/actions/lunaquest/in/right_stick\", \"type\": \"boolean\", \"requirement\": \"optional\" }\n" +
            "  ],\n" +
            "  \"action_sets\": [ { \"name\": \"/actions/lunaquest\", \"usage\": \"leftright\" } ],\n" +
            "  \"localization\": [ { \"language_tag\": \"fr_FR\", \"/actions/lunaquest\": \"LunaQuest\",\n" +
            "    \"/actions/lunaquest/in/left_stick\": \"Joystick gauche (perfs)\", \"/actions/lunaquest/in/right_stick\": \"Joystick droit (perfs)\" } ]\n" +
            "}";

        /// <summary>
        /// Maps a click of each joystick to the two boolean actions; SteamVR loads it through the
        /// manifest's binding_url.
        /// </summary>
        const string TouchBindings =
            "{\n" +
            "  \"controller_type\": \"oculus_touch\",\n" +
            "  \"bindings\": { \"/actions/lunaquest\": { \"sources\": [\n" +
            "    { \"path\": \"/user/hand/left/input/joystick\", \"mode\": \"button\", \"inputs\": { \"click\": { \"output\": \"/actions/lunaquest/in/left_stick\" } } },\n" +
            "    { \"path\": \"/user/hand/right/input/joystick\", \"mode\": \"button\", \"inputs\": { \"click\": { \"output\": \"/actions/lunaquest/in/right_stick\" } } }\n" +
            "  ] } }\n" +
            "}";

        readonly string appDir;
        readonly Action<string> log;
        Thread thread;
        /// <summary>
        /// Read by the loop on its own thread and cleared by Stop from another, hence volatile.
        /// </summary>
        volatile bool running;

        /// <summary>
        /// Read on every pass: turning it off mid-session makes RunSession destroy both desktop
        /// overlays, and turning it on makes it create them.
        /// </summary>
        public volatile bool ScreenEnabled;   // panneau et dashboard, utilisés ensemble
        /// <summary>
        /// When set, devices are sampled every 30 ms and the loop targets 15 ms per pass instead of
        /// 30 to 33.
        /// </summary>
        public volatile bool MonitorEnabled;  // relevé rapide des capteurs
        /// <summary>
        /// Replaced by a whole new array after each sample and set to null whenever no session is
        /// open, so readers should copy the reference once and test it for null.
        /// </summary>
        public static volatile VrDevice[] Devices;   // périphériques suivis, renseigné par le thread

        volatile string pendingAlert;   // texte affiché sur un panneau dédié, sans masquer le bureau
        /// <summary>
        /// Only stores the text; the loop shows it on its next pass, so a second call before then
        /// replaces the first.
        /// </summary>
        public void Flash(string text) { pendingAlert = text; }

        // DLL natives : chargement d'OpenVR, déplacement et clics du curseur
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string path);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);

        /// <summary>
        /// A handle of 0 means not created; code tests for 0 before use, and session cleanup resets
        /// these to 0.
        /// </summary>
        ulong overlay, dashboard, thumbnail;
        /// <summary>
        /// Shown state of the floating panel as set by Toggle; the dashboard's visibility is asked
        /// from OpenVR on each pass instead.
        /// </summary>
        bool visible;
        Bitmap frame;
        /// <summary>
        /// Reused RGBA staging buffer for Upload, grown only when a bigger image arrives.
        /// </summary>
        byte[] pixels;
        DateTime lastSample = DateTime.MinValue;
        DateTime lastToggle = DateTime.MinValue;
        DateTime lastMenuPress = DateTime.MinValue;
        /// <summary>
        /// Time of the last DashboardActivated event, or MinValue when none is pending.
        /// </summary>
        DateTime dashboardOpened = DateTime.MinValue;

        // Panneaux du casque : perfs et alertes.
        ulong perf;
        ulong alert;
        bool perfVisible;
        DateTime perfDrawn = DateTime.MinValue;
        DateTime alertUntil = DateTime.MinValue;

        // Raccourci des deux joysticks enfoncés.
        ulong actionSet;
        ulong actLeftStick;
        ulong actRightStick;
        bool inputReady;
        bool inputWarned;
        /// <summary>
        /// Last seen click state of each stick, kept to detect a fresh press between passes.
        /// </summary>
        bool leftStickDown;
        bool rightStickDown;
        DateTime lastCombo = DateTime.MinValue;

        public DesktopViewer(string appDir, Action<string> log)
        {
            this.appDir = appDir;
            this.log = log;
        }

        public bool IsRunning { get { return running; } }

        public void Start()
        {
            // A second Start while running does nothing.
            if (running) return;
            running = true;
            // Background thread, so it does not keep the process alive on exit.
            thread = new Thread(Loop) { IsBackground = true, Name = "LunaQuest écran PC" };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            // Waits up to 3 s for the loop to see running as false; joining from the loop thread
            // itself would deadlock, hence the check.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(3000);
            thread = null;
        }

        void Loop()
        {
            // Without openvr_api.dll no OpenVR call can work, so the thread ends and IsRunning
            // turns false.
            if (!LoadOpenVr()) { running = false; return; }
            bool warned = false;
            while (running)
            {
                // SteamVR's server process is checked by name before any OpenVR call; while it is
                // absent the loop idles in 2 s steps and logs the wait once per absence, and only
                // if the screen is enabled.
                if (Process.GetProcessesByName("vrserver").Length == 0)
                {
                    Devices = null;
                    if (!warned && ScreenEnabled)
                    {
                        log("Écran PC : en attente de SteamVR…");
                        warned = true;
                    }
                    Thread.Sleep(2000);
                    continue;
                }
                warned = false;
                // False when SteamVR exits or Stop is called during the wait; the loop then checks
                // again from the top.
                if (!WaitForStableHmd())
                    continue;
                EVRInitError err = EVRInitError.None;
                // Overlay application type: the program draws panels and reads input without
                // rendering the scene.
                OpenVR.Init(ref err, EVRApplicationType.VRApplication_Overlay);
                // An init failure is retried after 3 s.
                if (err != EVRInitError.None) { Thread.Sleep(3000); continue; }
                try
                {
                    SetupInput();
                    // Overlays are created only when the screen is enabled; if creation fails, the
                    // session closes without running.
                    if (!ScreenEnabled || CreateOverlays())
                    {
                        if (ScreenEnabled) log("Écran PC prêt : double appui sur le bouton menu gauche pour l'afficher.");
                        RunSession();
                    }
                }
                catch (Exception e)
                {
                    log("Écran PC : erreur " + e.Message);
                    Thread.Sleep(2000);
                }
                finally
                {
                    // These handles belong to the session being shut down; zeroing them makes
                    // CreateOverlays and EnsureHud create fresh ones in the next session.
                    visible = perfVisible = false;
                    overlay = dashboard = thumbnail = 0;
                    perf = 0;
                    alert = 0;
                    alertUntil = DateTime.MinValue;
                    Devices = null;
                    // Exceptions from Shutdown are swallowed so the outer loop always continues.
                    try { OpenVR.Shutdown(); } catch { }
                }
            }
        }

        /// <summary>
        /// Attend que le casque soit présent plusieurs secondes de suite avant d'ouvrir la session.
        /// </summary>
        bool WaitForStableHmd()
        {
            // Counts consecutive seconds with a headset present; any miss resets it to 0.
            int stable = 0;
            // E.g. with the screen enabled, 10 checks in a row, one second apart, must see the
            // headset, so a headset that drops out once restarts the count.
            int required = ScreenEnabled ? 10 : 4;   // ~10 s avec le panneau, ~4 s sans
            while (running && Process.GetProcessesByName("vrserver").Length > 0)
            {
                stable = Valve.VR.OpenVR.IsHmdPresent() ? stable + 1 : 0;
                if (stable >= required)
                    return true;
                System.Threading.Thread.Sleep(1000);
            }
            return false;
        }

        /// <summary>Charge openvr_api.dll depuis le runtime de SteamVR déclaré dans le vrpath.</summary>
        bool LoadOpenVr()
        {
            try
            {
                // The vrpath file is JSON whose "runtime" entry lists runtime folders.
                string vrpath = Environment.ExpandEnvironmentVariables("%LocalAppData%\\openvr\\openvrpaths.vrpath");
                var cfg = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .DeserializeObject(File.ReadAllText(vrpath)) as Dictionary<string, object>;
                object runtimes;
                // Runtime folders are tried in order; the first whose bin\win64 holds
                // openvr_api.dll is used.
                if (cfg != null && cfg.TryGetValue("runtime", out runtimes) && runtimes is object[])
                {
                    foreach (object runtime in (object[])runtimes)
                    {
                        string dir = Path.Combine(runtime as string ?? "", "bin\\win64");
                        if (File.Exists(Path.Combine(dir, "openvr_api.dll")))
                        {
                            // Adds the folder to the DLL search path so the later P/Invoke into
                            // openvr_api.dll loads from there; this must happen before the first
                            // OpenVR call.
                            SetDllDirectory(dir);
                            return true;
                        }
                    }
                }
            }
            catch { }
            // Reached on a missing file, unreadable JSON or no matching folder.
            log("Écran PC : SteamVR introuvable (openvr_api.dll).");
            return false;
        }

        bool CreateOverlays()
        {
            var ov = OpenVR.Overlay;
            // The overlay interface is null when the session doesn't provide it.
            if (ov == null) return false;
            ov.FindOverlay(OverlayKey, ref overlay);
            if (overlay == 0)
            {
                var err = ov.CreateOverlay(OverlayKey, "LunaQuest – Écran PC", ref overlay);
                if (err != EVROverlayError.None)
                {
                    log("Écran PC : création impossible (" + err + ").");
                    return false;
                }
            }
            // Settings are applied whether the overlay was found or newly created, so a reused
            // overlay gets the current values.
            ov.SetOverlayWidthInMeters(overlay, WidthMeters);
            ov.SetOverlayCurvature(overlay, Curvature);
            // With the mouse input method, SteamVR sends move, button and scroll events in the
            // overlay's mouse-scale coordinates, which Upload sets to the bitmap's pixel size.
            ov.SetOverlayInputMethod(overlay, VROverlayInputMethod.Mouse);
            ov.SetOverlayFlag(overlay, VROverlayFlags.MakeOverlaysInteractiveIfVisible, true);
            ov.SetOverlayFlag(overlay, VROverlayFlags.SendVRDiscreteScrollEvents, true);
            // Starts hidden; Toggle shows it.
            ov.HideOverlay(overlay);

            // Le même flux dans le dashboard ; l'image n'y est copiée que s'il est visible.
            var dashErr = ov.CreateDashboardOverlay(DashboardKey, "Écran PC", ref dashboard, ref thumbnail);
            // A dashboard failure isn't fatal: dashboard stays 0 and only the floating panel is
            // used.
            if (dashErr == EVROverlayError.None)
            {
                ov.SetOverlayWidthInMeters(dashboard, 2.5f);
                ov.SetOverlayInputMethod(dashboard, VROverlayInputMethod.Mouse);
                ov.SetOverlayFlag(dashboard, VROverlayFlags.SendVRDiscreteScrollEvents, true);
                // The 96×96 thumbnail is drawn and uploaded once, at creation.
                using (var thumb = new Bitmap(96, 96))
                {
                    using (var g = Graphics.FromImage(thumb))
                    {
                        Theme.Smooth(g);
                        g.Clear(Theme.NightTop);
                        SpaceArt.Moon(g, new PointF(48, 48), 26f);
                    }
                    Upload(thumbnail, thumb);
                }
            }
            return true;
        }

        void RunSession()
        {
            // One event struct is reused for system events and for PumpMouse's overlay events.
            var ev = new VREvent_t();
            uint evSize = (uint)Marshal.SizeOf(typeof(VREvent_t));
            var sw = new Stopwatch();
            while (running)
            {
                sw.Restart();
                // Événements : fermeture, masquage du dashboard, double appui sur menu gauche
                while (OpenVR.System.PollNextEvent(ref ev, evSize))
                {
                    var type = (EVREventType)ev.eventType;
                    if (type == EVREventType.VREvent_Quit)
                    {
                        // Acknowledge and return; Loop's finally shuts OpenVR down and the outer
                        // loop waits for SteamVR again.
                        OpenVR.System.AcknowledgeQuit_Exiting();
                        return;
                    }
                    if (type == EVREventType.VREvent_DashboardActivated)
                        dashboardOpened = DateTime.UtcNow;
                    if (type == EVREventType.VREvent_DashboardDeactivated)
                    {
                        // A dashboard opened and closed within 900 ms counts as a gesture; e.g.
                        // open at t and close at t+600 ms toggles the panel, while closing at
                        // t+1200 ms does not.
                        if ((DateTime.UtcNow - dashboardOpened).TotalMilliseconds < DashboardFlickMs && ScreenEnabled)
                            Toggle();
                        dashboardOpened = DateTime.MinValue;
                    }
                    if (type == EVREventType.VREvent_ButtonPress &&
                        ev.data.controller.button == (uint)EVRButtonId.k_EButton_ApplicationMenu &&
                        ev.trackedDeviceIndex == OpenVR.System.GetTrackedDeviceIndexForControllerRole(
                            ETrackedControllerRole.LeftHand))
                    {
                        DateTime now = DateTime.UtcNow;
                        if ((now - lastMenuPress).TotalMilliseconds < DoublePressMs)
                        {
                            if (ScreenEnabled) Toggle();
                            // Reset after a double press, so a third quick press starts a new pair
                            // instead of toggling again.
                            lastMenuPress = DateTime.MinValue;
                        }
                        else lastMenuPress = now;
                    }
                }

                // Screen turned on mid-session: the overlays are created here, and if that fails
                // the flag is cleared so creation isn't retried on every pass.
                if (ScreenEnabled && overlay == 0 && !CreateOverlays())
                    ScreenEnabled = false;
                // Screen turned off: both desktop overlays are destroyed; the perf and alert HUDs
                // are left as they are.
                if (!ScreenEnabled && overlay != 0)
                {
                    OpenVR.Overlay.DestroyOverlay(overlay);
                    if (dashboard != 0) OpenVR.Overlay.DestroyOverlay(dashboard);
                    overlay = dashboard = thumbnail = 0;
                    visible = false;
                }

                // Statistiques des périphériques (toutes les 3 s, toutes les ~30 ms en surveillance)
                double sinceSample = (DateTime.UtcNow - lastSample).TotalMilliseconds;
                // E.g. with monitoring off and the last sample taken 2.9 s ago nothing happens;
                // once 3 s have passed, SampleDevices runs.
                if ((MonitorEnabled && sinceSample >= 30) || sinceSample >= 3000)
                {
                    lastSample = DateTime.UtcNow;
                    SampleDevices();
                }
                PollSticks();
                UpdateHud();

                // Overlay mouse events are drained only for views that are shown.
                if (visible)
                    PumpMouse(overlay, ref ev, evSize);
                // Dashboard visibility is asked from OpenVR, since the user opens the dashboard
                // outside this code.
                bool dashVisible = dashboard != 0 && OpenVR.Overlay.IsOverlayVisible(dashboard);
                if (dashVisible)
                    PumpMouse(dashboard, ref ev, evSize);

                // La capture se fait seulement si un affichage au moins est ouvert.
                if (visible || dashVisible)
                {
                    // One capture feeds both views.
                    Capture();
                    if (visible)
                        Upload(overlay, frame);
                    if (dashVisible)
                        Upload(dashboard, frame);
                }

                // Cadence : ~15 ms en surveillance, sinon ~30 ms.
                int wait = (MonitorEnabled ? 15 : (visible || dashVisible ? 33 : 30)) - (int)sw.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep(wait);
            }
            // Hides the panel so it doesn't linger after the loop ends.
            if (overlay != 0) OpenVR.Overlay.HideOverlay(overlay);
        }

        /// <summary>Déclare les actions SteamVR du raccourci des joysticks.</summary>
        void SetupInput()
        {
            // Cleared first, so a failed setup leaves the shortcut off.
            inputReady = false;
            try
            {
                // Both files are rewritten each session under the application data folder, since
                // SteamVR reads the manifest and its bindings from disk.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LunaQuest", "input");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "actions.json"), ActionManifest);
                File.WriteAllText(Path.Combine(dir, "bindings_oculus_touch.json"), TouchBindings);
                var input = OpenVR.Input;
                if (input != null && input.SetActionManifestPath(Path.Combine(dir, "actions.json")) == EVRInputError.None)
                {
                    input.GetActionSetHandle("/actions/lunaquest", ref actionSet);
                    input.GetActionHandle("/actions/lunaquest/in/left_stick", ref actLeftStick);
                    input.GetActionHandle("/actions/lunaquest/in/right_stick", ref actRightStick);
                    // All three handles must be non-zero for PollSticks to run.
                    inputReady = actionSet != 0 && actLeftStick != 0 && actRightStick != 0;
                }
            }
            catch { }
            // Warns once over the life of the object, not once per session.
            if (!inputReady && !inputWarned)
            {
                log("Perfs dans le casque : raccourci des joysticks indisponible.");
                inputWarned = true;
            }
        }

        /// <summary>Les deux joysticks enfoncés ensemble montrent ou masquent le panneau des perfs.</summary>
        void PollSticks()
        {
            if (!inputReady) return;
            // The action set's state must be updated before the digital reads below are current.
            var sets = new[] { new VRActiveActionSet_t { ulActionSet = actionSet } };
            if (OpenVR.Input.UpdateActionState(sets, (uint)Marshal.SizeOf(typeof(VRActiveActionSet_t))) != EVRInputError.None)
                return;
            var data = new InputDigitalActionData_t();
            uint dataSize = (uint)Marshal.SizeOf(typeof(InputDigitalActionData_t));
            bool left = OpenVR.Input.GetDigitalActionData(actLeftStick, ref data, dataSize, 0) == EVRInputError.None && data.bState;
            bool right = OpenVR.Input.GetDigitalActionData(actRightStick, ref data, dataSize, 0) == EVRInputError.None && data.bState;
            // True only on a rising edge of either stick, so holding both does not repeat the
            // toggle.
            bool pressed = (left && !leftStickDown) || (right && !rightStickDown);
            leftStickDown = left;
            rightStickDown = right;
            // E.g. left held and right just clicked: both are down and right is a fresh press, so
            // the HUD toggles; another trigger within 600 ms is ignored.
            if (left && right && pressed && (DateTime.UtcNow - lastCombo).TotalMilliseconds > 600)
            {
                lastCombo = DateTime.UtcNow;
                TogglePerf();
            }
        }

        /// <summary>Crée au besoin un panneau fixé devant le casque.</summary>
        ulong EnsureHud(ref ulong handle, string key, string name, float width, float x, float y, float z)
        {
            // Returns the existing handle, which makes this a create-once getter; on failure the
            // handle is left at 0 and 0 is returned.
            if (handle != 0) return handle;
            var ov = OpenVR.Overlay;
            if (ov == null || ov.CreateOverlay(key, name, ref handle) != EVROverlayError.None)
            {
                handle = 0;
                return 0;
            }
            ov.SetOverlayWidthInMeters(handle, width);
            // Identity rotation with translation (x, y, z) in meters relative to the headset, so
            // the panel follows the head; OpenVR's forward is −Z, so a negative z is in front.
            var spot = new HmdMatrix34_t
            {
                m0 = 1f, m5 = 1f, m10 = 1f,
                m3 = x, m7 = y, m11 = z
            };
            ov.SetOverlayTransformTrackedDeviceRelative(handle, OpenVR.k_unTrackedDeviceIndex_Hmd, ref spot);
            return handle;
        }

        void TogglePerf()
        {
            // Flipped first; if the HUD cannot be created, the flag is put back to false.
            perfVisible = !perfVisible;
            if (perfVisible)
            {
                // 0.3 m wide, 0.16 m to the left, 0.12 m down and 0.75 m ahead of the headset.
                if (EnsureHud(ref perf, PerfKey, "LunaQuest – Perfs", 0.3f, -0.16f, -0.12f, -0.75f) == 0)
                {
                    perfVisible = false;
                    return;
                }
                DrawPerf();
                OpenVR.Overlay.ShowOverlay(perf);
            }
            else if (perf != 0) OpenVR.Overlay.HideOverlay(perf);
        }

        /// <summary>
        /// Nom de la police du HUD du casque, qui suit la langue de l'interface : Segoe UI n'a pas
        /// de glyphes CJK.
        /// </summary>
        static string HudFont
        {
            get
            {
                // Lang.Code is matched exactly; any other value gets Segoe UI.
                switch (Lang.Code)
                {
                    case "zh": return "Microsoft YaHei UI";
                    case "ja": return "Yu Gothic UI";
                    default: return "Segoe UI";
                }
            }
        }

        /// <summary>Fond partagé par les deux HUD du casque : indigo presque opaque, liseré coloré.</summary>
        static Bitmap HudPanel(int w, int h, Color edge, out Graphics g)
        {
            // The caller owns both the returned bitmap and the Graphics passed out in g, and must
            // dispose both.
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Transparent background: the corners outside the rounded panel stay clear, which is
            // why HUD uploads keep alpha.
            g.Clear(Color.Transparent);
            // The rounded panel is inset by 2 px so the 3 px border isn't clipped at the bitmap
            // edge.
            using (var panel = Theme.Round(new RectangleF(2, 2, w - 4, h - 4), 24))
            using (var fill = new SolidBrush(Color.FromArgb(225, 6, 8, 24)))
            using (var line = new Pen(Color.FromArgb(200, edge), 3f))
            {
                g.FillPath(fill, panel);
                g.DrawPath(line, panel);
            }
            return bmp;
        }

        static Bitmap RenderPerf(AlvrStats s)
        {
            // 600×330 pixels; the overlay width set in TogglePerf decides its size in the headset.
            var bmp = HudPanel(600, 330, Theme.Electric, out var g);
            using (g)
            using (var title = new Font(HudFont, 24, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var label = new Font(HudFont, 26, GraphicsUnit.Pixel))
            using (var value = new Font(HudFont, 30, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var small = new Font(HudFont, 20, GraphicsUnit.Pixel))
            using (var soft = new SolidBrush(Theme.Soft))
            using (var dim = new SolidBrush(Theme.Dim))
            using (var maple = new SolidBrush(Theme.MapleSoft))
            {
                g.DrawString(Lang.T("LUNAQUEST · PERFS"), title, maple, 28, 20);
                // A null s means no stats yet, so a placeholder is drawn.
                if (s == null)
                {
                    g.DrawString(Lang.T("En attente du flux d'ALVR…"), label, soft, 28, 140);
                }
                else
                {
                    // Draws a translated label at x 28 and its value in the given color at x 230,
                    // 3 px higher to line up the larger font.
                    Action<int, string, string, Color> row = (y, name, text, color) =>
                    {
                        g.DrawString(Lang.T(name), label, soft, 28, y);
                        using (var b = new SolidBrush(color))
                            g.DrawString(text, value, b, 230, y - 3);
                    };
                    row(70, "Images/s", s.ClientFps.ToString("0") + " / " + s.ServerFps.ToString("0"),
                        s.ServerFps > 0 && s.ClientFps < s.ServerFps * 0.95f ? Theme.Orange : Theme.Green);
                    row(118, "Latence", s.LatencyMs.ToString("0") + " ms",
                        s.LatencyMs < 60 ? Theme.Green : s.LatencyMs < 90 ? Theme.Orange : Theme.Maple);
                    g.DrawString(Lang.T("réseau ") + s.NetworkMs.ToString("0") + Lang.T(" · encodage ") + s.EncodeMs.ToString("0") + Lang.T(" · décodage ") + s.DecodeMs.ToString("0") + " ms",
                        small, dim, 230, 158);
                    row(196, "Débit", s.Mbps.ToString("0") + " Mbit/s", Theme.Text);
                    // Any loss at all turns the value Theme.Maple.
                    row(244, "Pertes", s.LostPerSec + " /s",
                        s.LostPerSec == 0 ? Theme.Green : Theme.Maple);
                }
                g.DrawString(Lang.T("Les deux joysticks enfoncés : masquer"), small, dim, 28, 292);
            }
            return bmp;
        }

        static Bitmap RenderAlert(string text)
        {
            // HudPanel hands back its Graphics through g, which the using below then disposes.
            var bmp = HudPanel(720, 150, Theme.Maple, out var g);
            using (g)
            using (var title = new Font(HudFont, 24, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var font = new Font(HudFont, 28, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var maple = new SolidBrush(Theme.MapleSoft))
            using (var white = new SolidBrush(Theme.Text))
            {
                g.DrawString("LUNAQUEST", title, maple, 28, 18);
                // The text wraps inside a 664×84 box; anything beyond it is clipped.
                g.DrawString(Lang.T(text), font, white, new RectangleF(28, 56, 664, 84));
            }
            return bmp;
        }

        void UpdateHud()
        {
            // While shown, the perf HUD is redrawn at most every 500 ms.
            if (perfVisible && (DateTime.UtcNow - perfDrawn).TotalMilliseconds >= 500)
                DrawPerf();

            // Read once and then cleared, so each Flash text is shown once.
            var message = pendingAlert;
            if (message != null)
            {
                pendingAlert = null;
                // Alert panel: 0.36 m wide, centered, 0.10 m up and 0.80 m ahead.
                if (EnsureHud(ref alert, AlertKey, "LunaQuest – Alerte", 0.36f, 0f, 0.10f, -0.80f) != 0)
                {
                    using (var bmp = RenderAlert(message)) Upload(alert, bmp, true);
                    OpenVR.Overlay.ShowOverlay(alert);
                    // Each new alert restarts the 6 s timer.
                    alertUntil = DateTime.UtcNow.AddSeconds(6);
                }
            }
            // MinValue means no hide is pending.
            if (alert != 0 && alertUntil != DateTime.MinValue && DateTime.UtcNow > alertUntil)
            {
                OpenVR.Overlay.HideOverlay(alert);
                alertUntil = DateTime.MinValue;
            }
        }

        void DrawPerf()
        {
            // The timestamp is taken before drawing, so UpdateHud's 500 ms interval counts from
            // here.
            perfDrawn = DateTime.UtcNow;
            // A null value gets the waiting panel; alpha is kept so the rounded corners stay
            // transparent.
            using (var bmp = RenderPerf(AlvrLink.Latest)) Upload(perf, bmp, true);
        }

        /// <summary>Relit les propriétés des périphériques tracés et de leurs batteries.</summary>
        void SampleDevices()
        {
            var sys = OpenVR.System;
            if (sys == null) return;
            // One pose per possible device index, matching the indexes used by the class and
            // property queries below.
            var poses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
            // Standing origin with 0 seconds of prediction gives the current poses.
            sys.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, 0, poses);
            var list = new List<VrDevice>();
            for (uint i = 0; i < OpenVR.k_unMaxTrackedDeviceCount; i++)
            {
                var cls = sys.GetTrackedDeviceClass(i);
                // Empty slots are skipped, so Devices lists only present devices, in index order.
                if (cls == ETrackedDeviceClass.Invalid) continue;
                var d = new VrDevice
                {
                    Index = i,
                    Class = cls,
                    Serial = GetString(sys, i, ETrackedDeviceProperty.Prop_SerialNumber_String),
                    System = GetString(sys, i, ETrackedDeviceProperty.Prop_TrackingSystemName_String),
                    Type = GetString(sys, i, ETrackedDeviceProperty.Prop_RegisteredDeviceType_String),
                    ControllerType = GetString(sys, i, ETrackedDeviceProperty.Prop_ControllerType_String),
                    Connected = sys.IsTrackedDeviceConnected(i),
                    Tracking = poses[i].bPoseIsValid && poses[i].eTrackingResult == ETrackingResult.Running_OK,
                    Role = cls == ETrackedDeviceClass.Controller
                        ? sys.GetControllerRoleForTrackedDeviceIndex(i) : ETrackedControllerRole.Invalid,
                };
                ETrackedPropertyError err = ETrackedPropertyError.TrackedProp_Success;
                // Battery fields are read only for devices that report battery status; the others
                // keep their default values.
                if (sys.GetBoolTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceProvidesBatteryStatus_Bool, ref err))
                {
                    d.Battery = sys.GetFloatTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float, ref err);
                    d.Charging = sys.GetBoolTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool, ref err);
                }
                var m = poses[i].mDeviceToAbsoluteTracking;
                // Translation column of the 3×4 pose matrix: the position in meters.
                d.X = m.m3; d.Y = m.m7; d.Z = m.m11;
                if (cls == ETrackedDeviceClass.HMD)   // direction que regarde le casque, à plat
                {
                    // The negated third column is the headset's forward (OpenVR looks down −Z)
                    // with Y dropped; it is not normalized, so it shortens as the head tilts up or
                    // down.
                    d.ForwardX = -m.m2;
                    d.ForwardZ = -m.m10;
                }
                list.Add(d);
            }
            // Published as a new array in a single assignment.
            Devices = list.ToArray();
        }

        static string GetString(CVRSystem sys, uint index, ETrackedDeviceProperty prop)
        {
            ETrackedPropertyError err = ETrackedPropertyError.TrackedProp_Success;
            // 128-character buffer; any read error yields an empty string.
            var sb = new StringBuilder(128);
            sys.GetStringTrackedDeviceProperty(index, prop, sb, (uint)sb.Capacity, ref err);
            return err == ETrackedPropertyError.TrackedProp_Success ? sb.ToString() : "";
        }

        /// <summary>
        /// Relaie les ordres de souris du panneau vers le bureau Windows : position, clics et
        /// défilement sont rejoués au curseur.
        /// </summary>
        void PumpMouse(ulong handle, ref VREvent_t ev, uint evSize)
        {
            // Drains every queued event for this overlay on each pass.
            while (OpenVR.Overlay.PollNextOverlayEvent(handle, ref ev, evSize))
            {
                var type = (EVREventType)ev.eventType;
                // Button events also carry a position; moving the cursor first makes the click
                // land where it was made on the panel.
                if (type == EVREventType.VREvent_MouseMove ||
                    type == EVREventType.VREvent_MouseButtonDown ||
                    type == EVREventType.VREvent_MouseButtonUp)
                {
                    MoveCursor(ev.data.mouse.x, ev.data.mouse.y);
                }
                if (type == EVREventType.VREvent_MouseButtonDown || type == EVREventType.VREvent_MouseButtonUp)
                {
                    bool down = type == EVREventType.VREvent_MouseButtonDown;
                    var btn = (EVRMouseButton)ev.data.mouse.button;
                    if (btn == EVRMouseButton.Left)
                        mouse_event(down ? LeftDown : LeftUp, 0, 0, 0, UIntPtr.Zero);
                    else if (btn == EVRMouseButton.Right)
                        mouse_event(down ? RightDown : RightUp, 0, 0, 0, UIntPtr.Zero);
                    else if (btn == EVRMouseButton.Middle)
                        mouse_event(down ? MiddleDown : MiddleUp, 0, 0, 0, UIntPtr.Zero);
                }
                // ydelta is scaled by 120, one wheel notch per unit; e.g. 1.0 sends 120 and −0.5
                // sends −60. A zero delta sends nothing.
                if (type == EVREventType.VREvent_ScrollDiscrete && ev.data.scroll.ydelta != 0)
                    mouse_event(Wheel, 0, 0, (int)(ev.data.scroll.ydelta * 120), UIntPtr.Zero);
            }
        }

        /// <summary>Le panneau montre l'écran principal : X vers la droite, Y vers le haut.</summary>
        void MoveCursor(float x, float y)
        {
            // frame is the last captured bitmap, and its size is the mouse scale Upload gave the
            // overlay, so the coordinates arrive in its pixels.
            var bmp = frame;
            if (bmp == null) return;
            Rectangle b = Screen.PrimaryScreen.Bounds;
            // Scales panel pixels to screen pixels; e.g. frame 2560×1440, screen 3840×2160 at
            // origin, x 1280 and y 360 give px 1920 and py (1440−360)/1440×2160 = 1620.
            int px = b.X + (int)(x / bmp.Width * b.Width);
            int py = b.Y + (int)((bmp.Height - y) / bmp.Height * b.Height);
            // Clamped inside the primary screen, so an event on the panel's edge cannot push the
            // cursor onto another monitor.
            SetCursorPos(Math.Max(b.Left, Math.Min(b.Right - 1, px)), Math.Max(b.Top, Math.Min(b.Bottom - 1, py)));
        }

        void Toggle()
        {
            // Does nothing when the floating overlay doesn't exist.
            if (overlay == 0 || OpenVR.Overlay == null) return;
            DateTime now = DateTime.UtcNow;
            if ((now - lastToggle).TotalMilliseconds < 300) return;   // deux déclencheurs reçus ensemble
            lastToggle = now;
            visible = !visible;
            if (visible)
            {
                // Placed at the current head pose each time it is shown; it stays fixed in space
                // afterwards.
                PlaceInFront();
                // A fresh capture is uploaded before showing, so an old frame never appears.
                Capture();
                Upload(overlay, frame);
                OpenVR.Overlay.ShowOverlay(overlay);
            }
            else OpenVR.Overlay.HideOverlay(overlay);
        }

        /// <summary>Fixe le panneau dans l'espace : cap du casque, posé à plat, au repos.</summary>
        void PlaceInFront()
        {
            var poses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
            OpenVR.System.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, 0, poses);
            var m = poses[OpenVR.k_unTrackedDeviceIndex_Hmd].mDeviceToAbsoluteTracking;

            // Cap du casque projeté à plat.
            float fx = -m.m2, fz = -m.m10;
            float len = (float)Math.Sqrt(fx * fx + fz * fz);
            // Looking straight up or down leaves no horizontal heading, so it falls back to −Z.
            if (len < 0.001f) { fx = 0; fz = -1; len = 1; }
            fx /= len; fz /= len;
            // The heading turned a quarter turn on the floor plane; e.g. heading (0, −1) gives
            // right (1, 0).
            float sx = -fz, sz = fx;   // droite du panneau, dans le plan, vue de face

            // The columns are the panel's right (sx, 0, sz), up (0, 1, 0) and back (−fx, 0, −fz)
            // axes, since m10 = sx = −fz; the position is 1.4 m along the heading and 0.1 m below
            // the headset.
            var t = new HmdMatrix34_t
            {
                m0 = sx, m1 = 0, m2 = -fx, m3 = m.m3 + fx * DistanceMeters,
                m4 = 0, m5 = 1, m6 = 0, m7 = m.m7 - 0.1f,
                m8 = sz, m9 = 0, m10 = sx, m11 = m.m11 + fz * DistanceMeters
            };
            OpenVR.Overlay.SetOverlayTransformAbsolute(overlay, ETrackingUniverseOrigin.TrackingUniverseStanding, ref t);
        }

        void Capture()
        {
            Rectangle b = Screen.PrimaryScreen.Bounds;
            int outW = Math.Min(b.Width, MaxWidth);
            // Integer math keeps the aspect ratio; e.g. 3840×2160 gives 2560 wide and
            // 2160×2560/3840 = 1440 high.
            int outH = b.Height * outW / b.Width;
            // The bitmap is replaced only when the size changes, e.g. after a resolution change.
            if (frame == null || frame.Width != outW || frame.Height != outH)
            {
                if (frame != null) frame.Dispose();
                frame = new Bitmap(outW, outH, PixelFormat.Format32bppArgb);
            }
            using (Graphics g = Graphics.FromImage(frame))
            {
                // At full size the screen is copied straight into frame; otherwise it is copied at
                // full size and then scaled down with bilinear filtering.
                if (outW == b.Width)
                {
                    g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                }
                else
                {
                    using (var shot = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb))
                    using (var sg = Graphics.FromImage(shot))
                    {
                        sg.CopyFromScreen(b.Location, Point.Empty, b.Size);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        g.DrawImage(shot, 0, 0, outW, outH);
                    }
                }
                // The cursor position is mapped with the same scale as the image, while the arrow
                // keeps a fixed size in frame pixels.
                Point p = Cursor.Position;
                float scale = (float)outW / b.Width;
                var at = new PointF((p.X - b.X) * scale, (p.Y - b.Y) * scale);
                using (var white = new SolidBrush(Color.White))
                using (var shadow = new Pen(Color.Black, 1.5f))
                {
                    var arrow = new PointF[]
                    {
                        at,
                        new PointF(at.X, at.Y + 22),
                        new PointF(at.X + 6, at.Y + 16),
                        new PointF(at.X + 11, at.Y + 26),
                        new PointF(at.X + 15, at.Y + 24),
                        new PointF(at.X + 10, at.Y + 15),
                        new PointF(at.X + 17, at.Y + 15)
                    };
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.FillPolygon(white, arrow);
                    g.DrawPolygon(shadow, arrow);
                }
            }
        }

        /// <summary>Envoie l'image à la texture du panneau.</summary>
        void Upload(ulong handle, Bitmap bmp, bool keepAlpha = false)
        {
            // Nothing is sent without an overlay or an image.
            if (handle == 0 || bmp == null) return;
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // In 32bpp ARGB, LockBits gives the bytes in B, G, R, A order in memory.
            var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Tightly packed size; Stride can be larger than width×4, so rows are copied one
                // at a time.
                int size = bmp.Width * bmp.Height * 4;
                // The buffer only grows; a smaller image uses the front of it.
                if (pixels == null || pixels.Length < size) pixels = new byte[size];
                for (int row = 0; row < bmp.Height; row++)
                    Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * bmp.Width * 4, bmp.Width * 4);
                // BGRA -> RGBA, opaque sauf si keepAlpha : le bureau n'a pas de transparence
                for (int i = 0; i < size; i += 4)
                {
                    byte b = pixels[i];
                    pixels[i] = pixels[i + 2];
                    pixels[i + 2] = b;
                    if (!keepAlpha) pixels[i + 3] = 255;
                }
                // Pinned so the garbage collector cannot move the array while OpenVR reads it.
                var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try { OpenVR.Overlay.SetOverlayRaw(handle, pin.AddrOfPinnedObject(), (uint)bmp.Width, (uint)bmp.Height, 4); }
                finally { pin.Free(); }
                var scale = new HmdVector2_t { v0 = bmp.Width, v1 = bmp.Height };
                // The mouse scale equals the bitmap size, so overlay mouse events arrive in this
                // image's pixels; MoveCursor relies on that.
                OpenVR.Overlay.SetOverlayMouseScale(handle, ref scale);
            }
            finally { bmp.UnlockBits(data); }
        }
    }
}

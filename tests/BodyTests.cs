/*
 * Body mode, tracker offsets, real tracker roles, live preview and base stations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LunaQuest;
using Valve.VR;
using Xunit;

public class BodyTests
{
    /// <summary>
    /// Each line of this file holds space-separated fields, and the third field is the power state
    /// that Powers reads. Tests rewrite the file to change which stations are in range and what
    /// state they report.
    /// </summary>
    static string Stations => Path.Combine(H.State, "bluetooth", "stations");
    /// <summary>
    /// A and B end with a space so that a power field and a flag can be appended, as in A + "01
    /// power". Old already carries "00 nopower", and the tests expect it to be reported as lacking
    /// the power command.
    /// </summary>
    const string A = "C0FFEE000001 LHB-1A2B3C4D ", B = "C0FFEE000002 LHB-5E6F7A8B ", Old = "C0FFEE000003 LHB-00C0FFEE 00 nopower";

    /// <summary>
    /// Opens the body page by clicking the third nav button. The tests call this again after
    /// rewriting files to make the page show what they wrote.
    /// </summary>
    static void Body(MainForm f) => H.Click(H.Get<NavButton[]>(f, "nav")[2]);
    static string Text(MainForm f, string label) => H.Get<Label>(f, label).Text;
    /// <summary>
    /// The body page's controls are read from index 3 of the pages array. The tests search this
    /// list by type or button text.
    /// </summary>
    static List<Control> Page(MainForm f) => H.Get<List<Control>[]>(f, "pages")[3];

    /// <summary>
    /// AlvrSession.Load needs an existing session file, so one is made through the dashboard first
    /// when it is absent.
    /// </summary>
    static void Tracking(bool on)
    {
        if (!File.Exists(H.Session)) H.MakeSession();
        var s = AlvrSession.Load(H.Session); s.BodyTracking = on; s.Save();
    }

    /// <summary>
    /// Writes a body config with the given mode and every joint in BodyConfig.Joints set to the
    /// same flag.
    /// </summary>
    static void WriteBody(string mode, bool joints = true)
    {
        var b = new BodyConfig { Mode = mode };
        foreach (string j in BodyConfig.Joints) b.Enabled[j] = joints;
        b.Save();
    }

    /// <summary>
    /// Launches vrserver directly, without the shell, and pumps until the process exists, so later
    /// checks that look for SteamVR see it running.
    /// </summary>
    static void StartVr()
    {
        Process.Start(new ProcessStartInfo(Path.Combine(H.State, "SteamVR", "bin", "vrserver")) { UseShellExecute = false });
        H.Until(() => H.Running("vrserver"));
    }

    /// <summary>
    /// Returns the third field of each stations line in file order; for A + "01 power" that field
    /// is "01".
    /// </summary>
    static string[] Powers() => File.ReadAllLines(Stations).Select(l => l.Split(' ')[2]).ToArray();

    [Fact]
    public void ModeFollowsSessionAndActivateRestartsSteamVr()
    {
        // Tracking off with mode "fbt" and every joint disabled is the starting state for this
        // test.
        H.Reset(); Tracking(false); WriteBody("fbt", false);
        using (var f = H.Open())
        {
            Body(f);
            var seg = H.Get<Segmented>(f, "segBodyMode");
            var joints = H.Get<ToggleSwitch[]>(f, "tglJoints");
            // With tracking off, a stored "fbt" maps to segment index 1.
            Assert.Equal(1, seg.SelectedIndex);
            Assert.Equal("Mode actif : FBT", Text(f, "lblBodyModeActive"));
            seg.SelectedIndex = 0;
            Assert.All(joints, t => Assert.True(t.Checked));
            Assert.Contains("Activer ce mode", Text(f, "lblBodyStatus"));
            // SteamVR must be running for saving to end with it being closed and restarted. Answer
            // arms its timer before the click because the modal dialog blocks inside OnClick until
            // it is answered.
            StartVr();
            H.Answer(DialogResult.Yes);
            H.Click(H.Get<MoonButton>(f, "btnBodySave"));
            H.Until(() => Text(f, "lblBodyStatus") == "Activé, SteamVR redémarre.", 20000);
            Assert.True(AlvrSession.Load(H.Session).BodyTracking);
            Assert.Equal("fbe", BodyConfig.Load().Mode);
            // After activation every joint is enabled, so JointsKey lists all of BodyConfig.Joints
            // in their order, joined by commas.
            Assert.Equal(string.Join(",", BodyConfig.Joints), BodyConfig.Load().JointsKey());
            Assert.Equal("Mode actif : FBE Unique", Text(f, "lblBodyModeActive"));
            Assert.Contains("SteamVR fermé pour changer de mode", H.Log(f));
            // Waits for vrserver to come back; it is killed after the form closes so the next test
            // starts without it.
            H.Until(() => H.Running("vrserver"));
        }
        H.Kill("vrserver");
    }

    [Fact]
    public void ShownModeFallsBackAndDriverIsChecked()
    {
        H.Reset();
        // The real driver file's content is kept so the finally block can write it back.
        string dll = Path.Combine(H.Alvr, "bin", "win64", "driver_alvr_server.dll"), real = File.ReadAllText(dll);
        using (var f = H.Open())
        {
            var seg = H.Get<Segmented>(f, "segBodyMode");
            // An unknown mode with tracking off selects index 1, reads back as "fbt" with an empty
            // joints key, and leaves no status text.
            WriteBody("mix"); Tracking(false); Body(f);
            Assert.Equal(1, seg.SelectedIndex);
            Assert.Equal("fbt", BodyConfig.Load().Mode);
            Assert.Equal("", BodyConfig.Load().JointsKey());
            Assert.Equal("", Text(f, "lblBodyStatus"));

            WriteBody("fbe"); Body(f);
            Assert.Equal(1, seg.SelectedIndex);
            Assert.Equal("fbe", BodyConfig.Load().Mode);

            // Tracking on overrides the stored "fbt": index 0 and the FBE Unique label are shown.
            WriteBody("fbt"); Tracking(true); Body(f);
            Assert.Equal(0, seg.SelectedIndex);
            Assert.Equal("Mode actif : FBE Unique", Text(f, "lblBodyModeActive"));

            try
            {
                // Driver content that is only "ALVR driver" makes the page report that FBE modes
                // need the LunaQuest build.
                File.WriteAllText(dll, "ALVR driver");
                Body(f);
                Assert.Equal("Modes FBE : ALVR version LunaQuest requis.", Text(f, "lblBodyStatus"));
            }
            finally { File.WriteAllText(dll, real); }
        }
    }

    [Fact]
    public void ActivateComparesTrackingModeAndJoints()
    {
        // Tracking on with the default body config already matches the page, so the first save
        // reports it as already active.
        H.Reset(); Tracking(true);
        using (var f = H.Open())
        {
            Body(f);
            var save = H.Get<MoonButton>(f, "btnBodySave");
            H.Click(save);
            Assert.Equal("Déjà actif.", Text(f, "lblBodyStatus"));
            // Toggling the third joint, which the assertion below reads as left_elbow, makes the
            // page differ from the saved state. With SteamVR not running, the save then only
            // applies at the next launch.
            H.Click(H.Get<ToggleSwitch[]>(f, "tglJoints")[2]);
            H.Click(save);
            H.Until(() => Text(f, "lblBodyStatus") == "Activé au prochain lancement de SteamVR.");
            Assert.False(BodyConfig.Load().Enabled["left_elbow"]);
            H.Click(save);
            Assert.Equal("Déjà actif.", Text(f, "lblBodyStatus"));
            // Index 1 is the mode that turns BodyTracking off in the session.
            H.Get<Segmented>(f, "segBodyMode").SelectedIndex = 1;
            H.Click(save);
            H.Until(() => Text(f, "lblBodyStatus") == "Activé au prochain lancement de SteamVR.");
            Assert.False(AlvrSession.Load(H.Session).BodyTracking);
            // An unreadable session is only logged: no success is shown and the active mode stays.
            File.WriteAllText(H.Session, "");
            H.Get<Segmented>(f, "segBodyMode").SelectedIndex = 0;
            H.Click(save);
            H.WaitLog(f, "Erreur");
            // Waiting for busy to clear ensures the failed save has finished before the status and
            // mode labels are checked.
            H.Until(() => !H.Get<bool>(f, "busy"));
            Assert.StartsWith("Clique sur", Text(f, "lblBodyStatus"));
            Assert.Equal("Mode actif : FBT", Text(f, "lblBodyModeActive"));
        }
    }

    [Fact]
    public void OffsetsSaveAtOnceInMetresAndReset()
    {
        H.Reset();
        using (var f = H.Open())
        {
            Body(f);
            // Index 6 is the joint saved under "left_foot".
            H.Get<ComboBox>(f, "cmbOffsetJoint").SelectedIndex = 6;
            var num = H.Get<NumericUpDown[]>(f, "numOffsets");
            // Positions are entered in centimetres and stored in metres: 12.5 becomes 0.125. Angle
            // fields such as num[4] are stored as entered. Both values are saved on change, with
            // no button click.
            num[1].Value = 12.5m;
            num[4].Value = 90;
            var o = BodyConfig.Load().Offsets["left_foot"];
            Assert.Equal(0.125, o[1], 6);
            Assert.Equal(90, o[4]);
            Assert.Equal("Décalage appliqué.", Text(f, "lblBodyStatus"));
            // The reset button is found by its text, and all six values of the joint return to 0.
            H.Click(Page(f).OfType<MoonButton>().First(b => b.Text == "Remettre à zéro"));
            Assert.All(BodyConfig.Load().Offsets["left_foot"], v => Assert.Equal(0, v));
        }
    }

    [Fact]
    public void ShowOffsetsConvertsAndClampsWithoutSaving()
    {
        H.Reset();
        var b = new BodyConfig();
        // Values past the page's ranges: 0.7 m shows as 70 cm and is clamped to 50, -0.8 m to -50,
        // and 0.035 m shows as 3.5. The angles 200 and -190 clamp to 180 and -180.
        b.Offsets["waist"] = new[] { 0.7, -0.8, 0.035, 200, -190, 45 };
        b.Save();
        using (var f = H.Open())
        {
            Body(f);
            H.Get<ComboBox>(f, "cmbOffsetJoint").SelectedIndex = 1;
            Assert.Equal(new[] { 50m, -50m, 3.5m, 180m, -180m, 45m }, H.Get<NumericUpDown[]>(f, "numOffsets").Select(n => n.Value));
            // Clamping only affects what is displayed; the file still holds 0.7.
            Assert.Equal(0.7, BodyConfig.Load().Offsets["waist"][0]);
        }
    }

    [Fact]
    public void RealTrackerRolesOrHint()
    {
        H.Reset();
        // Each tracker key ends in the serial that is shown. The TrackerRole_None entry must not
        // be listed.
        File.WriteAllText(H.VrSettings, "{\"steamvr\":{},\"trackers\":{\"/devices/htc/vive_trackerLHR-1A2B3C4D\":\"TrackerRole_Waist\"," +
            "\"/devices/htc/vive_trackerLHR-5E6F7A8B\":\"TrackerRole_LeftFoot\",\"/devices/htc/vive_trackerLHR-00000000\":\"TrackerRole_None\"}}");
        using (var f = H.Open())
        {
            Body(f);
            string list = Text(f, "lblRealTrackers");
            // Each line reads "serial : role", without the TrackerRole_ prefix.
            Assert.Contains("LHR-1A2B3C4D : Waist\nLHR-5E6F7A8B : LeftFoot\n", list);
            Assert.DoesNotContain("LHR-00000000", list);
            Assert.True(H.Get<Label>(f, "lblRealTrackers").Visible);
            // With no trackers section, the label shows a hint instead of a list.
            File.WriteAllText(H.VrSettings, "{\"steamvr\":{}}");
            Body(f);
            Assert.Contains("Aucun rôle réglé.", Text(f, "lblRealTrackers"));
        }
    }

    /// <summary>
    /// Single quotes become double quotes before writing. X is the headset's x, replaced per test
    /// so the headset can be moved.
    /// </summary>
    const string Devices = "[{'class':'HMD','serial':'Q3','x':X,'y':1.6,'z':0,'heading':30,'battery':0.8}," +
        "{'class':'Controller','role':'LeftHand','serial':'L','x':-0.3,'y':1,'z':-0.2,'battery':0.5}," +
        "{'class':'Controller','role':'RightHand','serial':'R','x':0.3,'y':1,'z':-0.2,'battery':0.12,'charging':true}," +
        "{'class':'GenericTracker','serial':'LHR-1A2B3C4D','system':'lighthouse','x':0,'y':1,'z':0.1,'tracking':false}," +
        "{'class':'GenericTracker','serial':'v1','system':'ALVR','type':'ALVR/tracker/left_foot','x':-0.15,'y':0.1,'z':0}," +
        "{'class':'GenericTracker','serial':'v2','system':'ALVR','type':'ALVR/tracker/right_foot','x':0.15,'y':0.1,'z':0,'connected':false}]";

    /// <summary>
    /// Renders the preview into a bitmap and samples every second pixel in each direction for an
    /// exact ARGB match, returning false if none matches.
    /// </summary>
    static bool Drawn(TrackerPreview p, System.Drawing.Color c)
    {
        using (var bmp = new System.Drawing.Bitmap(p.Width, p.Height))
        {
            p.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, p.Width, p.Height));
            for (int x = 0; x < bmp.Width; x += 2) for (int y = 0; y < bmp.Height; y += 2) if (bmp.GetPixel(x, y).ToArgb() == c.ToArgb()) return true;
            return false;
        }
    }

    [Fact]
    public void PreviewDrawsDevicesLiveOnlyOnBodyPage()
    {
        H.Reset();
        string file = Path.Combine(H.State, "vr", "devices.json");
        File.WriteAllText(file, Devices.Replace("'", "\"").Replace("X", "0"));
        using (var f = H.Open())
        {
            var viewer = H.Get<DesktopViewer>(f, "desktopViewer");
            var preview = H.Get<TrackerPreview>(f, "trackerPreview");
            Body(f);
            // Showing the body page turns on both the viewer's monitor and the preview timer.
            Assert.True(viewer.MonitorEnabled && H.Get<Timer>(f, "previewTimer").Enabled);
            // Without vrserver, Devices stays null and nothing green is drawn, even though
            // devices.json lists devices.
            H.Until(() => DesktopViewer.Devices == null);
            H.Pump(100);
            Assert.False(Drawn(preview, Theme.Green));
            StartVr();
            // Once vrserver runs, all six devices from the file reach the preview in file order.
            H.Until(() => H.Get<VrDevice[]>(preview, "devices")?.Length == 6, 30000, "devices");
            Assert.Equal(new[] { "Casque", "Manette gauche", "Manette droite", "Tracker LHR-1A2B3C4D", "Pied gauche (virtuel)", "Pied droit (virtuel)" },
                H.Get<VrDevice[]>(preview, "devices").Select(d => d.Label));
            var hmd = H.Get<VrDevice[]>(preview, "devices")[0];
            Assert.Equal(0.8f, hmd.Battery, 3);
            // A heading of 30 in the file gives ForwardX 0.5.
            Assert.Equal(0.5, hmd.ForwardX, 3);
            Assert.False(H.Get<VrDevice[]>(preview, "devices")[3].Tracking);
            Assert.True(Drawn(preview, Theme.Green));
            // Moving the headset to x = 0.42 must appear within 1.5 s, which shows the file is
            // read live.
            File.WriteAllText(file, Devices.Replace("'", "\"").Replace("X", "0.42"));
            H.Until(() => H.Get<VrDevice[]>(preview, "devices")[0].X > 0.4f, 1500, "live");
            // Leaving for the first page stops both the monitor and the timer.
            H.Click(H.Get<NavButton[]>(f, "nav")[0]);
            Assert.False(viewer.MonitorEnabled || H.Get<Timer>(f, "previewTimer").Enabled);
        }
        H.Kill("vrserver");
    }

    [Fact]
    public void BaseButtonsAndAutoOnConnectAndDisconnect()
    {
        H.Reset();
        // Two stations with the power command start at "01"; the third has none.
        File.WriteAllText(Stations, A + "01 power\n" + B + "01 power\n" + Old + "\n");
        H.Plugged(); H.MakeSession();
        using (var f = H.Open())
        {
            Body(f);
            H.Click(H.Get<MoonButton>(f, "btnBaseOff"));
            // Only the two power-capable stations are counted in the label.
            H.Until(() => Text(f, "lblBase") == "2 base stations en veille.", 30000);
            Assert.Equal(new[] { "00", "00", "00" }, Powers());
            Assert.Contains("LHB-00C0FFEE : commande d'alimentation absente (base station 1.0 ?).", H.Log(f));

            // The only toggle on the page outside the joint toggles is the one that sets BasesAuto
            // in the ini.
            H.Click(Page(f).OfType<ToggleSwitch>().Except(H.Get<ToggleSwitch[]>(f, "tglJoints")).Single());
            Assert.True(new Config(H.Ini).BasesAuto);
            var connect = H.Get<MoonButton>(f, "btnConnect");
            H.Click(connect);
            // Connecting with auto on powers A and B to "01" while Old stays "00".
            H.Until(() => Powers().SequenceEqual(new[] { "01", "01", "00" }), 40000, "on at connect");
            H.Until(() => connect.Text == "Déconnecter" && connect.Enabled, 40000, "connected");
            // The second click disconnects, and auto powers every station back to "00".
            H.Click(connect);
            H.Until(() => Powers().SequenceEqual(new[] { "00", "00", "00" }), 40000, "off at disconnect");
        }
        H.Kill("vrserver");
    }

    [Fact]
    public void BaseStationsReportNoneOldStationAndRetry()
    {
        H.Reset();
        var lines = new List<string>();
        // Reset leaves no stations file, so nothing is powered and one message explains why.
        Assert.Equal(0, BaseStations.SetPower(true, lines.Add));
        Assert.Equal(new[] { "Aucune base station trouvée en Bluetooth (branchées sur le secteur et à portée ?)." }, lines);

        // While the 1.0 station is reported, the other leaves range and is back 250 ms later: a retry reaches it.
        lines.Clear();
        File.WriteAllText(Stations, Old + "\n" + A + "00 power\n");
        // On the first reported line, station A is removed from the file and restored 250 ms
        // later, so only a retry inside SetPower can reach it.
        int done = BaseStations.SetPower(true, line =>
        {
            lines.Add(line);
            // Only the first line triggers the removal; later lines are just recorded.
            if (lines.Count > 1) return;
            File.WriteAllText(Stations, Old + "\n");
            Task.Delay(250).ContinueWith(_ => File.WriteAllText(Stations, Old + "\n" + A + "00 power\n"));
        });
        Assert.Equal(1, done);
        Assert.Equal(new[] { "LHB-00C0FFEE : commande d'alimentation absente (base station 1.0 ?).", "LHB-1A2B3C4D : allumée." }, lines);
        Assert.Equal(new[] { "00", "01" }, Powers());
    }

    [Fact]
    public void DeviceLabels()
    {
        // Builds a device with serial S1 and the given class, system, type and role.
        VrDevice D(ETrackedDeviceClass c, string system = "", string type = "", ETrackedControllerRole role = 0) =>
            new VrDevice { Class = c, Serial = "S1", System = system, Type = type, Role = role };
        Assert.Equal("Casque", D(ETrackedDeviceClass.HMD).Label);
        Assert.Equal("Manette gauche", D(ETrackedDeviceClass.Controller, role: ETrackedControllerRole.LeftHand).Label);
        Assert.Equal("Manette droite", D(ETrackedDeviceClass.Controller, role: ETrackedControllerRole.RightHand).Label);
        Assert.Equal("Manette", D(ETrackedDeviceClass.Controller).Label);
        Assert.Equal("Base S1", D(ETrackedDeviceClass.TrackingReference).Label);
        Assert.Equal("Tracker S1", D(ETrackedDeviceClass.GenericTracker, "lighthouse", "htc/vive_tracker").Label);
        // Virtual trackers are labelled from the last segment of their type. A system of
        // "alvr_server" and a type without a slash also count. An unknown name such as "hip" is
        // shown as is.
        Assert.Equal("Coude droit (virtuel)", D(ETrackedDeviceClass.GenericTracker, "ALVR", "ALVR/tracker/right_elbow").Label);
        Assert.Equal("Torse (virtuel)", D(ETrackedDeviceClass.GenericTracker, "alvr_server", "chest").Label);
        Assert.Equal("hip (virtuel)", D(ETrackedDeviceClass.GenericTracker, "ALVR", "x/hip").Label);
        // The Controller class is not a virtual tracker even when its system is "ALVR".
        Assert.False(D(ETrackedDeviceClass.Controller, "ALVR", "x/chest").IsVirtualTracker);
    }
}

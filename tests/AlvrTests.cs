/*
 * Recording, perf line, ALVR settings page, presets, ALVR dashboard;
 * then the session, SteamVR and web API rules they rest on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LunaQuest;
using Xunit;

public class AlvrTests
{
    static T C<T>(MainForm f, string name) => H.Get<T>(f, name);
    static string Status(MainForm f) => C<Label>(f, "lblSettingsStatus").Text;
    static int Sel(MainForm f, string name) => Seg(f, name).SelectedIndex;
    static Segmented Seg(MainForm f, string name) => C<Segmented>(f, name);
    static bool On(MainForm f, string name) => C<ToggleSwitch>(f, name).Checked;

    /// <summary>Leaves for the connection page and comes back to the settings page, which reloads.</summary>
    static void SettingsPage(MainForm f) { var nav = C<NavButton[]>(f, "nav"); H.Click(nav[0]); H.Click(nav[1]); }

    /// <summary>
    /// Loads session.json, applies the change and saves it. The form only shows the new values
    /// after SettingsPage makes the page reload.
    /// </summary>
    static AlvrSession Edit(Action<AlvrSession> edit) { var s = AlvrSession.Load(H.Session); edit(s); s.Save(); return s; }

    /// <summary>SteamVR started as LunaQuest does, with the ALVR driver and its web API up.</summary>
    static void SteamVr()
    {
        AlvrInstall.Register(H.Alvr);
        // 250820 is SteamVR's Steam app id.
        Process.Start("steam://rungameid/250820");
        H.Until(() => AlvrLink.Request("") == null, 20000, "ALVR web API");
    }

    static void Adb(string args) => H.Adb("-s " + H.Serial + " " + args);

    [Fact]
    public void FilmerRecordsIntoVideosAndDisconnectStopsTheRecording()
    {
        H.Reset(); H.Plugged(); H.MakeSession();
        string videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "LunaQuest");
        Directory.CreateDirectory(videos);
        var before = Directory.GetFiles(videos);
        using (var f = H.Open())
        {
            SteamVr();
            var rec = C<MoonButton>(f, "btnRecord");
            H.Click(rec);
            H.Until(() => rec.Text == "Arrêter");
            Assert.Single(Directory.GetFiles(H.Alvr, "recording.*.h264"));
            H.Click(rec);
            H.WaitLog(f, "Vidéo enregistrée : " + videos);
            Assert.Equal("Filmer", rec.Text);
            string saved = Directory.GetFiles(videos).Except(before).Single();
            Assert.True(new FileInfo(saved).Length > 0);
            File.Delete(saved);
            // The video turns up under Videos\LunaQuest and nothing named recording.* stays behind
            // in the ALVR folder.
            Assert.Empty(Directory.GetFiles(H.Alvr, "recording.*"));

            // With tcp:9943 forwarded, the connect button is expected to offer Déconnecter.
            Adb("forward tcp:9943 tcp:9943");
            var connect = C<MoonButton>(f, "btnConnect");
            H.Until(() => connect.Text == "Déconnecter");
            H.Click(rec);
            H.Until(() => rec.Text == "Arrêter");
            // Disconnecting during a recording must end it, stop vrserver and still leave exactly
            // one new video, as the asserts below check.
            H.Click(connect);
            H.WaitLog(f, "Casque déconnecté.", 30000);
            Assert.Equal("Filmer", rec.Text);
            Assert.False(H.Running("vrserver"));
            saved = Directory.GetFiles(videos).Except(before).Single();
            File.Delete(saved);
        }
    }

    [Fact]
    public void PerfLineShowsLiveStatisticsOnlyWhileStreaming()
    {
        H.Reset(); H.Plugged(); H.MakeSession();
        using (var f = H.Open())
        {
            var perf = C<Label>(f, "lblPerf");
            // No SteamVR yet, so the perf line stays empty; once the web API is up it switches to
            // the waiting text.
            H.Until(() => perf.Text == "", 5000);
            SteamVr();
            H.Until(() => perf.Text == "Perfs : en attente du flux d'ALVR.");
            Adb("forward tcp:9943 tcp:9943");
            Adb("shell am start -n alvr.client.lunaquest/android.app.NativeActivity");
            H.Until(() => perf.Text.StartsWith("Perfs : 72/72 im/s · latence "), 30000, "stats");
            Assert.Contains(" · 30 Mbit/s · aucune perte", perf.Text);
            Adb("forward --remove tcp:9943");
            H.Until(() => perf.Text == "Perfs : en attente du flux d'ALVR.", 10000);
        }
    }

    [Fact]
    public void SettingsPageLoadsTheSessionOrSaysWhatIsMissing()
    {
        H.Reset();
        // The ALVR folder is moved away to get the not-found message; the finally block moves it
        // back so every later step and test finds ALVR again.
        Directory.Move(H.Alvr, H.Alvr + ".away");
        try
        {
            using (var f = H.Open())
            {
                Assert.False(C<MoonButton>(f, "btnSave").Enabled);
                Assert.StartsWith("ALVR introuvable", Status(f));
            }
        }
        finally { Directory.Move(H.Alvr + ".away", H.Alvr); }
        H.Reset();
        using (var f = H.Open())
        {
            var save = C<MoonButton>(f, "btnSave");
            SettingsPage(f);
            Assert.False(save.Enabled);
            // ALVR is present but has no session.json yet, so saving stays disabled and the page
            // asks for one ALVR start.
            Assert.StartsWith("Lance ALVR une fois", Status(f));

            H.MakeSession();
            Edit(s =>
            {
                s.Fps = 120; s.BitrateMbps = 85; s.Codec = "AV1"; s.EyeWidth = 2880;
                s.GameAudio = false; s.Microphone = true; s.HandSkeleton = false; s.Foveation = false; s.ZoneMemory = true;
                s.AddWiredClient("1234.client.alvr");
            });
            SettingsPage(f);
            Assert.True(save.Enabled);
            // 120 fps, AV1 and 2880 per eye land on buttons 3, 2 and 3. Elsewhere in these tests
            // 72, 80 and 90 fps sit on fps buttons 0 to 2, and H264 and HEVC on codec buttons 0
            // and 1.
            Assert.Equal(new[] { 3, 2, 3 }, new[] { Sel(f, "segFps"), Sel(f, "segCodec"), Sel(f, "segRes") });
            Assert.Equal(85, C<MoonSlider>(f, "sldBitrate").Value);
            Assert.Equal("85 Mbit/s", C<Label>(f, "lblBitrate").Text);
            Assert.Equal(new[] { false, true, false, false, true },
                new[] { "tglGameAudio", "tglMic", "tglSkeleton", "tglFoveation", "tglZone" }.Select(t => On(f, t)));
            // The microphone is on while VB-CABLE is absent, so the hint warns that ALVR will
            // refuse the connection.
            Assert.Equal("VB-CABLE absent : ALVR refusera la connexion !", C<Label>(f, "lblMicHint").Text);
            Assert.Equal("Enregistré : 1234.client.alvr", C<Label>(f, "lblClients").Text);
            Assert.Equal("Appliqué au prochain lancement de SteamVR.", Status(f));
        }
    }

    [Fact]
    public void EnregistrerWritesThePageAfterAskingToRestartSteamVr()
    {
        H.Reset(); H.MakeSession();
        using (var f = H.Open())
        {
            SettingsPage(f);
            SteamVr();
            int pid = Process.GetProcessesByName("vrserver")[0].Id;
            // Button 2 is 90 fps and resolution button 5 is 3840 per eye. With foveation off and
            // H264 chosen, that width goes past H264's limit, so saving switches to HEVC, as the
            // log line and segCodec 1 show.
            Seg(f, "segFps").SelectedIndex = 2;
            C<MoonSlider>(f, "sldBitrate").Value = 150;
            Seg(f, "segCodec").SelectedIndex = 0;
            Seg(f, "segRes").SelectedIndex = 5;
            C<ToggleSwitch>(f, "tglFoveation").Checked = false;
            C<TextBox>(f, "txtHostname").Text = "1234.client.alvr";
            Assert.Equal("Modifications non enregistrées.", Status(f));
            // Yes is the answer given to the restart question that the save asks. vrserver must
            // then come back under a new process id.
            H.Answer(DialogResult.Yes);
            H.Click(C<MoonButton>(f, "btnSave"));
            H.Until(() => Status(f) == "Enregistré, SteamVR redémarre.", 20000);
            H.Until(() => Process.GetProcessesByName("vrserver").Any(p => p.Id != pid));
            H.WaitLog(f, "codec passé en HEVC");
            var s = AlvrSession.Load(H.Session);
            Assert.Equal(90, s.Fps);
            Assert.Equal(150, s.BitrateMbps);
            Assert.Equal("Hevc", s.Codec);
            Assert.Equal(3840, s.EyeWidth);
            Assert.True(s.SuperSampling);
            Assert.Equal(new[] { "1234.client.alvr" }, s.WiredClients);
            Assert.Equal(1, Sel(f, "segCodec"));
            // Saving also writes a manual supersample override with scale 1 into
            // steamvr.vrsettings.
            Assert.Matches("\"supersampleScale\":1(\\.0)?,\"supersampleManualOverride\":true", File.ReadAllText(H.VrSettings));
        }
    }

    [Fact]
    public void PresetsAreSeededSavedLoadedAndDeleted()
    {
        H.Reset(); H.MakeSession();
        using (var f = H.Open())
        {
            SettingsPage(f);
            var combo = C<ComboBox>(f, "cmbPresets");
            // A fresh install offers these two seeded presets.
            Assert.Equal(new[] { "Beat Saber", "VRChat" }, combo.Items.Cast<string>());
            string file = Path.Combine(H.AppDir, "LunaQuest.presets");
            combo.Text = "VRChat";
            H.Click(C<MoonButton>(f, "btnPresetLoad"));
            SettingsPage(f);
            Assert.Equal(new[] { 2, 1, 2 }, new[] { Sel(f, "segFps"), Sel(f, "segCodec"), Sel(f, "segRes") });
            Assert.Equal(125, C<MoonSlider>(f, "sldBitrate").Value);
            Assert.False(On(f, "tglFoveation"));

            Seg(f, "segFps").SelectedIndex = 1;
            combo.Text = "Mine";
            H.Click(C<MoonButton>(f, "btnPresetSave"));
            // 80 comes from fps button 1, picked just before saving; the rest of the line is what
            // the VRChat preset loaded.
            Assert.Contains("Mine=80;125;Hevc;1;1;1;0;2448", File.ReadAllLines(file));
            combo.Text = "Beat Saber";
            H.Click(C<MoonButton>(f, "btnPresetDelete"));
            Assert.Equal(new[] { "Mine", "VRChat" }, combo.Items.Cast<string>());
            // Deleting Beat Saber leaves one line for each remaining preset.
            Assert.Equal(2, File.ReadAllLines(file).Length);
        }
    }

    [Fact]
    public void OuvrirAlvrStartsTheDashboardWhichCreatesTheSession()
    {
        H.Reset();
        using (var f = H.Open())
        {
            SettingsPage(f);
            Assert.False(C<MoonButton>(f, "btnSave").Enabled);
            H.Click(C<MoonButton>(f, "btnOpenAlvr"));
            H.Until(() => H.Running("ALVR Dashboard") && File.Exists(H.Session) && new FileInfo(H.Session).Length > 0);
            H.WaitLog(f, "ALVR Dashboard ouvert.");
            H.Pump(200);
            SettingsPage(f);
            Assert.True(C<MoonButton>(f, "btnSave").Enabled);
            Assert.Equal(0, Sel(f, "segFps"));
        }
        H.Kill("ALVR Dashboard");
    }

    [Fact]
    public void OddSessionValuesSnapToTheNearestButton()
    {
        H.Reset(); H.MakeSession();
        using (var f = H.Open())
        {
            // fps, width per eye (0: a scale), fps button, resolution button
            foreach (var c in new[] { (100.0, 2200, 2, 1), (105.0, 1872, 2, 0), (60.0, 9000, 0, 5), (76.0, 0, 0, -1) })
            {
                // 100 and 105 fps both snap to 90: 105 is 15 from 90 and 15 from 120, and the tie
                // goes to the lower button. 60 snaps to 72, and 76, 4 from both 72 and 80, also
                // snaps to 72. A 9000 width takes the widest button.
                Edit(s => { s.Fps = c.Item1; s.EyeWidth = c.Item2; });
                // Every Absolute variant becomes Scale, so no width is read and no resolution
                // button is selected (-1).
                if (c.Item2 == 0) File.WriteAllText(H.Session, File.ReadAllText(H.Session).Replace("\"variant\":\"Absolute\"", "\"variant\":\"Scale\""));
                SettingsPage(f);
                Assert.Equal((c.Item3, c.Item4), (Sel(f, "segFps"), Sel(f, "segRes")));
            }
        }
    }

    [Fact]
    public void SessionRoundTripKeepsUnknownKeysAndOtherBranches()
    {
        H.Reset(); H.MakeSession();
        // Drops the closing brace to slip a key the session type does not know into the top-level
        // object; the save below must keep it untouched.
        File.WriteAllText(H.Session, File.ReadAllText(H.Session).TrimEnd().TrimEnd('}') + ",\"future\":{\"x\":[1,\"y\"]}}");
        Edit(s => { s.BitrateMbps = 99; s.Protocol = "Tcp"; s.ZoneMemory = true; });
        string json = File.ReadAllText(H.Session);
        Assert.Contains("\"future\":{\"x\":[1,\"y\"]}", json);
        // Changing a variant rewrites only the variant field. The Udp branch, the unused Adaptive
        // bitrate settings and the Local recentering values all survive, and ZoneMemory on is
        // stored as position recentering Disabled.
        Assert.Contains("\"stream_protocol\":{\"variant\":\"Tcp\",\"Udp\":{},\"Tcp\":{}}", json);
        Assert.Contains("\"max_throughput_mbps\":{\"set\":false,\"content\":100}", json);
        Assert.Contains("\"position_recentering_mode\":{\"variant\":\"Disabled\",\"Local\":{\"view_height\":1.5}}", json);
        var back = AlvrSession.Load(H.Session);
        // 8082 is the default session's web_server_port.
        Assert.Equal((99, "Tcp", true, 8082), (back.BitrateMbps, back.Protocol, back.ZoneMemory, back.WebServerPort));
    }

    [Fact]
    public void ApplyToCopiesThePageAndDecidesSuperSampling()
    {
        H.Reset(); H.MakeSession();
        var s = AlvrSession.Load(H.Session);
        var v = new AlvrValues { Fps = 90, Bitrate = 200, Codec = "AV1", EyeWidth = 2448, Mic = true, ZoneMemory = true, NewClient = "a.client.alvr" };
        v.ApplyTo(s);
        // 2448 per eye turns supersampling on, while 2064 below turns it off.
        Assert.Equal((90.0, 200, "AV1", 2448, true), (s.Fps, s.BitrateMbps, s.Codec, s.EyeWidth, s.SuperSampling));
        // Flags left unset in AlvrValues arrive as false in the session.
        Assert.Equal((false, true, false, false, true), (s.GameAudio, s.Microphone, s.HandSkeleton, s.Foveation, s.ZoneMemory));
        Assert.Equal(new[] { "a.client.alvr" }, s.WiredClients);
        v.EyeWidth = 2064; v.NewClient = "";
        v.ApplyTo(s);
        Assert.Equal((2064, false), (s.EyeWidth, s.SuperSampling));
        s.EyeWidth = 3264; s.SuperSampling = true;
        v.EyeWidth = 0;
        v.ApplyTo(s);
        // A width of 0 leaves both the width and the supersampling flag as they were. The empty
        // NewClient adds no client, so the list still holds one.
        Assert.Equal((3264, true), (s.EyeWidth, s.SuperSampling));
        Assert.Single(s.WiredClients);
    }

    [Fact]
    public void H264Above4096PixelsSwitchesToHevcWithOrWithoutFoveation()
    {
        H.Reset(); H.MakeSession();
        var s = AlvrSession.Load(H.Session);
        // width per eye, foveation, encoded width, codec after the fix
        foreach (var c in new[] { (2144, true, 2560, "H264"), (3264, true, 3840, "H264"), (3840, true, 4544, "Hevc"), (2448, false, 4864, "Hevc"), (2047, false, 4032, "H264") })
        {
            s.EyeWidth = c.Item1; s.Foveation = c.Item2; s.Codec = "H264";
            // The rows without foveation fit twice the eye width rounded down to a multiple of 64:
            // 2448 gives 4896 and then 4864, and 2047 gives 4094 and then 4032.
            Assert.Equal(c.Item3, s.EncodedWidth);
            // Only an encoded width above 4096 moves H264 to HEVC: 3840 and 4032 keep H264, while
            // 4544 and 4864 switch. AV1 is never changed, so the second call returns false.
            Assert.Equal(c.Item4 == "Hevc", s.FixCodecForWidth());
            Assert.Equal(c.Item4, s.Codec);
            s.Codec = "AV1";
            Assert.False(s.FixCodecForWidth());
        }
    }

    /// <summary>
    /// Reads one key of one host straight from the raw client_connections tree of session.json.
    /// </summary>
    static object Client(string host, string key) => ((Dictionary<string, object>)((Dictionary<string, object>)AlvrSession.ReadTree(H.Session)["client_connections"])[host])[key];

    [Fact]
    public void WiredClientsAreAddedOnceAndOnlyOneIsTrusted()
    {
        H.Reset(); H.MakeSession();
        // The Replace must match the saved text exactly, including the space after the colon. If
        // the file is written differently, the three clients are never inserted.
        File.WriteAllText(H.Session, File.ReadAllText(H.Session).Replace("\"client_connections\": {}", "\"client_connections\":{"
            + "\"wifi.client\":{\"manual_ips\":[\"192.168.1.5\"],\"trusted\":true},\"lan.client\":{\"manual_ips\":[],\"trusted\":true},"
            + "\"old.client\":{\"manual_ips\":[\"127.0.0.1\"],\"trusted\":true}}"));
        var s = AlvrSession.Load(H.Session);
        Assert.Equal(new[] { "old.client" }, s.WiredClients);
        s.AddWiredClient("new.client");
        s.AddWiredClient("new.client");
        s.AddWiredClient("wifi.client");
        Assert.True(s.SetActiveWiredClient("new.client"));
        // The second call changes nothing, so it returns false.
        Assert.False(s.SetActiveWiredClient("new.client"));
        s.Save();
        Assert.Equal(new[] { "wifi.client", "old.client", "new.client" }, AlvrSession.Load(H.Session).WiredClients);
        Assert.Equal(new object[] { "192.168.1.5", "127.0.0.1" }, Client("wifi.client", "manual_ips"));
        Assert.Equal(new object[] { "127.0.0.1" }, Client("new.client", "manual_ips"));
        // Trust is taken from the other wired clients. lan.client, which is not wired, keeps its
        // own trust.
        Assert.Equal(new object[] { false, true, false, true },
            new[] { "wifi.client", "lan.client", "old.client", "new.client" }.Select(h => Client(h, "trusted")));
    }

    [Fact]
    public void DriverIsRegisteredOnceAndUnblockedOnlyWhenBlocked()
    {
        H.Reset();
        Assert.False(AlvrInstall.IsRegistered(H.Alvr));
        AlvrInstall.Register(H.Alvr);
        // The same folder with a trailing slash must not add a second entry; the regex counts the
        // path followed by a closing quote.
        AlvrInstall.Register(H.Alvr + "/");
        Assert.True(AlvrInstall.IsRegistered(H.Alvr));
        string vrpath = File.ReadAllText(H.Vrpath);
        Assert.Single(Regex.Matches(vrpath, Regex.Escape(H.Alvr + "\"")));
        Assert.Contains("\"jsonid\":\"vrpathreg\"", vrpath);

        File.WriteAllText(H.VrSettings, "{\"steamvr\":{\"x\":1},\"driver_alvr_server\":{\"enable\":true}}");
        // The driver is not blocked, so there is nothing to undo and the call returns false.
        Assert.False(SteamVrConfig.UnblockDriver("alvr_server"));
        File.WriteAllText(H.VrSettings, "{\"steamvr\":{\"x\":1},\"driver_alvr_server\":{\"blocked_by_safe_mode\":true}}");
        Assert.True(SteamVrConfig.UnblockDriver("alvr_server"));
        // Unblocking removes the whole driver_alvr_server section and keeps the other keys.
        Assert.Equal("{\"steamvr\":{\"x\":1}}", File.ReadAllText(H.VrSettings));
        Assert.False(SteamVrConfig.UnblockDriver("alvr_server"));
    }

    [Fact]
    public void TheLinkUsesTheSessionsWebServerPort()
    {
        H.Reset(); H.MakeSession();
        // The Replace again relies on the space after the colon in the saved session.
        File.WriteAllText(H.Session, File.ReadAllText(H.Session).Replace("\"web_server_port\": 8082", "\"web_server_port\": 8091"));
        try
        {
            using (var f = H.Open())
            {
                SteamVr();
                Assert.Contains("ALVR web server on 127.0.0.1:8091", File.ReadAllText(Path.Combine(H.State, "SteamVR", "vrserver.txt")));
            }
        }
        finally { AlvrLink.Port = 8082; }
    }
}

/*
 * The headset over USB with the adb stand-in (status rows, connect,
 * disconnect, headset app install, ALVR folder, SteamVR restart, options), and the rules they
 * rest on: how a poll reads adb's devices and battery, and which headset app is preferred.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LunaQuest;
using Xunit;

public class HeadsetTests
{
    /// <summary>
    /// Package name of the headset app that must be running after a connect and that
    /// FindAlvrPackage prefers.
    /// </summary>
    const string App = "alvr.client.lunaquest";

    /// <summary>
    /// Rows as the assertions use them: 0 program, 1 headset, 2 headset app, 3 link, 4 ALVR setup,
    /// 5 SteamVR.
    /// </summary>
    static string Row(MainForm f, int i) => H.Get<Label[]>(f, "values")[i].Text;
    static MoonButton Button(MainForm f, string name) => H.Get<MoonButton>(f, name);
    /// <summary>
    /// Item 1 of the tray menu is the connect/disconnect entry.
    /// </summary>
    static ToolStripItem TrayConnect(MainForm f) => H.Get<NotifyIcon>(f, "tray").ContextMenuStrip.Items[1];
    /// <summary>
    /// Counts literal occurrences in the log; Regex.Escape keeps characters such as '.' or '(' from
    /// acting as a pattern.
    /// </summary>
    static int Count(MainForm f, string text) => Regex.Matches(H.Log(f), Regex.Escape(text)).Count;

    static void WaitConnected(MainForm f, int launches = 1)
    {
        // launches is the total of ALVR launches logged so far, so a second connect waits for 2.
        H.Until(() => Count(f, "ALVR lancé dans le casque") == launches, 30000, "connect");
        H.Until(() => Button(f, "btnConnect").Text == "Déconnecter", 15000, "connected");
    }

    [Fact]
    public void StatusRowsAndBatteryFollowTheHeadset()
    {
        H.Reset();
        using (var f = H.Open())
        {
            // Fresh state: no headset plugged and SteamVR closed.
            H.Until(() => Row(f, 1) == "Non branché" && Row(f, 5) == "Fermé");
            Assert.Equal("Prêt", Row(f, 0));
            // With no ALVR session, row 4 asks to run ALVR once; after MakeSession it asks to add
            // the headset.
            Assert.Equal("Lance ALVR une fois (Réglages)", Row(f, 4));
            H.Adb("standin plug " + H.Serial);
            // An unauthorised device shows the USB debugging prompt and leaves the app row as a
            // dash.
            H.Adb("standin unauthorize " + H.Serial);
            H.Until(() => Row(f, 1) == "Autorise le débogage USB");
            Assert.Equal("—", Row(f, 2));
            H.Adb("standin authorize " + H.Serial);
            H.Until(() => Row(f, 1) == "Quest 3");
            Assert.Equal("Non installé (Installer l'appli casque)", Row(f, 2));
            Assert.Equal("Inactif", Row(f, 3));
            // A plugged headset reports 87 % here; at 12 % the label must turn red.
            Assert.Equal("Batterie casque 87 %", H.Get<Label>(f, "battery").Text);
            H.Adb("standin battery " + H.Serial + " 12");
            H.Until(() => H.Get<Label>(f, "battery").Text == "Batterie casque 12 %");
            Assert.Equal(Theme.Red, H.Get<Label>(f, "battery").ForeColor);
            // A port forward on tcp:9943 alone is enough for row 3 to read active.
            H.Adb("-s " + H.Serial + " forward tcp:9943 tcp:9943");
            H.Until(() => Row(f, 3) == "Actif");
            H.MakeSession();
            H.Until(() => Row(f, 4) == "Ajoute ton casque (Réglages)");
            Process.Start("steam://rungameid/250820");
            H.Until(() => Row(f, 5) == "Lancé");
            H.Adb("standin unplug " + H.Serial);
            // Unplugging resets the headset and link rows and empties the battery label.
            H.Until(() => Row(f, 1) == "Non branché" && Row(f, 3) == "—" && H.Get<Label>(f, "battery").Text == "");
        }
    }

    [Fact]
    public void ConnectOnPlugOncePerSerialThenFromTheTray()
    {
        // AutoConnect is on, so plugging the headset in connects without a click.
        H.Reset("Intro=false\nTutorialSeen=true\nAutoConnect=true\nKeepAwake=true\nDesktopViewer=false");
        H.MakeSession();
        // The driver starts flagged blocked_by_safe_mode; connecting must remove that flag from
        // the SteamVR settings.
        File.WriteAllText(H.VrSettings, "{\"steamvr\":{},\"driver_alvr_server\":{\"blocked_by_safe_mode\":true}}");
        using (var f = H.Open())
        {
            H.Plugged();
            // A reported link speed of 35 makes row 3 add the USB 2.0 warning.
            H.Adb("standin speed " + H.Serial + " 35");
            WaitConnected(f);
            // Each forwards line holds the port in its second space-separated field; both ports
            // must be forwarded, in this order.
            Assert.Equal(new[] { "tcp:9943", "tcp:9944" }, File.ReadAllLines(Path.Combine(H.State, "headset", H.Serial, "forwards")).Select(l => l.Split(' ')[1]));
            Assert.Contains("push", H.Headset("log"));
            Assert.Equal("com.oculus.vrpowermanager.prox_close", H.Headset("power"));
            Assert.True(AlvrInstall.IsRegistered(H.Alvr));
            Assert.DoesNotContain("blocked_by_safe_mode", File.ReadAllText(H.VrSettings));
            // The session written on connect uses TCP, lists the wired client and marks it
            // trusted.
            var session = AlvrSession.Load(H.Session);
            Assert.Equal("Tcp", session.Protocol);
            Assert.Equal(new[] { "lunaquest.client" }, session.WiredClients);
            Assert.Contains("\"trusted\":true", File.ReadAllText(H.Session));
            Assert.True(H.Running("vrserver"));
            Assert.Equal(App, H.Headset("running"));
            H.Until(() => Row(f, 3) == "Actif · USB 2.0 (image floue)");

            H.Click(Button(f, "btnConnect"));
            H.WaitLog(f, "Casque déconnecté");
            H.Until(() => Button(f, "btnConnect").Text == "Connecter");
            // 4.5 s with the headset still plugged must bring no second automatic connect: it
            // happens once per serial.
            H.Pump(4500);
            Assert.Equal(1, Count(f, "connexion automatique"));

            // Reconnecting from the tray makes the second ALVR launch.
            TrayConnect(f).PerformClick();
            WaitConnected(f, 2);
        }
    }

    [Fact]
    public void DisconnectFromTrayAndWhenTheAppQuits()
    {
        H.Reset();
        H.MakeSession();
        H.Plugged();
        using (var f = H.Open())
        {
            // The headset app must be seen as installed before Connect is clicked.
            H.Until(() => Row(f, 2) == "Installé");
            H.Click(Button(f, "btnConnect"));
            WaitConnected(f);
            var record = Button(f, "btnRecord");
            // Clicks the record button whenever it is enabled, pumping 500 ms between tries, until
            // it reads Arrêter, within 20 s.
            H.Until(() => { if (record.Text == "Arrêter") return true; if (record.Enabled) H.Click(record); H.Pump(500); return false; }, 20000, "recording");
            string dll = Path.Combine(H.State, "SteamVR", "bin", "win64", "openvr_api.dll");
            // A separate process memory-maps openvr_api.dll and sleeps 120 s; disconnecting must
            // end it and log that the VR game was closed.
            var game = Process.Start("python3", "-c \"import mmap,time; f=open('" + dll + "','rb'); m=mmap.mmap(f.fileno(),0,access=mmap.ACCESS_READ); time.sleep(120)\"");
            H.Pump(500);

            TrayConnect(f).PerformClick();
            H.WaitLog(f, "Casque déconnecté");
            string video = H.Log(f).Split('\n').First(l => l.Contains("Vidéo enregistrée"));
            // The saved file path follows " : " in the log line; the final period and any carriage
            // return are trimmed.
            video = video.Substring(video.IndexOf(" : ") + 3).TrimEnd('\r', '.');
            Assert.True(File.Exists(video));
            File.Delete(video);
            Assert.Equal("Filmer", record.Text);
            Assert.True(game.HasExited);
            Assert.Contains("Jeu VR fermé.", H.Log(f));
            Assert.False(H.Running("vrserver"));
            // After disconnect no port stays forwarded, no app runs and the power broadcast is
            // back to automation_disable.
            Assert.Equal("", H.Headset("forwards"));
            Assert.Equal("", H.Headset("running"));
            Assert.Equal("com.oculus.vrpowermanager.automation_disable", H.Headset("power"));

            H.Until(() => Button(f, "btnConnect").Text == "Connecter");
            H.Click(Button(f, "btnConnect"));
            WaitConnected(f, 2);
            // Quitting the app in the headset must disconnect by itself, the second disconnect in
            // the log.
            H.Adb("standin quit " + H.Serial);
            H.WaitLog(f, "Appli quittée dans le casque : déconnexion.");
            H.Until(() => Count(f, "Casque déconnecté") == 2 && Button(f, "btnConnect").Text == "Connecter");
            Assert.False(H.Running("vrserver"));
            Assert.Equal("", H.Headset("forwards"));
        }
    }

    [Fact]
    public void InstallsTheBundledAppOrAChosenApk()
    {
        H.Reset();
        // app: false plugs a headset without the headset app.
        H.Plugged(app: false);
        using (var f = H.Open())
        {
            H.Until(() => Row(f, 2).StartsWith("Non installé"));
            H.Click(Button(f, "btnApk"));
            H.Until(() => Row(f, 2) == "Installé");
            Assert.Contains(App, H.Headset("packages"));

            H.Adb("standin unplug " + H.Serial);
            // A second serial with no app installed.
            H.Adb("standin plug 2WMHH000X00000");
            H.Until(() => Row(f, 2).StartsWith("Non installé"));
            string bundled = Path.Combine(H.AppDir, "LunaQuest-Client.apk"), chosen = Path.Combine(H.State, "alvr_client_android.apk");
            // Tells adb that the chosen apk holds package alvr.client.stable.
            H.Adb("standin apk " + chosen + " alvr.client.stable");
            // With the bundled apk moved away, the install button opens a file dialog answered
            // with chosen; finally moves it back even if a wait fails.
            File.Move(bundled, bundled + ".off");
            try
            {
                H.Answer(DialogResult.OK, chosen);
                H.Click(Button(f, "btnApk"));
                H.Until(() => Row(f, 2) == "Installé");
            }
            finally { File.Move(bundled + ".off", bundled); }
            Assert.Equal("alvr.client.stable", File.ReadAllText(Path.Combine(H.State, "headset", "2WMHH000X00000", "packages")).Trim());
        }
    }

    [Fact]
    public void AlvrFolderDialogRefusesAFolderWithoutTheDriverManifest()
    {
        H.Reset();
        string bad = Path.Combine(H.State, "NotAlvr"), good = Path.Combine(H.State, "OtherAlvr");
        Directory.CreateDirectory(bad); Directory.CreateDirectory(good);
        // Both folders hold the dashboard exe, but only good also has driver.vrdrivermanifest.
        File.WriteAllText(Path.Combine(bad, "ALVR Dashboard.exe"), "");
        File.WriteAllText(Path.Combine(good, "ALVR Dashboard.exe"), "");
        File.Copy(Path.Combine(H.Alvr, "driver.vrdrivermanifest"), Path.Combine(good, "driver.vrdrivermanifest"), true);
        using (var f = H.Open())
        {
            H.Answer(DialogResult.OK, Path.Combine(bad, "ALVR Dashboard.exe"));
            H.Click(Button(f, "btnFolder"));
            H.WaitLog(f, "Ce dossier ne contient pas ALVR");
            // A refused folder leaves the saved AlvrFolder unchanged.
            Assert.Equal(H.Alvr, new Config(H.Ini).AlvrFolder);
            H.Answer(DialogResult.OK, Path.Combine(good, "ALVR Dashboard.exe"));
            H.Click(Button(f, "btnFolder"));
            H.WaitLog(f, "Dossier ALVR : " + good);
            Assert.Equal(good, new Config(H.Ini).AlvrFolder);
            // The new folder has no session, so row 4 asks again to run ALVR once.
            H.Until(() => Row(f, 4) == "Lance ALVR une fois (Réglages)");
        }
    }

    [Fact]
    public void RestartSteamVrThenRelaunchTheHeadsetApp()
    {
        H.Reset();
        H.Plugged();
        Process.Start("steam://rungameid/250820");
        H.Until(() => H.Running("vrserver"));
        // A different vrserver process id after the restart proves a new process was started.
        int before = Process.GetProcessesByName("vrserver")[0].Id;
        using (var f = H.Open())
        {
            H.Until(() => Row(f, 2) == "Installé" && Row(f, 5) == "Lancé");
            H.Click(Button(f, "btnRestartVr"));
            H.WaitLog(f, "SteamVR relancé.", 30000);
            Assert.True(H.Running("vrserver"));
            Assert.NotEqual(before, Process.GetProcessesByName("vrserver")[0].Id);
            Assert.Equal(App, H.Headset("running"));
        }
    }

    [Fact]
    public void OptionsSaveAndKeepAwakeBroadcastsOnToggleConnectAndClose()
    {
        H.Reset();
        H.MakeSession();
        H.Plugged();
        string power = Path.Combine(H.State, "headset", H.Serial, "power");
        var f = H.Open();
        H.Until(() => Row(f, 2) == "Installé");
        var awake = H.Get<ToggleSwitch>(f, "tglAwake");
        awake.Checked = true;
        // Each switch of keep-awake sends a power broadcast at once: prox_close when on,
        // automation_disable when off.
        H.Until(() => H.Headset("power") == "com.oculus.vrpowermanager.prox_close");
        Assert.True(new Config(H.Ini).KeepAwake);
        awake.Checked = false;
        H.Until(() => H.Headset("power") == "com.oculus.vrpowermanager.automation_disable");
        awake.Checked = true;
        H.Until(() => H.Headset("power") == "com.oculus.vrpowermanager.prox_close");
        // Emptying the power file shows that connecting sends prox_close again.
        File.WriteAllText(power, "");

        H.Get<ToggleSwitch>(f, "tglAuto").Checked = true;
        Assert.True(new Config(H.Ini).AutoConnect);
        H.WaitLog(f, "connexion automatique");
        WaitConnected(f);
        Assert.Equal("com.oculus.vrpowermanager.prox_close", H.Headset("power"));

        H.Get<ToggleSwitch>(f, "tglDesktop").Checked = true;
        Assert.True(new Config(H.Ini).DesktopViewer);
        H.Get<ToggleSwitch>(f, "tglStartup").Checked = true;
        Assert.True(Startup.Enabled);
        // Switched back off so the startup entry is removed.
        H.Get<ToggleSwitch>(f, "tglStartup").Checked = false;

        f.Close();
        f.Dispose();
        // Closing the window must send automation_disable.
        Assert.Equal("com.oculus.vrpowermanager.automation_disable", H.Headset("power"));
    }

    [Fact]
    public void SnapshotReadsDevicesAndBatteryAsAdbPrintsThem()
    {
        H.Reset();
        using (var f = H.Open())
        {
            Func<Snapshot> take = () => (Snapshot)H.Call(f, "TakeSnapshot");
            H.Adb("standin plug B0");
            H.Adb("standin unauthorize B0");
            // An unauthorised device is still reported, not ready and with no model.
            var s = take();
            Assert.Equal("B0", s.Serial);
            Assert.Equal("unauthorized", s.State);
            Assert.False(s.Ready);
            Assert.Null(s.Model);

            H.Adb("standin plug C0 Quest Pro");
            H.Adb("standin plug D0");
            H.Adb("standin battery C0 64");
            // With B0 still unauthorised and D0 plugged without a model, the snapshot reports C0
            // with its model and battery.
            s = take();
            Assert.Equal("C0", s.Serial);
            Assert.Equal("Quest Pro", s.Model);
            Assert.Equal(64, s.Battery);

            File.WriteAllText(Path.Combine(H.State, "headset", "C0", "battery"), "");
            // An empty battery output gives −1.
            Assert.Equal(-1, take().Battery);
        }
    }

    [Fact]
    public void HeadsetAppIsPickedInPreferenceOrder()
    {
        var find = typeof(MainForm).GetMethod("FindAlvrPackage", BindingFlags.Static | BindingFlags.NonPublic);
        // Takes the raw package listing, one "package:" line each, with LF or CRLF endings.
        Func<string, string> pick = output => (string)find.Invoke(null, new object[] { output });
        // Cases below: lunaquest beats stable; stable beats dev and plain alvr.client; alvr.client
        // beats nightly; alvr.custom is taken over com.oculus.alvr; com.oculus.alvr alone or empty
        // output gives null.
        Assert.Equal(App, pick("package:alvr.client.stable\npackage:alvr.client.lunaquest\n"));
        Assert.Equal("alvr.client.stable", pick("package:alvr.client.dev\r\npackage:alvr.client.stable\r\npackage:alvr.client\r\n"));
        Assert.Equal("alvr.client", pick("package:alvr.client.nightly\npackage:alvr.client\n"));
        Assert.Equal("alvr.custom", pick("package:com.oculus.alvr\npackage:alvr.custom\n"));
        Assert.Null(pick("package:com.oculus.alvr\n"));
        Assert.Null(pick(""));
    }
}

/*
 * Test harness. Builds MainForm as Program does (Config, Lang.Load, Theme.Apply) inside the
 * stand-in world that tests/run.sh lays out beside the test assembly, pumps its message loop,
 * reaches its private parts by reflection, answers its dialogs, and changes the stand-ins' state
 * (headset, devices, events, stations) through their own files and subcommands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LunaQuest;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class H
{
    public static readonly string State = Environment.GetEnvironmentVariable("LUNAQUEST_STANDIN");
    public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
    public static string Alvr => Path.Combine(AppDir, "ALVR");
    public static string Session => Path.Combine(Alvr, "session.json");
    public static string Ini => Path.Combine(AppDir, "LunaQuest.ini");
    public static string Vrpath => Path.Combine(State, "LocalAppData", "openvr", "openvrpaths.vrpath");
    public static string VrSettings => Path.Combine(State, "Steam", "config", "steamvr.vrsettings");
    public static string BodyJson => Path.Combine(State, "AppData", "LunaQuest", "body.json");
    public const string Serial = "1WMHH000X00000";

    /// <summary>A fresh world: nothing plugged, SteamVR stopped, no session, default settings.</summary>
    public static void Reset(string ini = "Intro=false\nTutorialSeen=true\nAutoConnect=false\nKeepAwake=false\nDesktopViewer=false")
    {
        Kill("vrserver"); Kill("ALVR Dashboard");
        foreach (string d in new[] { "headset", "vr", "bluetooth", "AppData" })
            if (Directory.Exists(Path.Combine(State, d))) Directory.Delete(Path.Combine(State, d), true);
        Directory.CreateDirectory(Path.Combine(State, "headset"));
        Directory.CreateDirectory(Path.Combine(State, "vr", "overlays"));
        Directory.CreateDirectory(Path.Combine(State, "bluetooth"));
        File.WriteAllText(Path.Combine(State, "vr", "devices.json"), "[]");
        File.WriteAllText(Path.Combine(State, "vr", "events"), "");
        File.WriteAllText(VrSettings, "{\"steamvr\":{}}");
        File.WriteAllText(Vrpath, "{\"config\":[\"" + State + "/Steam/config\"],\"external_drivers\":[],\"jsonid\":\"vrpathreg\",\"runtime\":[\"" + State + "/SteamVR\"],\"version\":1}");
        foreach (string f in Directory.GetFiles(Alvr, "recording.*").Concat(new[] { Session, Ini, Path.Combine(AppDir, "LunaQuest.presets") }))
            File.Delete(f);
        File.WriteAllText(Ini, ini.Replace("\n", Environment.NewLine));
    }

    /// <summary>Opens the window as Program.Main does and lets its first poll land.</summary>
    public static MainForm Open(bool tray = false)
    {
        var config = new Config(Ini);
        Lang.Load(config.Language);
        Theme.Apply(config.Theme);
        var form = new MainForm();
        // As if started with --tray.
        if (tray) typeof(MainForm).GetField("startHidden", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true);
        // Nothing ends the process after a test: the form's own timers are stopped with it.
        form.Disposed += delegate { foreach (string t in new[] { "timer", "statsTimer", "fxTimer", "previewTimer" }) Get<System.Windows.Forms.Timer>(form, t).Stop(); Get<NotifyIcon>(form, "tray")?.Dispose(); Get<DesktopViewer>(form, "desktopViewer").Stop(); };
        form.Show();
        Pump(300);
        return form;
    }

    public static void Pump(int ms)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>Pumps until the condition holds; fails the test after the timeout.</summary>
    public static void Until(Func<bool> done, int ms = 15000, string what = "condition")
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > ms) throw new TimeoutException(what);
            Application.DoEvents(); Thread.Sleep(20);
        }
    }

    public static T Get<T>(object o, string name)
    {
        for (Type t = o.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null) return (T)f.GetValue(o);
        }
        throw new MissingFieldException(name);
    }

    public static object Call(object o, string name, params object[] args)
    {
        var m = o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(x => x.Name == name && x.GetParameters().Length == args.Length);
        return m.Invoke(o, args);
    }

    /// <summary>A click as the user makes it: through the control's own OnClick.</summary>
    public static void Click(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });

    public static string Log(MainForm f) => Get<TextBox>(f, "log").Text;

    public static void WaitLog(MainForm f, string text, int ms = 20000) => Until(() => Log(f).Contains(text), ms, "log: " + text);

    /// <summary>Answers the next modal dialog (message box or file dialog) once it is up.</summary>
    public static void Answer(DialogResult result, string file = null)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
            if (dialog == null) return;
            timer.Stop();
            if (file != null)
            {
                var name = dialog.Controls.OfType<Control>().SelectMany(All).OfType<ComboBox>().First(x => x.Enabled && x.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = file;
                dialog.Controls.OfType<Control>().SelectMany(All).OfType<Button>().First(x => x.Text == "Open" || x.Text == "OK").PerformClick();
            }
            else dialog.DialogResult = result;
        };
        timer.Start();
    }

    static System.Collections.Generic.IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.OfType<Control>().SelectMany(All));

    /// <summary>The adb stand-in's own subcommands: plug, unplug, authorize, install, quit...</summary>
    public static string Adb(string args)
    {
        var p = Process.Start(new ProcessStartInfo(Path.Combine(State, "bin", "adb.exe"), args) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public static string Headset(string file) { string p = Path.Combine(State, "headset", Serial, file); return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; }

    /// <summary>A ready headset, with the bundled app unless app is false.</summary>
    public static void Plugged(bool app = true)
    {
        Adb("standin plug " + Serial);
        if (app) Adb("standin install " + Serial + " alvr.client.lunaquest");
    }

    public static void MakeSession()
    {
        var p = Process.Start(new ProcessStartInfo(AlvrInstall.DashboardPath(Alvr)) { WorkingDirectory = Alvr, UseShellExecute = false });
        Until(() => File.Exists(Session) && new FileInfo(Session).Length > 0, 15000, "session.json");
        Thread.Sleep(200);
        p.Kill(); p.WaitForExit();
    }

    public static void Event(string line) => File.AppendAllText(Path.Combine(State, "vr", "events"), line + "\n");

    public static bool Running(string name) => Process.GetProcessesByName(name).Length > 0;

    public static void Kill(string name)
    {
        foreach (var p in Process.GetProcessesByName(name)) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
        for (int i = 0; i < 50 && Running(name); i++) Thread.Sleep(100);
    }
}

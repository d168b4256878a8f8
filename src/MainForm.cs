/*
 * Main window that prepares and drives a wired headset streaming setup. It builds five pages of
 * hand-placed controls, polls the debug bridge, the headset and the PC processes every two
 * seconds, and turns each result into status rows and into automatic connect or disconnect
 * actions. Poll runs TakeSnapshot on the thread pool and hands the Snapshot to Apply on the UI
 * thread. Long actions go through RunBusy, which lets only one run at a time and polls again when
 * it ends. The settings and body pages read and write the streamer session file and body.json,
 * stopping and relaunching the runtime when a change needs it. OnPaint draws the background,
 * cards, field frames and animations, limited to the invalidated region.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LunaQuest
{
    // LunaQuest : prépare ALVR pour le câble USB et lance/arrête SteamVR et ALVR.
    internal class MainForm : Form
    {
        /// <summary>
        /// Both ports are forwarded one-to-one through adb on connect and removed on disconnect.
        /// TakeSnapshot treats the tunnel as up when the control port appears in adb's forward
        /// list.
        /// </summary>
        private const int AlvrControlPort = 9943;
        private const int AlvrStreamPort = 9944;
        /// <summary>
        /// Package of the bundled headset app. It heads the package preference list, and when it is
        /// installed Connect registers LunaClientHostname as a wired client and makes it the active
        /// one.
        /// </summary>
        private const string LunaClientPackage = "alvr.client.lunaquest";
        private const string LunaClientHostname = "lunaquest.client";
        // En dessous, l'image est nettement plus floue.
        private const double UsbThreeMBps = 45.0;

        /// <summary>
        /// Every process StopSteamVr kills, runtime and dashboard alike. The names have no .exe
        /// extension, which is the form GetProcessesByName expects.
        /// </summary>
        private static readonly string[] SteamVrProcesses = { "vrserver", "vrmonitor", "vrcompositor", "vrdashboard", "vrwebhelper", "vrstartup", "ALVR Dashboard" };

        // Valeurs proposées, dans l'ordre des boutons de l'onglet Réglages.
        private static readonly int[] FpsChoices = { 72, 80, 90, 120 };
        /// <summary>
        /// Session codec strings in the order of the codec buttons. A session codec not in this
        /// list maps to index 0 through Math.Max(0, IndexOf).
        /// </summary>
        private static readonly string[] CodecValues = { "H264", "Hevc", "AV1" };
        /// <summary>
        /// Per-eye widths matching the resolution buttons. NearestWidth snaps any stored width to
        /// one of them.
        /// </summary>
        private static readonly int[] EyeWidths = { 1680, 2064, 2448, 2880, 3264, 3840 };

        // Largeur de la barre latérale.
        private const int SidebarWidth = 80;

        /// <summary>
        /// Folder of the executable. It holds the ini, the presets, the bundled APK and the help
        /// page, and InstallAdb extracts the platform tools into it.
        /// </summary>
        private readonly string appDir;
        private readonly Config config;
        /// <summary>
        /// Guards modelCache, packageCache, sessionStamp and sessionHasClient. TakeSnapshot reads
        /// and writes them on pool threads, sometimes two at once when Connect takes its own
        /// snapshot during a poll, and InstallApk drops cache entries.
        /// </summary>
        private readonly object cacheLock = new object();
        /// <summary>
        /// Both caches are keyed by device serial. An empty string in packageCache means the
        /// headset app was looked for and not found, so the query is not repeated until InstallApk
        /// removes the entry.
        /// </summary>
        private readonly Dictionary<string, string> modelCache = new Dictionary<string, string>();
        private readonly Dictionary<string, string> packageCache = new Dictionary<string, string>();

        // Contenu de la session sérialisée : relu seulement quand il change.
        private DateTime sessionStamp = DateTime.MinValue;
        /// <summary>
        /// Answer cached for sessionStamp. Both fields are read or written only under cacheLock.
        /// </summary>
        private bool sessionHasClient;
        /// <summary>
        /// One control list per page, indexed as ShowPage uses them: 0 connection, 1 streamer
        /// settings, 2 guide, 3 body, 4 preferences. ShowPage makes exactly one list visible.
        /// </summary>
        private readonly List<Control>[] pages = new[] { new List<Control>(), new List<Control>(), new List<Control>(), new List<Control>(), new List<Control>() };
        /// <summary>
        /// Card frames are painted, not controls. OnPaint draws only those of the current page, and
        /// LeafVisible keeps leaves off them.
        /// </summary>
        private readonly List<Card>[] cards = new[] { new List<Card>(), new List<Card>(), new List<Card>(), new List<Card>(), new List<Card>() };
        /// <summary>
        /// Input controls that OnPaint surrounds with a drawn frame, 10 px wider on each side and 7
        /// px taller. Hidden ones get no frame.
        /// </summary>
        private readonly List<Control> fields = new List<Control>();
        /// <summary>
        /// Index of the page on screen. OnPaint, LeafVisible and UpdateVrLink all read it.
        /// </summary>
        private int page;
        /// <summary>
        /// Background rendered once for the whole client size. OnPaint copies only the clipped part
        /// of it.
        /// </summary>
        private Bitmap space;

        private NavButton[] nav;
        /// <summary>
        /// navPages[i] is the page opened by nav button i, so the button order and the page order
        /// can differ.
        /// </summary>
        private int[] navPages;
        private NavTip navTip;
        private Timer fxTimer;

        /// <summary>
        /// Six status rows, in this order: debug bridge, headset, headset app, USB tunnel, PC
        /// streamer, runtime. SetRow addresses them by this index.
        /// </summary>
        private readonly StatusDot[] dots = new StatusDot[6];
        private readonly Label[] values = new Label[6];
        private Label battery;
        private MoonButton btnConnect, btnAdb, btnApk, btnFolder, btnRestartVr, btnRecord;
        private bool connectedState;      // affichage actuel du bouton : on se déconnecte s'il est actif
        private bool clientWasRunning;    // l'appli ALVR a tourné : la quitter dans le casque coupe le tunnel
        private ToggleSwitch tglAuto;
        private ToggleSwitch tglAwake;
        private ToggleSwitch tglDesktop;
        private ToggleSwitch tglStartup;
        private DesktopViewer desktopViewer;
        private Label lblPerf, lblUpdate;
        private bool recording;
        private NotifyIcon tray;
        /// <summary>
        /// Index 0 of GetCommandLineArgs is the program path, so the test &gt; 0 only matches the
        /// flag when it is passed as a real argument.
        /// </summary>
        private bool startHidden = Array.IndexOf(Environment.GetCommandLineArgs(), "--tray") > 0; // lancé avec Windows : reste près de l'horloge
        private Timer statsTimer;
        private int statsTicks;                                    // contrôle des batteries, plus lent
        private readonly HashSet<string> lowBatteryWarned = new HashSet<string>(); // alerte une fois par batterie

        // Onglet Réglages
        private TextBox log;
        private Segmented segFps, segCodec, segRes;
        private MoonSlider sldBitrate;
        private Label lblBitrate, lblMicHint, lblClients, lblSettingsStatus;
        private ToggleSwitch tglGameAudio, tglMic, tglSkeleton;
        private TextBox txtHostname;
        private MoonButton btnSave, btnOpenAlvr;
        private MoonButton btnPresetLoad, btnPresetSave, btnPresetDelete;
        private ToggleSwitch tglFoveation, tglZone;
        private ComboBox cmbPresets;
        private PresetStore presets;
        /// <summary>
        /// loadingSettings mutes MarkDirty while LoadSettingsUi fills the controls. settingsDirty
        /// stops ShowPage from reloading the settings page over unsaved edits.
        /// </summary>
        private bool loadingSettings, settingsDirty;
        private bool vbCable; // VB-CABLE détecté : nécessaire au micro

        private Timer timer;
        /// <summary>
        /// polling keeps at most one snapshot in flight. busy keeps at most one RunBusy action
        /// running and stops Apply from starting another.
        /// </summary>
        private bool polling, busy;
        /// <summary>
        /// Last applied snapshot. UI handlers such as InstallApk, the keep-awake toggle and
        /// FormClosing read it between polls.
        /// </summary>
        private Snapshot last = new Snapshot();
        /// <summary>
        /// Serial already auto-connected. It is cleared whenever no ready headset is seen, so
        /// unplugging and plugging back in connects again.
        /// </summary>
        private string autoConnectedSerial;
        /// <summary>
        /// Last measured transfer rate in MB/s, 0 when unknown. MeasureUsbSpeed sets it and Apply
        /// reads it for the tunnel row.
        /// </summary>
        private double usbMBps;
        private Segmented segLanguage;
        private readonly List<ThemeSwatch> swatches = new List<ThemeSwatch>();
        private Label lblPrefStatus;
        private IntroOverlay intro;
        private TutorialOverlay tour;

        // Onglet Corps et trackers
        private static readonly string[] BodyModes = { "fbe", "fbt" };
        /// <summary>
        /// BodyModes, BodyModeNames and BodyModeTexts are index-aligned with the mode buttons. fbe
        /// estimates the body from the headset cameras, fbt uses only real trackers.
        /// </summary>
        private static readonly string[] BodyModeNames = { "FBE Unique", "FBT" };
        private static readonly string[] BodyModeTexts =
        {
            "Tout le corps estimé par les caméras du casque, sans vrais trackers : choisis les trackers virtuels à créer.",
            "Seulement tes vrais trackers Vive, suivis par tes bases. Le suivi du corps par le casque est coupé."
        };
        private Segmented segBodyMode;
        private Label lblBodyModeActive, lblBodyModeText, lblRealTrackers, lblBodyStatus, lblBase;
        private MoonButton btnBaseOn, btnBaseOff;
        private readonly ToggleSwitch[] tglJoints = new ToggleSwitch[BodyConfig.Joints.Length];
        private ComboBox cmbOffsetJoint;
        private readonly NumericUpDown[] numOffsets = new NumericUpDown[6];
        private MoonButton btnBodySave;
        private TrackerPreview trackerPreview;
        private Timer previewTimer;
        private BodyConfig body = new BodyConfig();
        private bool loadingBody;
        private bool bodyTrackingSaved;        // reflète ce qui est enregistré dans la session ALVR
        private string bodyModeSaved = "fbt";  // mode FBE/FBT réellement enregistré dans body.json
        private string bodyJointsSaved = "";   // idem pour l'ensemble des articulations

        /// <summary>
        /// The pages are built before anything is logged or loaded, because Log writes into the box
        /// made by BuildConnectionPage and LoadSettingsUi fills the settings controls.
        /// </summary>
        public MainForm()
        {
            appDir = AppDomain.CurrentDomain.BaseDirectory;
            config = new Config(Path.Combine(appDir, "LunaQuest.ini"));
            desktopViewer = new DesktopViewer(appDir, Log);

            Text = "LunaQuest";
            ClientSize = new Size(1100, 760);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Couleurs dessinées en dur : imposées ici pour que les contrôles natifs
            // ne retombent pas sur le thème Windows (fond blanc violacé d'un clic dans la fenêtre).
            BackColor = Theme.NightTop;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            DoubleBuffered = true;

            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Rendered after ClientSize is set, because the bitmap covers exactly that size.
            space = SpaceArt.Render(ClientSize, SidebarWidth);

            BuildSidebar();
            BuildConnectionPage();
            BuildSettingsPage();
            BuildGuidePage();
            BuildBodyPage();
            BuildPreferencesPage();
            // Selects the connection page and its nav button. It also runs UpdateVrLink, which
            // starts the desktop viewer.
            ShowPage(0);

            // ALVR fourni avec LunaQuest : si le dossier enregistré est un autre ALVR,
            // sans le driver LunaQuest, on passe sur celui fourni en reprenant une fois
            // ses réglages.
            string bundled = AlvrInstall.Bundled;
            // The switch only runs when both folders hold a valid install. Paths are compared
            // fully resolved, without a trailing backslash and ignoring case, so C:\X\ and c:\x
            // count as the same folder.
            if (AlvrInstall.IsValidFolder(bundled) && AlvrInstall.IsValidFolder(config.AlvrFolder))
            {
                string current = Path.GetFullPath(config.AlvrFolder).TrimEnd('\\');
                if (!string.Equals(current, Path.GetFullPath(bundled).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    && !IsLunaStreamer(config.AlvrFolder))
                {
                    try
                    {
                        // The marker file makes the session copy happen once. Once it exists,
                        // later switches never overwrite the bundled session again, and its
                        // content records which folder was imported.
                        string marker = Path.Combine(bundled, "lunaquest-settings-imported");
                        string oldSession = AlvrInstall.SessionPath(config.AlvrFolder);
                        if (!File.Exists(marker) && File.Exists(oldSession))
                        {
                            // Overwrites the bundled session with the session of the previously
                            // configured install.
                            File.Copy(oldSession, AlvrInstall.SessionPath(bundled), true);
                            File.WriteAllText(marker, config.AlvrFolder);
                        }
                        Log("ALVR fourni avec LunaQuest utilisé, avec tes réglages de " + config.AlvrFolder + ".");
                    }
                    catch (Exception ex) { Log("Réglages ALVR non repris : " + ex.Message); }
                    // The config switches even when the copy threw, so in this branch the
                    // configured folder always ends on the bundled install.
                    config.AlvrFolder = bundled;
                    config.Save();
                }
            }

            // Covers a first run or a moved install. Find may return null, which is stored as an
            // empty string that IsValidFolder and later checks treat as missing.
            if (!AlvrInstall.IsValidFolder(config.AlvrFolder))
            {
                config.AlvrFolder = AlvrInstall.Find() ?? "";
                config.Save();
            }
            // Adb.Path stays null when adb is not found. TakeSnapshot then reports no adb and
            // skips every device query.
            Adb.Path = Adb.Find();
            Log(Adb.Path != null ? "ADB trouvé : " + Adb.Path : "ADB introuvable : clique sur « Installer ADB ».");
            Log(config.AlvrFolder != "" ? "ALVR trouvé : " + config.AlvrFolder : "ALVR introuvable : clique sur « Dossier ALVR… ».");

            // The sound device query runs off the UI thread. DetectVbCable posts the mic hint
            // update back when it is done.
            Task.Run(() => DetectVbCable());
            LoadSettingsUi();

            // Two-second poll. Poll skips a tick while the previous snapshot is still running,
            // since each adb call may take up to 8 s.
            timer = new Timer { Interval = 2000 };
            timer.Tick += (s, ev) => Poll();
            timer.Start();
            // Immediate first poll, so the rows are filled before the first tick.
            Poll();

            UpdateVrLink();
            // The port is read from the session. If the session is missing or unreadable, the
            // previous AlvrLink.Port stays.
            try { AlvrLink.Port = AlvrSession.Load(AlvrInstall.SessionPath(config.AlvrFolder)).WebServerPort; } catch { }
            AlvrLink.Start();

            // Perfs d'ALVR et batteries des appareils, chaque seconde.
            statsTimer = new Timer { Interval = 1000 };
            statsTimer.Tick += delegate { StatsTick(); };
            statsTimer.Start();

            BuildTray();
            Task.Run(() => CheckForUpdate());

            // Animation des feuilles et du titre.
            fxTimer = new Timer { Interval = 40 };
            // 40 ms frames, about 25 per second, drive the leaves, the title glitch and the scope.
            fxTimer.Tick += delegate { Animate(); };
            fxTimer.Start();

            // Cleanup on close: it stops a running recording, hides the tray icon, stops the
            // desktop viewer, and restores normal headset sleep if keep-awake is on and the last
            // snapshot had a ready headset. All of this runs on the UI thread, so the adb
            // broadcast can hold up closing for its 8 s timeout.
            FormClosing += delegate {
                if (recording) AlvrLink.Request("StopRecording");
                if (tray != null) tray.Visible = false;
                desktopViewer.Stop();
                if (config.KeepAwake && last.Ready) SetKeepAwake(last.Serial, false);
            };
        }

        /// <summary>
        /// Native window-attribute call used by OnHandleCreated. Its HRESULT is ignored.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Runs once the native handle exists, which the attribute calls need. Each call passes a
        /// 4-byte int: the dark flag (0 for light themes), then the caption and text colours
        /// converted with ColorTranslator.ToWin32. Any exception is swallowed and leaves the
        /// default title bar.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Titre de la fenêtre soigné, dans les couleurs de l'appli.
            try
            {
                int dark = Theme.IsLight ? 0 : 1;
                DwmSetWindowAttribute(Handle, 20, ref dark, 4);
                int caption = ColorTranslator.ToWin32(Theme.NightTop);
                DwmSetWindowAttribute(Handle, 35, ref caption, 4);
                int text = ColorTranslator.ToWin32(Theme.Text);
                DwmSetWindowAttribute(Handle, 36, ref text, 4);
            }
            catch { }
        }

        // Étiquette transparente ajoutée à une page.
        private Label AddLabel(int pageIndex, string text, Font font, Color color, int x, int y, int width = 0)
        {
            var l = new TLabel { Text = text, Font = font, ForeColor = color, BackColor = Color.Transparent,
                                 Location = new Point(x, y) };
            // With a width, the label is fixed to that width and one line tall (font height + 4).
            // Without one, it sizes itself to its text.
            if (width > 0) { l.AutoSize = false; l.Size = new Size(width, font.Height + 4); }
            else l.AutoSize = true;
            AddTo(pageIndex, l);
            return l;
        }

        // Contrôle directement sur la fenêtre (barre latérale) ou sur une page.
        private T AddTo<T>(int pageIndex, T c) where T : Control
        {
            // Every control is added to the form itself; a page is only a list used to toggle
            // visibility. Index -1 keeps a control out of every list, so it is always shown.
            Controls.Add(c);
            if (pageIndex >= 0) pages[pageIndex].Add(c);
            return c;
        }

        private MoonButton AddButton(int pageIndex, string text, bool primary, int x, int y, int w, int h)
            => AddTo(pageIndex, new MoonButton(text, primary) { Location = new Point(x, y), Size = new Size(w, h) });

        /// <summary>
        /// Nav buttons are centred in the 80 px sidebar. The first three are stacked 60 px apart
        /// from the top and the last two are anchored to the bottom: with the 760 px client height,
        /// Paramètres sits at y 626 and Guide at y 686.
        /// </summary>
        private void BuildSidebar()
        {
            navTip = new NavTip();
            Controls.Add(navTip);
            var buttons = new[]
            {
                new NavButton("plug", "Connexion"),
                new NavButton("sliders", "Réglages ALVR"),
                new NavButton("body", "Corps et trackers"),
                new NavButton("gear", "Paramètres"),
                new NavButton("book", "Guide"),
            };
            // Guide et Paramètres sont collés au bas : le Guide est l'aide permanente,
            // le plus bas possible ; Paramètres, juste au-dessus.
            int[] tops = { 96, 156, 216, ClientSize.Height - 52 - 22 - 60, ClientSize.Height - 52 - 22 };
            navPages = new[] { 0, 1, 3, 4, 2 }; // Paramètres ouvre la page Langue, Guide ouvre les étapes
            nav = buttons;
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copied into locals so that each handler captures its own page and button, not
                // the shared loop variable.
                int index = navPages[i];
                var b = buttons[i];
                b.Location = new Point((SidebarWidth - b.Width) / 2, tops[i]);
                b.Click += delegate { ShowPage(index); };
                // Nom de l'onglet maison, au lieu de l'infobulle Windows tout en blanc.
                b.MouseEnter += delegate { navTip.Text = b.Text; navTip.ShowNext(b); };
                b.MouseLeave += delegate { navTip.Visible = false; };
                AddTo(-1, b);
            }
        }

        private void BuildConnectionPage()
        {
            // These card rectangles match the control positions below and the highlight rectangles
            // in TourSteps, which reuse the same coordinates.
            cards[0].Add(new Card(104, 116, 470, 368, "État")); // onglet Connexion
            cards[0].Add(new Card(590, 116, 482, 368, "Actions"));
            cards[0].Add(new Card(104, 500, 968, 232, "Journal"));

            // « Batterie » s'écrirait par-dessus l'intitulé « Casque » : la valeur passe
            // tout à droite de la carte.
            battery = AddLabel(0, "", Theme.Small, Theme.Soft, 404, 128, 150);
            battery.TextAlign = ContentAlignment.MiddleRight;

            // Row order matches the dots and values index that Apply uses. Rows are 42 px apart
            // starting at y 168.
            string[] labels = { "ADB", "Casque", "ALVR (casque)", "Tunnel USB", "ALVR (PC)", "SteamVR" };
            for (int i = 0; i < labels.Length; i++)
            {
                int y = 168 + i * 42;
                dots[i] = AddTo(0, new StatusDot { Location = new Point(122, y) });
                AddLabel(0, labels[i], Theme.Body, Theme.Soft, 150, y);
                // Values start as an ellipsis until the first Apply fills them.
                values[i] = AddLabel(0, "…", Theme.BodyBold, Theme.Text, 280, y - 1, 280);
            }

            // Performances du jeu : relevées par AlvrLink, vides tant qu'un casque n'est pas connecté.
            lblPerf = AddLabel(0, "", Theme.Small, Theme.Dim, 124, 424, 430);
            // Two lines tall, because StatsTick writes the stats and then a headset hint on a
            // second line.
            lblPerf.Height = Theme.Small.Height * 2 + 6;

            btnConnect = AddButton(0, "Connecter", true, 610, 158, 318, 60);
            btnRecord = AddButton(0, "Filmer", false, 940, 158, 112, 60);
            btnRecord.Click += delegate { ToggleRecording(); };
            // The click follows connectedState, which Apply keeps in step with the real tunnel
            // state.
            btnConnect.Click += delegate { if (connectedState) RunBusy(FullDisconnect); else RunBusy(Connect); };
            btnAdb = AddButton(0, "Installer ADB", false, 610, 234, 215, 42);
            btnAdb.Click += delegate { RunBusy(InstallAdb); };
            btnApk = AddButton(0, "Installer l'appli casque", false, 837, 234, 215, 42);
            // Not wrapped in RunBusy, because InstallApk may first show a file dialog on the UI
            // thread; it then calls RunBusy itself.
            btnApk.Click += delegate { InstallApk(); };
            btnFolder = AddButton(0, "Dossier ALVR…", false, 610, 286, 215, 42);
            btnFolder.Click += delegate { PickAlvrFolder(); };
            btnRestartVr = AddButton(0, "Relancer SteamVR", false, 837, 286, 215, 42);
            btnRestartVr.Click += delegate { RunBusy(RestartSteamVr); };

            // Each option toggle writes config at once.
            tglAuto = AddTo(0, new ToggleSwitch("Connexion automatique au branchement") { Location = new Point(612, 344), Size = new Size(440, 28), Checked = config.AutoConnect });
            tglAuto.CheckedChanged += delegate { config.AutoConnect = tglAuto.Checked; config.Save(); };
            tglAwake = AddTo(0, new ToggleSwitch("Garder le casque éveillé (évite les jeux figés)") { Location = new Point(612, 376), Size = new Size(440, 28), Checked = config.KeepAwake });
            // The setting is saved first. A ready headset then gets the broadcast on a pool
            // thread, with the serial and the state copied into locals, so the handler never waits
            // for adb.
            tglAwake.CheckedChanged += delegate
            {
                config.KeepAwake = tglAwake.Checked;
                config.Save();
                if (last.Ready)
                {
                    string serial = last.Serial;
                    bool on = tglAwake.Checked;
                    Task.Run(delegate { SetKeepAwake(serial, on); });
                }
            };
            tglDesktop = AddTo(0, new ToggleSwitch("Écran du PC dans le casque (2× menu gauche)") { Location = new Point(612, 408), Size = new Size(440, 28), Checked = config.DesktopViewer });
            // Turning the desktop view off only changes the flag. UpdateVrLink pushes the flag
            // into the viewer, which keeps running.
            tglDesktop.CheckedChanged += delegate { config.DesktopViewer = tglDesktop.Checked; config.Save(); UpdateVrLink(); if (!tglDesktop.Checked) Log("Écran PC désactivé."); };
            tglStartup = AddTo(0, new ToggleSwitch("Lancer avec Windows (icône près de l'horloge)") { Location = new Point(612, 440), Size = new Size(440, 28), Checked = Startup.Enabled });
            // Errors from setting Startup.Enabled are logged instead of raised.
            tglStartup.CheckedChanged += delegate
            {
                try { Startup.Enabled = tglStartup.Checked; Log(tglStartup.Checked ? "LunaQuest se lancera avec Windows, en discret près de l'horloge." : "LunaQuest ne se lancera plus avec Windows."); }
                catch (Exception ex) { Log("Impossible de changer le lancement avec Windows : " + ex.Message); }
            };

            log = AddTo(0, new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.None, BorderStyle = BorderStyle.None,
                BackColor = Theme.Field, ForeColor = Theme.Soft, Font = Theme.Mono,
                Location = new Point(126, 542), Size = new Size(924, 170)
            });
            // Registered so that OnPaint draws a field frame around the log.
            fields.Add(log);
        }

        private void BuildSettingsPage()
        {
            cards[1].Add(new Card(104, 116, 470, 352, "Image")); // onglet Réglages ALVR
            cards[1].Add(new Card(590, 116, 482, 352, "Son, manettes et image"));
            cards[1].Add(new Card(104, 484, 470, 112, "Casque filaire"));
            cards[1].Add(new Card(590, 484, 482, 112, "Mes préréglages"));

            // Gauche : la qualité de l'image.
            AddLabel(1, "Images par seconde (Hz)", Theme.Body, Theme.Soft, 124, 150);
            // Button order matches FpsChoices.
            segFps = AddTo(1, new Segmented(new[] { "72", "80", "90", "120" }) { Location = new Point(124, 174), Size = new Size(430, 38) });

            AddLabel(1, "Débit vidéo", Theme.Body, Theme.Soft, 124, 228);
            lblBitrate = AddLabel(1, "", Theme.BodyBold, Theme.Text, 404, 227, 150);
            lblBitrate.TextAlign = ContentAlignment.MiddleRight;
            // Slider from 20 to 300 Mbit/s in steps of 5. Its label is rewritten on every
            // ValueChanged.
            sldBitrate = AddTo(1, new MoonSlider(20, 300, 5) { Location = new Point(122, 252), Size = new Size(434, 30) });

            AddLabel(1, "Codec", Theme.Body, Theme.Soft, 124, 296);
            // Codec dans la carte de gauche, au-dessus de la résolution.
            segCodec = AddTo(1, new Segmented(new[] { "H.264", "HEVC", "AV1" }) { Location = new Point(124, 320), Size = new Size(430, 38) });
            AddLabel(1, "Résolution par œil (largeur en pixels)", Theme.Body, Theme.Soft, 124, 374);
            // Button order matches EyeWidths.
            segRes = AddTo(1, new Segmented(new[] { "1680", "2064", "2448", "2880", "3264", "3840" }) { Location = new Point(124, 398), Size = new Size(430, 38) });

            // Droite : ce que le casque envoie et lit.
            tglGameAudio = AddTo(1, new ToggleSwitch("Son du jeu dans le casque") { Location = new Point(610, 156), Size = new Size(440, 28) });
            tglMic = AddTo(1, new ToggleSwitch("Micro du casque") { Location = new Point(610, 200), Size = new Size(440, 28) });
            // Filled by UpdateMicHint from the audio cable flag and the mic toggle.
            lblMicHint = AddLabel(1, "", Theme.Small, Theme.Dim, 666, 230, 390);
            tglSkeleton = AddTo(1, new ToggleSwitch("Mains squelettiques (suivi des mains)") { Location = new Point(610, 266), Size = new Size(440, 28) });
            AddLabel(1, "À laisser activé : sans lui, une manette peut manquer.", Theme.Small, Theme.Dim, 666, 296, 390);

            // Image et suivi de la tête.
            tglFoveation = AddTo(1, new ToggleSwitch("Fovéation (bords de l'image moins nets)") { Location = new Point(610, 326), Size = new Size(440, 28) });
            AddLabel(1, "Plus léger pour le câble, mais l'image paraît baveuse.", Theme.Small, Theme.Dim, 666, 354, 390);
            tglZone = AddTo(1, new ToggleSwitch("Mémoire de zone (trackers)") { Location = new Point(610, 384), Size = new Size(440, 28) });
            AddLabel(1, "Garde la calibration des trackers entre les sessions.", Theme.Small, Theme.Dim, 666, 412, 390);

            // Casque filaire : nom du casque à enregistrer pour le câble.
            AddLabel(1, "Nom du casque (ex. 1234.client.alvr)", Theme.Body, Theme.Soft, 124, 518);
            // Only used to add a new wired client. LoadSettingsUi empties it, and CaptureUi passes
            // its trimmed text as NewClient.
            txtHostname = AddTo(1, new TextBox
            {
                BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 10.5f), Location = new Point(130, 552), Size = new Size(200, 24)
            });
            fields.Add(txtHostname);
            // Lists the registered wired clients. LoadSettingsUi fills it.
            lblClients = AddLabel(1, "", Theme.Small, Theme.Soft, 352, 554, 210);

            // Préréglages : un jeu de réglages par nom.
            presets = new PresetStore(Path.Combine(appDir, "LunaQuest.presets"));
            // The presets live in their own file next to the executable, apart from the streamer
            // session. The combo is editable, and its typed text is the name used to save, load
            // and delete.
            cmbPresets = AddTo(1, new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat, BackColor = Theme.Field,
                ForeColor = Theme.Text, Font = new Font("Segoe UI", 10f), Location = new Point(616, 518), Size = new Size(430, 26)
            });
            fields.Add(cmbPresets);
            btnPresetLoad = AddButton(1, "Charger", false, 610, 556, 140, 30);
            btnPresetLoad.Click += delegate { LoadPreset(); };
            btnPresetSave = AddButton(1, "Sauvegarder", false, 758, 556, 150, 30);
            btnPresetSave.Click += delegate { SavePreset(); };
            btnPresetDelete = AddButton(1, "Supprimer", false, 916, 556, 136, 30);
            btnPresetDelete.Click += delegate { DeletePreset(); };
            // Fills the list with no name selected.
            RefreshPresetList(null);

            // One status line shared by the settings and the presets.
            lblSettingsStatus = AddLabel(1, "", Theme.Small, Theme.Soft, 106, 636, 560);
            btnOpenAlvr = AddButton(1, "Ouvrir ALVR (avancé)", false, 682, 620, 200, 46);
            btnOpenAlvr.Click += delegate { OpenAlvrDashboard(); };
            btnSave = AddButton(1, "Enregistrer", true, 892, 620, 180, 46);
            btnSave.Click += delegate { SaveSettings(); };

            // Every control edit marks the page dirty. The mic toggle also refreshes the cable
            // hint, and the slider rewrites its label before marking.
            EventHandler dirty = delegate { MarkDirty(); };
            segFps.SelectionChanged += dirty;
            segCodec.SelectionChanged += dirty;
            segRes.SelectionChanged += dirty;
            tglGameAudio.CheckedChanged += dirty;
            tglMic.CheckedChanged += delegate { MarkDirty(); UpdateMicHint(); };
            tglSkeleton.CheckedChanged += dirty;
            tglFoveation.CheckedChanged += dirty;
            tglZone.CheckedChanged += dirty;
            sldBitrate.ValueChanged += delegate { lblBitrate.Text = sldBitrate.Value + " Mbit/s"; MarkDirty(); };
            txtHostname.TextChanged += dirty;
        }

        private void BuildPreferencesPage()
        {
            // Language and theme changes are only written to config and take effect after a
            // restart, which AskRestart offers.
            cards[4].Add(new Card(104, 116, 968, 124, "Langue"));
            cards[4].Add(new Card(104, 256, 968, 272, "Thème"));
            cards[4].Add(new Card(104, 544, 968, 188, "Démarrage"));

            segLanguage = AddTo(4, new Segmented(Lang.Names) { Location = new Point(124, 166), Size = new Size(560, 40) });
            // A code missing from Lang.Codes gives -1, which is clamped to the first language.
            segLanguage.SelectedIndex = Math.Max(0, Array.IndexOf(Lang.Codes, Lang.Code));
            segLanguage.SelectionChanged += delegate
            {
                string code = Lang.Codes[segLanguage.SelectedIndex];
                // Choosing the language already saved in config does nothing, so no restart prompt
                // appears.
                if (code == config.Language) return;
                config.Language = code;
                config.Save();
                AskRestart();
            };
            var infoLang = AddLabel(4, "La langue et le thème s'appliquent au redémarrage de LunaQuest.", Theme.Small, Theme.Dim, 706, 166, 346);
            infoLang.Height = Theme.Small.Height * 2 + 8;

            for (int i = 0; i < Theme.Names.Length; i++)
            {
                // Swatches in rows of four, 234 px apart across and 110 px down: index 4 starts
                // the second row at (124, 410).
                var sw = AddTo(4, new ThemeSwatch(Theme.Names[i], Theme.Labels[i])
                { Location = new Point(124 + (i % 4) * 234, 300 + (i / 4) * 110) });
                sw.Selected = Theme.Names[i] == Theme.Current;
                sw.Click += delegate
                {
                    // Clicking the saved theme does nothing. Otherwise only the clicked swatch
                    // stays selected.
                    if (sw.ThemeName == config.Theme) return;
                    foreach (var other in swatches) other.Selected = other == sw;
                    config.Theme = sw.ThemeName;
                    config.Save();
                    AskRestart();
                };
                swatches.Add(sw);
            }

            // Only controls the automatic intro at start. The button below plays it whatever this
            // setting says.
            var tglIntro = AddTo(4, new ToggleSwitch("Animation au démarrage (coup de sabre)") { Location = new Point(124, 590), Size = new Size(520, 28), Checked = config.Intro });
            tglIntro.CheckedChanged += delegate { config.Intro = tglIntro.Checked; config.Save(); };
            var btnIntro = AddButton(4, "Voir l'animation", false, 124, 636, 240, 42);
            btnIntro.Click += delegate { PlayIntro(false); };
            var btnTour = AddButton(4, "Revoir le tutoriel", false, 376, 636, 240, 42);
            btnTour.Click += delegate { StartTour(); };
            lblPrefStatus = AddLabel(4, "", Theme.Small, Theme.Soft, 124, 694, 920);
        }

        /// <summary>
        /// The status is set before asking, so answering No still shows that the choice was saved.
        /// The tray icon is hidden before Application.Restart so it leaves together with this
        /// instance.
        /// </summary>
        private void AskRestart()
        {
            lblPrefStatus.Text = "Enregistré. Redémarre LunaQuest pour appliquer.";
            if (MessageBox.Show(this, Lang.T("LunaQuest doit redémarrer pour appliquer ce changement.\n\nRedémarrer maintenant ?"),
                "LunaQuest", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            if (tray != null) tray.Visible = false;
            Application.Restart();
        }

        /// <summary>
        /// A tray start skips both the intro and the tutorial. Otherwise the intro plays and chains
        /// to the tutorial if it was never completed, or the tutorial runs alone when the intro is
        /// off.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (startHidden) return; // lancé en discret avec Windows : pas d'animation
            if (config.Intro) PlayIntro(!config.TutorialSeen);
            else if (!config.TutorialSeen) StartTour();
        }

        // Capture de la zone cliente, sans l'animation ni le tutoriel par-dessus.
        public Bitmap SnapshotClient()
        {
            // The overlays are hidden during the capture and shown again afterwards, so the caller
            // gets the bare page. DrawToBitmap renders the whole window, frame included, so the
            // client area is cropped out of it. The source offset is the client origin on screen
            // minus the window's top-left: a window at (100, 100) with its client at (108, 131) is
            // cropped from (8, 31). The caller owns the returned bitmap.
            bool introShown = intro != null && intro.Visible;
            bool tourShown = tour != null && tour.Visible;
            if (introShown) intro.Visible = false;
            if (tourShown) tour.Visible = false;
            var origin = PointToScreen(Point.Empty);
            var source = new Rectangle(origin.X - Left, origin.Y - Top, ClientSize.Width, ClientSize.Height);
            var capture = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (var shot = new Bitmap(Width, Height))
            {
                DrawToBitmap(shot, new Rectangle(0, 0, Width, Height));
                using (var g = Graphics.FromImage(capture))
                    g.DrawImage(shot, new Rectangle(Point.Empty, ClientSize), source, GraphicsUnit.Pixel);
            }
            if (introShown) intro.Visible = true;
            if (tourShown) tour.Visible = true;
            return capture;
        }

        /// <summary>
        /// Does nothing while an intro or tutorial is running. The intro always starts on the
        /// connection page and covers the whole client area. On Finished it removes and disposes
        /// itself and clears intro before it may start the tutorial, because StartTour refuses to
        /// run while intro is set.
        /// </summary>
        private void PlayIntro(bool thenTour)
        {
            if (intro != null || tour != null) return;
            ShowPage(0);
            intro = new IntroOverlay(this) { Bounds = ClientRectangle };
            Controls.Add(intro);
            intro.BringToFront();
            intro.Finished += delegate
            {
                Controls.Remove(intro);
                intro.Dispose();
                intro = null;
                if (thenTour) StartTour();
            };
            intro.Start();
        }

        // intro non nulle = déjà en cours : on ne l'écrase pas.
        public void StartTour()
        {
            // When the tutorial finishes, its overlay is removed, the connection page is shown
            // again and TutorialSeen is saved, so OnShown does not start it again on the next
            // launch.
            if (tour != null || intro != null) return;
            tour = new TutorialOverlay(this, TourSteps()) { Bounds = ClientRectangle };
            Controls.Add(tour);
            tour.BringToFront();
            tour.Finished += delegate
            {
                Controls.Remove(tour);
                tour.Dispose();
                tour = null;
                ShowPage(0);
                config.TutorialSeen = true;
                config.Save();
            };
            tour.Start();
        }

        // Appelé par l'overlay : montre la bonne page avant de viser un contrôle.
        public void ShowPageForTour(int index)
        {
            // Skips ShowPage when the page is already on screen, avoiding a data reload and a
            // title glitch at every step.
            if (page != index) ShowPage(index);
        }

        /// <summary>
        /// Each step gives a page index and a highlight rectangle in client coordinates; the first
        /// step passes Rectangle.Empty. Most rectangles repeat the card bounds of their page, and
        /// the last one frames the Guide button using the same bottom offset as BuildSidebar.
        /// </summary>
        private List<TourStep> TourSteps()
        {
            int guideTop = ClientSize.Height - 52 - 22;
            return new List<TourStep>
            {
                new TourStep(0, Rectangle.Empty, "Bienvenue dans LunaQuest",
                    "Joue à tes jeux PC VR sur ton Quest par câble USB. Voici un tour rapide de l'appli : il avance tout seul, ou clique pour passer à la suite."),
                new TourStep(0, new Rectangle(12, 90, 56, 190), "Le menu",
                    "Une icône par partie de l'appli. Passe la souris dessus pour voir son nom."),
                new TourStep(0, new Rectangle(104, 116, 470, 368), "État en direct",
                    "ADB, le casque, ALVR, le tunnel USB et SteamVR : tu vois d'un coup d'œil ce qui est prêt. Les perfs du jeu s'affichent en bas."),
                new TourStep(0, new Rectangle(604, 150, 456, 76), "Connecter et filmer",
                    "Un clic ouvre le tunnel USB, SteamVR et l'appli du casque. Le bouton Filmer enregistre ta session en vidéo."),
                new TourStep(0, new Rectangle(604, 338, 456, 136), "Options",
                    "Connexion automatique, casque toujours éveillé, écran du PC dans le casque et lancement avec Windows."),
                new TourStep(0, new Rectangle(104, 500, 968, 232), "Journal",
                    "Tout ce que fait LunaQuest s'affiche ici, avec les éventuels problèmes et comment les régler."),
                new TourStep(1, new Rectangle(104, 116, 470, 352), "Réglages ALVR",
                    "Images par seconde, débit, codec et résolution, sans ouvrir ALVR."),
                new TourStep(1, new Rectangle(590, 484, 482, 112), "Mes préréglages",
                    "Enregistre tes réglages pour chaque jeu et recharge-les en un clic."),
                new TourStep(3, new Rectangle(104, 116, 560, 396), "Corps et trackers",
                    "FBE Unique pour estimer tout le corps avec le casque, ou FBT avec tes vrais trackers Vive."),
                new TourStep(3, new Rectangle(680, 116, 392, 616), "Aperçu en direct",
                    "Tes appareils en 3D, leur suivi et leur batterie. En bas : allumer ou éteindre tes base stations."),
                new TourStep(4, new Rectangle(104, 116, 968, 412), "Paramètres",
                    "Choisis la langue et le thème de LunaQuest."),
                new TourStep(2, new Rectangle(12, guideTop - 4, 56, 60), "Guide",
                    "Le guide pas à pas est toujours ici, en bas à gauche. Dans le casque, enfonce les deux joysticks pour voir les perfs. Bon jeu !"),
            };
        }

        /// <summary>
        /// Title and text pairs. PaintGuide draws them numbered from 01 and translates both with
        /// Lang.T at paint time.
        /// </summary>
        private static readonly string[,] GuideSteps =
        {
            { "Active le mode développeur", "Appli Meta Horizon sur ton téléphone › Appareils › ton casque › Mode développeur." },
            { "Installe SteamVR", "Sur Steam, installe SteamVR (gratuit) et lance-le une fois. La partie PC d'ALVR est déjà incluse dans LunaQuest : rien d'autre à télécharger." },
            { "Prépare le casque", "Onglet Connexion : Installer ADB, branche le casque avec le câble USB, puis accepte le débogage USB qui s'affiche dans le casque." },
            { "Installe l'appli du casque", "Clique sur Installer l'appli casque : LunaQuest Client, fourni avec LunaQuest, s'installe et s'enregistre tout seul. Rien à recopier." },
            { "Joue !", "Clique sur Connecter : LunaQuest ouvre le tunnel USB, SteamVR et l'appli du casque. Ensuite, il suffit de brancher le casque." },
            { "En cas de souci", "Jeu figé : garde le casque éveillé. Saccades : baisse le débit. Pas de son : active Son du jeu. Une manette absente : active les mains squelettiques." },
        };

        private void BuildGuidePage()
        {
            cards[2].Add(new Card(104, 116, 968, 616, "Premiers pas"));

            // Opens the help page next to the executable with its default handler. A missing file
            // shows a message instead.
            AddButton(2, "Ouvrir le tutoriel complet", false, 828, 670, 224, 42).Click += delegate
            {
                string path = Path.Combine(appDir, "Tutoriel.html");
                if (File.Exists(path)) Process.Start(path);
                else MessageBox.Show(this, Lang.T("Le fichier Tutoriel.html n'est pas à côté de LunaQuest.exe."), "LunaQuest");
            };
        }

        /// <summary>
        /// Mode changes are ignored while loadingBody is set, so LoadBodyUi can set the selection
        /// without marking the page dirty.
        /// </summary>
        private void BuildBodyPage()
        {
            segBodyMode = AddTo(3, new Segmented(BodyModeNames) { Location = new Point(104, 116), Size = new Size(560, 40) });
            segBodyMode.SelectionChanged += delegate { if (!loadingBody) BodyModeChanged(true); };
            // Shows the mode actually saved, which can differ from the selected button until the
            // mode is applied.
            lblBodyModeActive = AddLabel(3, "", Theme.Small, Theme.Soft, 104, 164, 560);

            cards[3].Add(new Card(104, 192, 560, 320, "Réglages du mode"));
            cards[3].Add(new Card(104, 528, 560, 140, "Décalages des trackers virtuels"));
            cards[3].Add(new Card(680, 116, 392, 616, "Aperçu en direct"));

            lblBodyModeText = AddLabel(3, "", Theme.Body, Theme.Soft, 124, 232, 520);
            lblBodyModeText.AutoSize = false;
            lblBodyModeText.Size = new Size(520, 62);

            // Joint toggles fill two columns, 260 px apart with rows 36 px apart. lblRealTrackers
            // sits in the same area, and BodyModeChanged shows one or the other.
            for (int i = 0; i < tglJoints.Length; i++)
            {
                int col = i % 2, row = i / 2;
                tglJoints[i] = AddTo(3, new ToggleSwitch(BodyConfig.JointLabels[i]) { Location = new Point(124 + col * 260, 302 + row * 36), Size = new Size(250, 28) });
                tglJoints[i].CheckedChanged += delegate { if (!loadingBody) MarkBodyDirty(); };
            }
            lblRealTrackers = AddLabel(3, "", Theme.Small, Theme.Soft, 124, 296, 520);
            lblRealTrackers.AutoSize = false;
            lblRealTrackers.Size = new Size(520, 190);

            cmbOffsetJoint = AddTo(3, new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Field,
                ForeColor = Theme.Text, Font = new Font("Segoe UI", 10f), Location = new Point(128, 568), Size = new Size(196, 26)
            });
            // Liste maison : le déroulant natif affiche un fond blanc et ignorait
            // les couleurs de la police.
            cmbOffsetJoint.DrawMode = DrawMode.OwnerDrawFixed;
            // Owner draw fills the selected item with the accent colour and the others with the
            // field colour. e.Index is -1 when there is no item to draw, and then only the fill is
            // painted.
            cmbOffsetJoint.DrawItem += delegate (object sender, DrawItemEventArgs e) {
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (var fill = new SolidBrush(selected ? Theme.Electric : Theme.Field))
                    e.Graphics.FillRectangle(fill, e.Bounds);
                if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, cmbOffsetJoint.Items[e.Index].ToString(),
                    cmbOffsetJoint.Font, e.Bounds, Theme.Text, TextFormatFlags.VerticalCenter);
            };
            // Items are translated labels in the order of BodyConfig.Joints, so the selected index
            // picks the joint in ShowOffsets and OffsetChanged.
            foreach (string label in BodyConfig.JointLabels) cmbOffsetJoint.Items.Add(Lang.T(label));
            cmbOffsetJoint.SelectedIndex = 0;
            cmbOffsetJoint.SelectedIndexChanged += delegate { ShowOffsets(); };
            fields.Add(cmbOffsetJoint);

            string[] axisLabels = { "Côté (cm)", "Hauteur (cm)", "Avant (cm)", "Rot. X (°)", "Rot. Y (°)", "Rot. Z (°)" };
            // Three position offsets in centimetres (±50, step 0.5, one decimal) and then three
            // rotations in degrees (±180, step 5), three per row. The loop index is copied so each
            // handler knows its axis.
            for (int i = 0; i < 6; i++)
            {
                int index = i, col = i % 3, row = i / 3;
                AddLabel(3, axisLabels[i], Theme.Small, Theme.Soft, 348 + col * 104, 552 + row * 52, 100);
                numOffsets[i] = AddTo(3, new NumericUpDown
                {
                    Minimum = i < 3 ? -50 : -180, Maximum = i < 3 ? 50 : 180, DecimalPlaces = i < 3 ? 1 : 0,
                    Increment = i < 3 ? 0.5m : 5m, BorderStyle = BorderStyle.None, BackColor = Theme.Field,
                    ForeColor = Theme.Text, Font = new Font("Segoe UI", 10f), Location = new Point(352 + col * 104, 572 + row * 52),
                    Size = new Size(84, 24), TextAlign = HorizontalAlignment.Center
                });
                numOffsets[i].ValueChanged += delegate { OffsetChanged(index); };
                fields.Add(numOffsets[i]);
            }
            var reset = AddButton(3, "Remettre à zéro", false, 124, 616, 204, 34);
            // Each assignment that changes a value raises ValueChanged, so OffsetChanged saves
            // body.json once for every axis that was not already zero.
            reset.Click += delegate { for (int i = 0; i < 6; i++) numOffsets[i].Value = 0; };

            lblBodyStatus = AddLabel(3, "", Theme.Small, Theme.Soft, 106, 694, 350);
            btnBodySave = AddButton(3, "Activer ce mode", true, 464, 682, 200, 44);
            btnBodySave.Click += delegate { SaveBody(); };

            // Visionneuse des trackers : SteamVR doit tourner, sinon pas d'aperçu.
            trackerPreview = AddTo(3, new TrackerPreview { Location = new Point(696, 152), Size = new Size(360, 480) });
            // Read by AutoBaseStations on connect and on disconnect.
            var tglBasesAuto = AddTo(3, new ToggleSwitch("Bases automatiques en FBT (connexion / fin)") { Location = new Point(698, 638), Size = new Size(356, 28), Checked = config.BasesAuto });
            tglBasesAuto.CheckedChanged += delegate { config.BasesAuto = tglBasesAuto.Checked; config.Save(); };
            btnBaseOn = AddButton(3, "Allumer les bases", false, 696, 672, 176, 34);
            btnBaseOff = AddButton(3, "Éteindre les bases", false, 880, 672, 176, 34);
            btnBaseOn.Click += delegate { SetBasePower(true); };
            btnBaseOff.Click += delegate { SetBasePower(false); };
            // Also shows the outcome of SetBasePower.
            lblBase = AddLabel(3, "Base stations 2.0, par le Bluetooth du PC.", Theme.Small, Theme.Dim, 696, 710, 360);
            // Preview ticks every 16 ms. UpdateVrLink enables this timer only while the body page
            // is shown.
            previewTimer = new Timer { Interval = 16 };
            previewTimer.Tick += delegate { trackerPreview.Tick(); };
        }

        private string SelectedBodyMode
        {
            // With no selection it falls back to the first mode.
            get { return BodyModes[Math.Max(0, segBodyMode.SelectedIndex)]; }
        }

        /// <summary>
        /// Shows the joint toggles for fbe and the real-tracker list for fbt. On a user switch to
        /// fbe every joint is turned on, with loadingBody muting the per-toggle handlers so the
        /// page is marked dirty only once. LoadBodyUi passes false and keeps the loaded joints.
        /// </summary>
        private void BodyModeChanged(bool userChange)
        {
            string mode = SelectedBodyMode;
            lblBodyModeText.Text = BodyModeTexts[segBodyMode.SelectedIndex];
            bool estimated = mode == "fbe";
            bool real = mode == "fbt";
            foreach (var t in tglJoints) t.Visible = estimated;
            lblRealTrackers.Visible = real;
            if (userChange)
            {
                loadingBody = true;
                if (estimated) SetJoints(BodyConfig.Joints); // Tout le corps : FBE couvre toutes les articulations
                loadingBody = false;
                MarkBodyDirty();
            }
        }

        // Coche uniquement les articulations listées.
        private void SetJoints(params string[] on)
        {
            // A joint is checked when its name appears in on and cleared otherwise. With no
            // arguments every toggle is cleared.
            for (int i = 0; i < BodyConfig.Joints.Length; i++)
                tglJoints[i].Checked = Array.IndexOf(on, BodyConfig.Joints[i]) >= 0;
        }

        /// <summary>
        /// Only flags the page; nothing is written until SaveBody runs.
        /// </summary>
        private void MarkBodyDirty()
        {
            lblBodyStatus.Text = "Clique sur « Activer ce mode » pour l'appliquer.";
            lblBodyStatus.ForeColor = Theme.Orange;
        }

        // ALVR version LunaQuest : son driver lit body.json.
        private static bool IsLunaStreamer(string folder)
        {
            // Reads the whole driver library as ASCII text and looks for body.json inside it. A
            // missing file, an unreadable folder or a null path all give false.
            try
            {
                string dll = Path.Combine(folder, @"bin\win64\driver_alvr_server.dll");
                return File.Exists(dll) && System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(dll)).Contains("body.json");
            }
            catch { return false; }
        }

        /// <summary>
        /// loadingBody stays set for the whole fill, so no handler marks the page dirty or saves
        /// offsets meanwhile.
        /// </summary>
        private void LoadBodyUi()
        {
            loadingBody = true;
            body = BodyConfig.Load();
            // Fusion FBT+FBE retirée : rabat vers FBT si besoin.
            if (body.Mode == "mix")
            {
                // A stored mix mode is rewritten as fbt with every estimated joint off, then
                // saved. If the save fails the error is ignored and the same rewrite happens on
                // the next load.
                body.Mode = "fbt";
                foreach (string j in BodyConfig.Joints) body.Enabled[j] = false;
                try { body.Save(); } catch { }
            }

            bool tracking = false;
            // Body tracking flag from the session. An invalid folder or any read error leaves it
            // false.
            try { if (AlvrInstall.IsValidFolder(config.AlvrFolder)) tracking = AlvrSession.Load(AlvrInstall.SessionPath(config.AlvrFolder)).BodyTracking; } catch { }

            // Le mode affiché suit le suivi du corps réellement activé dans la session ALVR.
            string mode = Array.IndexOf(BodyModes, body.Mode) >= 0 ? body.Mode : "fbt";
            if (mode == "fbe" && !tracking) mode = "fbt";   // mode invalide : fallback non destructif
            if (mode != "fbe" && tracking) mode = "fbe";    // ALVR dit tracking : UI doit suivre
            // Together the two corrections make the shown mode follow the session alone: tracking
            // on always gives fbe, tracking off always gives fbt, whatever body.json says.
            segBodyMode.SelectedIndex = Array.IndexOf(BodyModes, mode);
            for (int i = 0; i < BodyConfig.Joints.Length; i++)
                tglJoints[i].Checked = body.Enabled[BodyConfig.Joints[i]];
            // These saved values are what SaveBody compares against to decide whether anything
            // must be written.
            bodyTrackingSaved = tracking;
            bodyModeSaved = mode;
            bodyJointsSaved = body.JointsKey();
            BodyModeChanged(false);
            ShowOffsets();
            loadingBody = false;

            lblBodyModeActive.Text = "Mode actif : " + BodyModeNames[Array.IndexOf(BodyModes, mode)];

            // Vrais trackers relevés dans SteamVR.
            var roles = SteamVrConfig.ReadViveTrackerRoles();
            var list = new System.Text.StringBuilder("Vrais trackers Vive (rôles dans SteamVR → Gérer les trackers) :\n");
            if (roles.Count == 0) list.Append("Aucun rôle réglé. Les jeux comme VRChat s'en passent : ils reconnaissent les trackers à la calibration.\n");
            // Role values lose their TrackerRole_ prefix, so TrackerRole_Waist is shown as Waist.
            foreach (var r in roles) list.Append(r.Key).Append(" : ").Append(r.Value.Replace("TrackerRole_", "")).Append('\n');
            list.Append("\nL'aperçu à droite montre en direct leur suivi et leur batterie.");
            lblRealTrackers.Text = list.ToString();

            // Without the body.json marker in the driver, the fbe modes are flagged as
            // unavailable, but the page stays usable.
            bool lunaDriver = IsLunaStreamer(config.AlvrFolder);
            lblBodyStatus.Text = lunaDriver ? "" : "Modes FBE : ALVR version LunaQuest requis.";
            lblBodyStatus.ForeColor = lunaDriver ? Theme.Soft : Theme.Orange;
        }

        /// <summary>
        /// Positions are stored in metres and shown in centimetres; rotations are in degrees on
        /// both sides. Values are clamped to the box range, so a stored 0.7 m shows as 50.
        /// loadingBody is saved and restored rather than cleared, so a call from LoadBodyUi keeps
        /// it set.
        /// </summary>
        private void ShowOffsets()
        {
            if (cmbOffsetJoint.SelectedIndex < 0) return;
            var o = body.Offsets[BodyConfig.Joints[cmbOffsetJoint.SelectedIndex]];
            bool wasLoading = loadingBody; loadingBody = true;
            for (int i = 0; i < 6; i++)
            {
                decimal v = (decimal)(i < 3 ? o[i] * 100 : o[i]);
                numOffsets[i].Value = Math.Max(numOffsets[i].Minimum, Math.Min(numOffsets[i].Maximum, v));
            }
            loadingBody = wasLoading;
        }

        /// <summary>
        /// Writes one axis back into body.Offsets, dividing positions by 100 (3.5 cm becomes 0.035
        /// m), and saves body.json at once. Only that file is written: no session change and no
        /// restart.
        /// </summary>
        private void OffsetChanged(int axis)
        {
            if (loadingBody || cmbOffsetJoint.SelectedIndex < 0) return;
            var o = body.Offsets[BodyConfig.Joints[cmbOffsetJoint.SelectedIndex]];
            o[axis] = axis < 3 ? (double)numOffsets[axis].Value / 100.0 : (double)numOffsets[axis].Value;
            try { body.Save(); lblBodyStatus.Text = "Décalage appliqué."; lblBodyStatus.ForeColor = Theme.Green; }
            catch (Exception ex) { lblBodyStatus.Text = "Impossible d'enregistrer : " + ex.Message; lblBodyStatus.ForeColor = Theme.Red; }
        }

        // Mode unique : FBE ou FBT, plus de fusion. Redémarre SteamVR seulement
        // si la session à écrire est différente de l'actuelle.
        private void SaveBody()
        {
            // fbt switches off every estimated joint so the two kinds of tracking do not overlap.
            // fbe keeps the states of the toggles.
            string mode = SelectedBodyMode;
            body.Mode = mode;
            body.KneesFromRealTrackers = false; // plus de rotules via vrais trackers (supprimé avec la fusion)
            for (int i = 0; i < BodyConfig.Joints.Length; i++)
                // FBT : FBE est à éteindre, sinon les deux se chevauchent.
                body.Enabled[BodyConfig.Joints[i]] = (mode != "fbt") && tglJoints[i].Checked;

            try { body.Save(); }
            catch (Exception ex) { lblBodyStatus.Text = "Impossible d'enregistrer : " + ex.Message; lblBodyStatus.ForeColor = Theme.Red; return; }

            // The session only stores a tracking flag: on for fbe, off for fbt. Nothing more
            // happens when the flag, the joints key and the mode all equal the last saved values.
            bool tracking = mode == "fbe";
            if (tracking == bodyTrackingSaved && body.JointsKey() == bodyJointsSaved && mode == bodyModeSaved)
            { lblBodyStatus.Text = "Déjà actif."; lblBodyStatus.ForeColor = Theme.Green; return; }
            // body.json is already saved at this point. Without a valid install the session is
            // left untouched and no status is shown.
            if (!AlvrInstall.IsValidFolder(config.AlvrFolder)) return;

            // The running states are read before asking, and the same values later decide whether
            // to stop and whether to relaunch. A dashboard running alone is stopped but not
            // relaunched.
            bool vrRunning = IsRunning("vrserver");
            bool dashRunning = IsRunning("ALVR Dashboard");
            if ((vrRunning || dashRunning) && MessageBox.Show(this, Lang.T("SteamVR doit redémarrer pour changer de mode.\n\nRedémarrer maintenant ?"), "LunaQuest", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            string path = AlvrInstall.SessionPath(config.AlvrFolder);
            string name = BodyModeNames[Array.IndexOf(BodyModes, mode)];
            // The session is written on a pool thread after the runtime is stopped. The second
            // delegate runs on the UI thread once the action ends without an exception, and records
            // the new saved values and labels.
            RunBusy(delegate
            {
                if (vrRunning || dashRunning) { StopSteamVr(); Log("SteamVR fermé pour changer de mode de suivi du corps."); }
                var s = AlvrSession.Load(path);
                s.BodyTracking = tracking;
                s.Save();
                Log("Mode " + name + " activé.");
                // Relaunches the runtime through its URI only if it was running before.
                if (vrRunning) { Process.Start("steam://rungameid/250820"); Log("Redémarrage de SteamVR…"); }
            }, delegate
            {
                bodyTrackingSaved = tracking;
                bodyModeSaved = mode;
                bodyJointsSaved = body.JointsKey();
                lblBodyModeActive.Text = "Mode actif : " + name;
                lblBodyStatus.Text = vrRunning ? "Activé, SteamVR redémarre." : "Activé au prochain lancement de SteamVR.";
                lblBodyStatus.ForeColor = Theme.Green;
            });
        }

        /// <summary>
        /// Both base buttons stay disabled until the pool task reports back. Progress lines are
        /// logged and collected under a lock. The label then shows one of three things: an error
        /// message; the last progress line, or a not-found text, when no station changed; or the
        /// count with singular or plural forms, e.g. 2 with on gives "2 base stations allumées.".
        /// </summary>
        private void SetBasePower(bool on)
        {
            btnBaseOn.Enabled = btnBaseOff.Enabled = false;
            lblBase.Text = on ? "Recherche et allumage des base stations…" : "Recherche et mise en veille des base stations…";
            lblBase.ForeColor = Theme.Orange;
            Task.Run(delegate
            {
                var lines = new List<string>();
                int done = 0; string error = null;
                try { done = BaseStations.SetPower(on, delegate (string line) {
                    lock (lines) lines.Add(line);
                    Log("Base stations : " + line);
                }); }
                catch (Exception ex) { error = ex.GetBaseException().Message; }
                BeginInvoke(new Action(() => {
                    btnBaseOn.Enabled = btnBaseOff.Enabled = true;
                    if (error != null) { lblBase.Text = error; lblBase.ForeColor = Theme.Red; }
                    else if (done == 0) { lblBase.Text = lines.Count > 0 ? lines[lines.Count - 1] : "Aucune base station trouvée."; lblBase.ForeColor = Theme.Orange; }
                    else { lblBase.Text = done + (done > 1 ? " base stations " : " base station ") + (on ? (done > 1 ? "allumées." : "allumée.") : "en veille."); lblBase.ForeColor = Theme.Green; }
                }));
            });
        }

        // Démarrage avec Windows : reste dans la zone de notification.
        protected override void SetVisibleCore(bool value)
        {
            // On a tray start, the first show request creates the handle without showing the
            // window, so timers, BeginInvoke and the tray work while hidden. Once the handle
            // exists, later requests pass through unchanged.
            if (startHidden && !IsHandleCreated) { CreateHandle(); value = false; }
            base.SetVisibleCore(value);
        }

        private void BuildTray()
        {
            // The tray menu mirrors the connect button through connectedState and RunBusy. Quitter
            // closes the form, so the FormClosing cleanup still runs.
            var menu = new ContextMenuStrip();
            menu.Items.Add(Lang.T("Ouvrir LunaQuest"), null, delegate { RestoreFromTray(); });
            menu.Items.Add(Lang.T("Connecter / Déconnecter"), null, delegate { if (connectedState) RunBusy(FullDisconnect); else RunBusy(Connect); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Lang.T("Quitter"), null, delegate { Close(); });

            tray = new NotifyIcon { Icon = Icon, Text = "LunaQuest", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += delegate { RestoreFromTray(); };
            tray.BalloonTipClicked += delegate { RestoreFromTray(); };

            // Minimising hides the window and leaves only the tray icon. RestoreFromTray brings it
            // back.
            Resize += delegate { if (WindowState == FormWindowState.Minimized) Hide(); };

            // Invitation à mettre à jour, en haut de l'appli (pas modale).
            lblUpdate = new Label
            {
                AutoSize = false, Size = new Size(470, 24), Location = new Point(440, 86), TextAlign = ContentAlignment.MiddleRight,
                Font = Theme.Small, ForeColor = Theme.ElectricSoft, BackColor = Color.Transparent, Cursor = Cursors.Hand, Visible = false
            };
            // Hidden until CheckForUpdate finds a newer release. It is brought to the front so it
            // is drawn above the title area.
            Controls.Add(lblUpdate);
            lblUpdate.BringToFront();
        }

        private void RestoreFromTray()
        {
            // Clears the tray-start flag before Show, then restores and activates the window.
            startHidden = false;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void Notify(string text)
        {
            // Translated balloon shown for 5 s. Clicking it restores the window.
            if (tray != null) tray.ShowBalloonTip(5000, "LunaQuest", Lang.T(text), ToolTipIcon.Info);
        }

        // Performances du jeu pour la ligne Perfs de l'onglet Connexion ; toutes les
        // 10 secondes, alerte de batterie faible des manettes et trackers.
        private void StatsTick()
        {
            // Runs every second on the UI thread. With no stats, the perf line shows a waiting
            // text while the runtime runs and stays empty otherwise. Example: client 72, server
            // 72, 45 ms, 150 Mbit/s and no loss give "Perfs : 72/72 im/s · latence 45 ms · 150
            // Mbit/s · aucune perte" in the soft colour. A latency of 90 ms or more, or any loss,
            // turns it orange.
            AlvrStats stats = AlvrLink.Latest;
            string text = stats == null
                ? (last.SteamVrRunning ? "Perfs : en attente du flux d'ALVR." : "")
                : "Perfs : " + stats.ClientFps.ToString("0")
                    + "/" + stats.ServerFps.ToString("0") + " im/s · latence "
                    + stats.LatencyMs.ToString("0") + " ms · " + stats.Mbps.ToString("0") + " Mbit/s · "
                    + (stats.LostPerSec == 0 ? "aucune perte" : stats.LostPerSec + " pertes/s")
                    + "\nDans le casque : enfonce les deux joysticks en même temps.";
            // The text is only reassigned when it changes, so the label does not repaint every
            // second.
            if (lblPerf.Text != text) lblPerf.Text = text;
            lblPerf.ForeColor = stats == null ? Theme.Dim : (stats.LatencyMs < 90 && stats.LostPerSec == 0 ? Theme.Soft : Theme.Orange);

            // Only every tenth tick, about every 10 s, goes on to check batteries.
            if ((statsTicks = statsTicks + 1) % 10 != 0) return;
            VrDevice[] devices = DesktopViewer.Devices;
            if (devices == null) return;
            // une alerte par batterie : elle se rearme quand elle repasse à 25 %+
            foreach (VrDevice d in devices)
            {
                // Skips devices without a meaningful battery: disconnected ones, virtual trackers,
                // negative levels and base stations.
                if (!d.Connected || d.IsVirtualTracker || d.Battery < 0 || d.Class == Valve.VR.ETrackedDeviceClass.TrackingReference) continue;
                // Battery is a fraction, so 0.142 becomes 14 %.
                int pct = (int)Math.Round(d.Battery * 100);
                string serial = d.Serial;
                // An alert fires once at 15 % or below and is rearmed only at 25 % or while
                // charging. A device going 14 → 20 → 14 alerts once; 14 → 25 → 14 alerts twice.
                if (pct >= 25 || d.Charging) { lowBatteryWarned.Remove(serial); continue; }
                if (pct > 15 || lowBatteryWarned.Contains(serial)) continue;
                lowBatteryWarned.Add(serial);
                string warning = Lang.T(d.Label) + " : batterie faible (" + pct + "\u00A0%).";
                // The same warning goes to the log, the tray balloon and the in-headset desktop
                // view.
                Log(warning); Notify(warning); desktopViewer.Flash(warning);
            }
        }

        // Consulte la dernière version sur GitHub (silencieux en cas d'échec).
        private void CheckForUpdate()
        {
            // Runs on a pool thread. Every failure, from the network to the JSON, is swallowed, so
            // nothing is shown.
            try
            {
                System.Threading.Thread.Sleep(8000); // laisse l'appli démarrer d'abord
                // ORs TLS 1.2 into the enabled protocols without removing the others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create("https://api.github.com/repos/syrolix/LunaQuest/releases/latest");
                // The GitHub API rejects requests without a User-Agent header.
                req.UserAgent = "LunaQuest";
                req.Accept = "application/vnd.github+json";
                req.Timeout = 10000;
                string responseText;
                using (var resp = req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                    responseText = reader.ReadToEnd();
                var json = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(responseText) as Dictionary<string, object>;
                string tag = json != null && json.TryGetValue("tag_name", out object t) ? t as string : null;
                string url = json != null && json.TryGetValue("html_url", out object u) ? u as string : null;
                Version latest;
                // A tag such as v1.4.2 becomes 1.4.2. A missing field or an unparsable tag stops
                // here.
                if (tag == null || url == null || !Version.TryParse(tag.TrimStart('v', 'V'), out latest)) return;
                Version current = typeof(MainForm).Assembly.GetName().Version;
                // Compares major.minor.build only, with Build clamped to at least 0. A two-part
                // tag such as v1.4 counts as older than 1.4.0, because its undefined build
                // compares lower.
                if (latest <= new Version(current.Major, current.Minor, Math.Max(0, current.Build))) return;
                // UI work is posted back to the form. Clicking the label opens the release page
                // with the default handler.
                BeginInvoke(new Action(delegate
                {
                    lblUpdate.Text = Lang.T("Nouvelle version " + latest + " disponible ›");
                    lblUpdate.Visible = true;
                    lblUpdate.Click += delegate { try { Process.Start(url); } catch { } };
                    Log("LunaQuest " + latest + " est disponible : clique en haut à droite pour la télécharger.");
                    Notify("LunaQuest " + latest + " est disponible.");
                }));
            }
            catch { }
        }

        // Lance ou arrête l'enregistrement d'ALVR et récupère la vidéo quand il s'arrête.
        private void ToggleRecording()
        {
            // Starting requires the runtime process; stopping is always allowed. The button stays
            // disabled until the request returns from the pool thread.
            if (!recording && !IsRunning("vrserver"))
            {
                Log("Connecte-toi d'abord pour filmer.");
                return;
            }
            bool start = !recording;
            btnRecord.Enabled = false;
            string folder = config.AlvrFolder;
            Task.Run(delegate
            {
                string error = AlvrLink.Request(start ? "StartRecording" : "StopRecording");
                string saved = null;
                // After a successful stop, the file is collected before control returns to the UI.
                if (error == null && !start) saved = CollectRecording(folder);
                BeginInvoke(new Action(delegate
                {
                    btnRecord.Enabled = true;
                    if (error != null) { Log("Enregistrement impossible : " + error); return; }
                    // recording only flips when the request succeeded, so a failed start or stop
                    // leaves the button as it was.
                    recording = start;
                    btnRecord.Text = recording ? "Arrêter" : "Filmer";
                    btnRecord.Invalidate();
                    if (recording)
                    {
                        // Size estimate from the bitrate on the page: 200 Mbit/s gives 200 × 60 /
                        // 8 / 1000 = 1.5 per minute, and any result below 1 is shown as 1.
                        Log("Enregistrement en cours… (environ " + Math.Max(1, CaptureUi().Bitrate * 60 / 8 / 1000.0).ToString("0.#") + " Go par minute)");
                        // Warns when the session has foveation on. Errors reading the session are
                        // ignored.
                        try { if (AlvrSession.Load(AlvrInstall.SessionPath(folder)).Foveation) Log("La fovéation est activée : les bords de la vidéo seront déformés."); }
                        catch { }
                    }
                    else if (saved != null)
                    {
                        Log("Vidéo enregistrée : " + saved + " (lisible avec VLC).");
                        // Opens Explorer with the new file selected.
                        try { Process.Start("explorer.exe", "/select,\"" + saved + "\""); } catch { }
                    }
                    else Log("Enregistrement arrêté.");
                }));
            });
        }

        // Récupère la vidéo qu'ALVR a enregistrée dans son dossier et la range dans Vidéos.
        private static string CollectRecording(string alvrFolder)
        {
            try
            {
                System.Threading.Thread.Sleep(800); // ALVR peut encore finir d'écrire le fichier
                // Picks the newest recording.* file in the streamer folder by last write time.
                // None found gives null.
                FileInfo newest = null;
                foreach (var file in new DirectoryInfo(alvrFolder).GetFiles("recording.*"))
                    if (newest == null || file.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = file;
                if (newest == null) return null;
                string dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "LunaQuest");
                Directory.CreateDirectory(dest);
                // Named from the file's local write time with hyphens in the time part, because
                // colons are not allowed in Windows file names. The original extension is kept.
                string name = "LunaQuest " + newest.LastWriteTime.ToString("yyyy-MM-dd HH-mm-ss") + newest.Extension;
                string path = Path.Combine(dest, name);
                // The file is moved, not copied, so it leaves the streamer folder. If the target
                // already exists, or on any other error, the result is null.
                File.Move(newest.FullName, path);
                return path;
            }
            catch { return null; }
        }

        // Bases allumées ou mises en veille automatiquement, seulement en mode FBT.
        private void AutoBaseStations(bool on)
        {
            // Acts only when the auto option is on and body.json is in fbt mode; a load error
            // counts as not fbt. The power change runs on a pool thread, so Connect and
            // FullDisconnect do not wait for it.
            if (!config.BasesAuto) return;
            try { if (BodyConfig.Load().Mode != "fbt") return; } catch { return; }
            Log(on ? "Allumage des base stations…" : "Mise en veille des base stations…");
            Task.Run(delegate
            {
                try { BaseStations.SetPower(on, delegate (string line) { Log("Base stations : " + line); }); }
                catch (Exception ex) { Log("Base stations : " + ex.GetBaseException().Message); }
            });
        }

        private void UpdateVrLink()
        {
            // Pushes the desktop-view option and the body-page state into the viewer, and starts
            // the viewer if it is not running. Called on every page change and desktop-view
            // toggle.
            desktopViewer.ScreenEnabled = config.DesktopViewer;
            desktopViewer.MonitorEnabled = page == 3; // aperçu des trackers seulement sur leur page
            if (previewTimer != null) previewTimer.Enabled = page == 3;
            // Le lien VR reste lancé en permanence.
            if (!desktopViewer.IsRunning) desktopViewer.Start();
        }

        /// <summary>
        /// Six steps in a 2 × 3 grid: x is 132 or 616 and rows are 140 px apart from y 166, so step
        /// 04 (index 3) sits at (616, 306). Each step gets a glowing gradient number square, a
        /// title and a body wrapped into 400 × 96.
        /// </summary>
        private void PaintGuide(Graphics g)
        {
            for (int i = 0; i < GuideSteps.GetLength(0); i++)
            {
                int col = i % 2, row = i / 2;
                int x = 132 + col * 484, y = 166 + row * 140;

                // Numéro dans un disque lumineux, comme une étape qui se découvre.
                var numberBox = new RectangleF(x, y, 34, 34);
                Theme.Glow(g, new RectangleF(x - 12, y - 12, 58, 58), Theme.Alpha(Theme.Maple, 60));
                using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(numberBox, Theme.Maple, Theme.Electric, 45))
                    g.FillRectangle(b, numberBox);
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var dark = new SolidBrush(Theme.OnAccent))
                    g.DrawString((i + 1).ToString("00"), Theme.Button, dark, numberBox, format);

                using (var t = new SolidBrush(Theme.Text))
                    g.DrawString(Lang.T(GuideSteps[i, 0]), Theme.StepTitle, t, x + 50, y + 4);
                using (var body = new SolidBrush(Theme.Soft))
                    g.DrawString(Lang.T(GuideSteps[i, 1]), Theme.Body, body, new RectangleF(x + 50, y + 32, 400, 96));
            }
        }

        private void ShowPage(int index)
        {
            page = index;
            // Une seule mise en page pour tous les contrôles de la page.
            SuspendLayout();
            for (int p = 0; p < pages.Length; p++)
                foreach (var c in pages[p]) c.Visible = p == index;
            ResumeLayout();
            // Nav selection goes through navPages, because the button order differs from the page
            // order.
            for (int i = 0; i < nav.Length; i++) nav[i].Selected = navPages[i] == index;
            // The settings page reloads from the session on each visit unless edits are pending;
            // the body page always reloads.
            if (index == 1 && !settingsDirty) LoadSettingsUi();
            if (index == 3) LoadBodyUi();
            UpdateVrLink();
            glitchTicks = 7; // salut du logo à chaque ouverture d'écran
            Invalidate();
        }

        // Feuilles qui tombent sur le fond étoilé et « salut » du titre.
        private readonly Random fx = new Random();
        private int glitchTicks;   // images restantes du « salut » du titre
        /// <summary>
        /// Ticks until the next title glitch, reset to 70 to 179 after each glitch. At 40 ms a tick
        /// that is about 2.8 to 7.2 s.
        /// </summary>
        private int nextGlitch = 90;
        /// <summary>
        /// Glitch offsets: horizontal shifts of -7 to 7 px and strip tops of 0 to 69 px for the two
        /// ghost copies.
        /// </summary>
        private float gx1, gx2, gy1, gy2;
        private readonly List<FallingLeaf> leaves = new List<FallingLeaf>();

        /// <summary>
        /// A painted frame with a translated title. Bounds is also the area that leaves avoid.
        /// </summary>
        private class Card
        {
            public Rectangle Bounds;
            public string Title;
            public Card(int x, int y, int w, int h, string title) { Bounds = new Rectangle(x, y, w, h); Title = Lang.T(title); }
        }

        /// <summary>
        /// Position, size, rotation and drift of one leaf. Last and Drawn keep the box painted on
        /// the previous tick, so it can be invalidated and erased.
        /// </summary>
        private class FallingLeaf
        {
            public float X, Y, Size, Angle, Spin, Speed, Sway;
            public Color Color;
            public bool Drawn;
            public Rectangle Last;
        }

        /// <summary>
        /// 15 % of leaves use the electric colour and the rest maple. X runs from 80 across the
        /// width left of the sidebar; a leaf spawned at the top starts at y -30, just above view,
        /// others anywhere down the window. Size is 7 to 17, spin ±1.2° and fall 0.45 to 1.15 px
        /// per tick, with a random sway phase.
        /// </summary>
        private FallingLeaf NewLeaf(bool top)
        {
            bool star = fx.NextDouble() < 0.15;
            return new FallingLeaf
            {
                X = SidebarWidth + (float)fx.NextDouble() * (ClientSize.Width - SidebarWidth),
                Y = top ? -30f : (float)fx.NextDouble() * ClientSize.Height,
                Size = 7 + (float)fx.NextDouble() * 10,
                Angle = (float)fx.NextDouble() * 360,
                Spin = ((float)fx.NextDouble() - 0.5f) * 2.4f,
                Speed = 0.45f + (float)fx.NextDouble() * 0.7f,
                Sway = (float)fx.NextDouble() * 6.28f,
                Color = star ? Theme.Alpha(Theme.Electric, 70 + fx.Next(70)) : Theme.Alpha(Theme.Maple, 70 + fx.Next(80))
            };
        }

        private static Rectangle LeafBounds(FallingLeaf l)
        {
            // Square box around the centre with room for rotation: size 10 gives r = ceil(11) + 2
            // = 13, a 26 × 26 box.
            int r = (int)Math.Ceiling(l.Size * 1.1f) + 2;
            return new Rectangle((int)l.X - r, (int)l.Y - r, r * 2, r * 2);
        }

        // Une feuille n'est dessinée que sur le fond : ni sur la barre latérale, ni sous une carte ou un contrôle.
        private bool LeafVisible(Rectangle r)
        {
            // Also keeps a 2 px gap from the sidebar edge.
            if (r.Left < SidebarWidth + 2) return false; // barre latérale
            foreach (var card in cards[page]) if (card.Bounds.IntersectsWith(r)) return false;
            // Any visible control counts, nav buttons and overlays included, so leaves only show
            // over bare background.
            foreach (Control ctl in Controls)
                if (ctl.Visible && ctl.Bounds.IntersectsWith(r)) return false;
            return true;
        }

        /// <summary>
        /// Each tick keeps 12 leaves. For each one it invalidates the old box, moves the leaf by
        /// sway, speed and spin, respawns it at the top once it is 30 px below the bottom, and
        /// invalidates the new box if the leaf is visible, so only touched areas repaint. A
        /// minimised window skips all of this.
        /// </summary>
        private void Animate()
        {
            if (WindowState == FormWindowState.Minimized) return;
            while (leaves.Count < 12) leaves.Add(NewLeaf(false));
            for (int i = 0; i < leaves.Count; i++)
            {
                FallingLeaf l = leaves[i];
                if (l.Drawn) Invalidate(l.Last);
                l.Sway += 0.03f;
                l.X += (float)Math.Sin(l.Sway) * 0.7f;
                l.Y += l.Speed; l.Angle += l.Spin;
                if (l.Y > ClientSize.Height + 30) leaves[i] = l = NewLeaf(true);
                Rectangle b = LeafBounds(l);
                l.Drawn = LeafVisible(b); l.Last = b;
                if (l.Drawn) Invalidate(b);
            }
            // While glitchTicks counts down, new random offsets are drawn every frame. When idle,
            // nextGlitch counts down and then starts a 6-frame glitch.
            if (glitchTicks > 0)
            {
                glitchTicks--;
                gx1 = fx.Next(-7, 8); gx2 = fx.Next(-7, 8);
                gy1 = fx.Next(0, 70); gy2 = fx.Next(0, 70);
                Invalidate(TitleArea);
                if (glitchTicks == 0) nextGlitch = 70 + fx.Next(110);
            }
            else if (--nextGlitch <= 0) glitchTicks = 6;
            AnimateScope();
        }

        // Lunette près du logo, qui suit le curseur.
        private static readonly PointF ScopePivot = new PointF(40, 44);
        /// <summary>
        /// Area around the pivot that is invalidated on every tick to redraw the scope.
        /// </summary>
        private static readonly RectangleF ScopeArea = new RectangleF(4, 6, 72, 74);
        private float scopeAngle = -35;   // repos : tube pointé vers le haut droit
        /// <summary>
        /// Angle drawn now, easing toward scopeAngle.
        /// </summary>
        private float scopeShown = -35;

        /// <summary>
        /// The target is the cursor, or a resting point near the top right (width - 104, 74) when
        /// the cursor is outside the window. Targets within 4 px of the pivot (16 is 4²) keep the
        /// last angle, so the tube does not jitter.
        /// </summary>
        private void AnimateScope()
        {
            Point cur = PointToClient(Cursor.Position);
            PointF t = ClientRectangle.Contains(cur) ? cur : new PointF(ClientSize.Width - 104f, 74f);
            float dx = t.X - ScopePivot.X, dy = t.Y - ScopePivot.Y;
            if (dx * dx + dy * dy > 16)
            {
                float ang = (float)(Math.Atan2(dy, dx) * 180 / Math.PI);
                // Atan2 gives -180 to 180 with y pointing down. Angles past 90 are shifted by -360
                // before the clamp to [-165, 35]: down-left (135) becomes -225 and clamps to -165
                // instead of 35, while straight down (90) stays and clamps to 35.
                if (ang > 90) ang -= 360; // jamais au-dessus du pivot : rien ne dépasse du bord
                scopeAngle = Math.Max(-165, Math.Min(35, ang));
            }
            // Closes a quarter of the remaining gap each tick: from -35 toward 0 it goes to
            // -26.25, then about -19.7.
            scopeShown += (scopeAngle - scopeShown) * 0.25f;
            Invalidate(Rectangle.Ceiling(ScopeArea));
        }

        /// <summary>
        /// The stand and the eyecup are drawn in fixed coordinates. The tube is drawn around the
        /// origin after translating to the pivot and rotating by scopeShown, and the transform is
        /// then restored.
        /// </summary>
        private void PaintScope(Graphics g)
        {
            float cx = ScopePivot.X, cy = ScopePivot.Y;

            // support fixe
            using (var arm = new Pen(Color.FromArgb(200, Theme.Soft), 2) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(arm, cx, cy + 2, cx - 15, cy + 30);
                g.DrawLine(arm, cx, cy + 2, cx + 15, cy + 30);
            }
            using (var column = new Pen(Color.FromArgb(150, Theme.Dim), 2) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(column, cx, cy + 2, cx + 2, cy + 32);

            var state = g.Save();
            g.TranslateTransform(cx, cy);
            g.RotateTransform(scopeShown);

            // tube pointé vers le curseur
            var tube = new RectangleF(-12, -5, 30, 10);
            using (var body = new LinearGradientBrush(tube, Color.FromArgb(90, 130, 255), Color.FromArgb(20, 40, 140), 90f))
                g.FillRectangle(body, tube);
            using (var rim = new Pen(Color.FromArgb(140, Theme.ElectricSoft), 1))
                g.DrawRectangle(rim, tube.X, tube.Y, tube.Width, tube.Height);
            using (var knob = new SolidBrush(Theme.Maple)) g.FillRectangle(knob, 16, -6.5f, 5, 13);
            using (var back = new SolidBrush(Theme.MoonLight)) g.FillRectangle(back, 21, -5, 1.5f, 10);
            using (var grip = new SolidBrush(Theme.Soft)) g.FillRectangle(grip, -18, -2.5f, 6, 5);
            using (var dash = new SolidBrush(Color.FromArgb(120, 255, 255, 255))) g.FillRectangle(dash, -10, -4, 24, 2);

            g.Restore(state);

            // œilleton fixe
            using (var eyecup = new SolidBrush(Theme.Maple)) g.FillEllipse(eyecup, cx - 3.5f, cy - 3.5f, 7, 7);
            using (var hole = new SolidBrush(Theme.NightTop)) g.FillEllipse(hole, cx - 1.5f, cy - 1.5f, 3, 3);

            // étincelle pulsée à la pointe
            double rad = scopeShown * Math.PI / 180.0;
            // The spark sits 30 px along the tube. Its alpha pulses between 120 and 220 with
            // |sin(t/300)|, which repeats about every 942 ms.
            float tx = cx + (float)Math.Cos(rad) * 30, ty = cy + (float)Math.Sin(rad) * 30;
            int a = 120 + (int)(100 * Math.Abs(Math.Sin(Environment.TickCount / 300.0)));
            Theme.Glow(g, new RectangleF(tx - 5, ty - 5, 10, 10), Theme.Alpha(Theme.MoonLight, a));
        }

        /// <summary>
        /// Both words are measured with the typographic format, so QUEST starts exactly where LUNA
        /// ends. During a glitch, two ghost copies are drawn clipped to thin strips (18 and 16 px
        /// high, gy1 and gy2 below y 10) and shifted by gx1 and gx2, with the clip restored after
        /// each; the real title is drawn on top.
        /// </summary>
        private void PaintTitle(Graphics g)
        {
            SizeF lunaSize = g.MeasureString("LUNA", Theme.Display, PointF.Empty, StringFormat.GenericTypographic);
            SizeF questSize = g.MeasureString("QUEST", Theme.Display, PointF.Empty, StringFormat.GenericTypographic);
            using (var t = StringFormat.GenericTypographic)
            {
                if (glitchTicks > 0)
                {
                    Region saved = g.Clip;
                    g.SetClip(new RectangleF(SidebarWidth + 14, 10 + gy1, 420, 18), CombineMode.Intersect);
                    using (var ghost = new SolidBrush(Theme.Alpha(Theme.Maple, 200)))
                    {
                        g.DrawString("LUNA", Theme.Display, ghost, SidebarWidth + 24 + gx1, 10, t);
                        g.DrawString("QUEST", Theme.Display, ghost, SidebarWidth + 24 + lunaSize.Width + gx1, 10, t);
                    }
                    g.Clip = saved;
                    g.SetClip(new RectangleF(SidebarWidth + 14, 10 + gy2, 420, 16), CombineMode.Intersect);
                    using (var ghost = new SolidBrush(Theme.Alpha(Theme.Electric, 200)))
                    {
                        g.DrawString("LUNA", Theme.Display, ghost, SidebarWidth + 24 + gx2, 10, t);
                        g.DrawString("QUEST", Theme.Display, ghost, SidebarWidth + 24 + lunaSize.Width + gx2, 10, t);
                    }
                    g.Clip = saved;
                }
                using (var luna = new SolidBrush(Theme.Text)) g.DrawString("LUNA", Theme.Display, luna, SidebarWidth + 24, 10, t);
                using (var quest = new SolidBrush(Theme.Maple)) g.DrawString("QUEST", Theme.Display, quest, SidebarWidth + 24 + lunaSize.Width, 10, t);
            }
            // Signature penchée à droite du titre.
            var signature = g.Save();
            g.TranslateTransform(SidebarWidth + 24 + lunaSize.Width + questSize.Width + 6, 4);
            g.RotateTransform(12);
            using (var maple = new SolidBrush(Theme.Maple)) g.DrawString("by QZ", Theme.Tag, maple, 0, 0);
            g.Restore(signature);
            // Letter-spaced tagline under the title.
            Theme.DrawSpaced(g, Lang.T("PC VR · META QUEST · CÂBLE USB"), Theme.Eyebrow, Theme.MapleSoft, SidebarWidth + 26, 74, 2.4f);
        }

        /// <summary>
        /// Area invalidated during a glitch and tested in OnPaint. It must enclose the title, its
        /// ghosts and the tagline.
        /// </summary>
        private static readonly Rectangle TitleArea = new Rectangle(SidebarWidth + 18, 6, 440, 100);

        /// <summary>
        /// Only the clip rectangle is repainted. It draws the background copy first, then the
        /// scope, title and leaves where they touch the clip, then the page cards with title and
        /// gradient tick, then frames for visible input fields, and finally the guide steps on page
        /// 2. Card rectangles are offset by half a pixel and shrunk by one.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle clip = e.ClipRectangle;
            g.DrawImage(space, clip, clip, GraphicsUnit.Pixel); // fond étoilé

            Theme.Smooth(g);

            if (clip.IntersectsWith(Rectangle.Ceiling(ScopeArea))) PaintScope(g);
            if (clip.IntersectsWith(TitleArea)) PaintTitle(g);
            foreach (var l in leaves) if (l.Drawn && clip.IntersectsWith(l.Last))
                    Theme.DrawLeaf(g, l.X, l.Y, l.Size, l.Angle, l.Color);
            // Cartes de la page, puis cadres des champs de saisie.
            foreach (var card in cards[page])
            {
                if (!clip.IntersectsWith(card.Bounds)) continue;
                var r = new RectangleF(card.Bounds.X + 0.5f, card.Bounds.Y + 0.5f, card.Bounds.Width - 1, card.Bounds.Height - 1);
                using (var fill = new SolidBrush(Theme.CardFill))
                    g.FillRectangle(fill, r);
                using (var pen = new Pen(Theme.CardBorder, 1))
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                Theme.DrawSpaced(g, card.Title.ToUpperInvariant(), Theme.CardTitle, Theme.MapleSoft, card.Bounds.X + 20, card.Bounds.Y + 14, 2f);
                var tick = new RectangleF(card.Bounds.X + 20, card.Bounds.Y + 32, 46, 2);
                using (var line = new LinearGradientBrush(new RectangleF(tick.X, tick.Y, tick.Width + 1, tick.Height), Theme.Maple, Theme.Electric, 0f))
                    g.FillRectangle(line, tick);
            }
            foreach (var ctl in fields) if (ctl.Visible)
                {
                    var box = new RectangleF(ctl.Left - 10, ctl.Top - 7, ctl.Width + 20, ctl.Height + 14);
                    if (!clip.IntersectsWith(Rectangle.Ceiling(box))) continue;
                    using (var fill = new SolidBrush(Theme.Field)) g.FillRectangle(fill, box);
                    using (var pen = new Pen(Theme.Alpha(Theme.ElectricSoft, 60), 1)) g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                }
            if (page == 2) PaintGuide(g);
        }

        /// <summary>
        /// The dot colour is always set. The text is set only when it changes, to avoid needless
        /// label repaints.
        /// </summary>
        private void SetRow(int i, Color color, string text)
        {
            dots[i].DotColor = color;
            if (values[i].Text != text) values[i].Text = text;
        }

        /// <summary>
        /// Any thread may call it: a call off the UI thread posts itself back with BeginInvoke.
        /// Each line gets a local HH:mm:ss stamp and is translated with Lang.T.
        /// </summary>
        private void Log(string msg)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), msg); return; }
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + Lang.T(msg) + Environment.NewLine);
        }

        // Exécute une action longue en arrière-plan en désactivant les boutons.
        private void RunBusy(Action action, Action thenOnUi = null)
        {
            // A second call while an action runs is dropped without notice.
            if (busy) return;
            busy = true;
            SetButtonsEnabled(false);
            // Exceptions from the action are logged, not rethrown. The UI continuation always
            // clears busy, re-enables the buttons and polls at once, so the rows show the outcome;
            // thenOnUi runs only when the action ended without an exception.
            Task.Run(action).ContinueWith(t =>
            {
                if (t.Exception != null) Log("Erreur : " + t.Exception.GetBaseException().Message);
                BeginInvoke(new Action(() =>
                {
                    busy = false;
                    SetButtonsEnabled(true);
                    if (thenOnUi != null && t.Exception == null) thenOnUi();
                    Poll();
                }));
            });
        }

        /// <summary>
        /// Record, preset, body and base buttons are not part of this set. Re-enabling also
        /// restores the connect label from connectedState.
        /// </summary>
        private void SetButtonsEnabled(bool on)
        {
            foreach (var b in new[] { btnConnect, btnAdb, btnApk, btnFolder, btnRestartVr, btnSave, btnOpenAlvr })
                b.Enabled = on;
            if (on) UpdateConnectButton();
            else btnConnect.Text = "Patiente…";
        }

        /// <summary>
        /// Danger styles the button as a disconnect action while connected.
        /// </summary>
        private void UpdateConnectButton()
        {
            btnConnect.Text = connectedState ? "Déconnecter" : "Connecter";
            btnConnect.Danger = connectedState;
        }

        /// <summary>
        /// Keeps one snapshot at a time and posts the result to Apply on the UI thread. A faulted
        /// snapshot or a disposed form drops the result, and InvalidOperationException covers a
        /// handle that went away in between.
        /// </summary>
        private void Poll()
        {
            if (polling || IsDisposed) return;
            polling = true;
            Task.Run(() => TakeSnapshot()).ContinueWith(t =>
            {
                polling = false;
                if (t.Exception != null || IsDisposed) return;
                try { BeginInvoke(new Action<Snapshot>(Apply), t.Result); }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Runs off the UI thread. The local checks come first, so a missing adb still returns the
        /// runtime and install state. After that, each adb step ends the snapshot early when the
        /// one before it fails.
        /// </summary>
        private Snapshot TakeSnapshot()
        {
            var s = new Snapshot();
            s.SteamVrRunning = IsRunning("vrserver");
            s.AlvrFolder = AlvrInstall.IsValidFolder(config.AlvrFolder) ? config.AlvrFolder : null;
            if (s.AlvrFolder != null)
            {
                string session = AlvrInstall.SessionPath(s.AlvrFolder);
                s.SessionFound = File.Exists(session);
                s.DriverRegistered = AlvrInstall.IsRegistered(s.AlvrFolder);
                if (s.SessionFound) s.HasWiredClient = SessionHasWiredClient(session);
            }

            s.AdbFound = Adb.Path != null;
            if (!s.AdbFound) return s;

            string devices = Adb.Run("devices", 8000).Out;
            // Lines look like "serial<TAB>device", and the header starting with List is skipped.
            // The first headset in state device wins; if none is, the last listed line is kept, so
            // a lone unauthorized headset is reported as such.
            foreach (string line in devices.Split('\n'))
            {
                string[] parts = line.Trim().Split('\t');
                if (parts.Length == 2 && !line.StartsWith("List"))
                {
                    s.Serial = parts[0];
                    s.State = parts[1];
                    if (s.State == "device") break;
                }
            }
            if (!s.Ready) return s;

            // Le modèle n'est lu qu'une fois par casque.
            string model, cachedPackage;
            // Model and package are read once per serial. Only the cache access is under
            // cacheLock; the slow adb queries run outside it.
            lock (cacheLock) { modelCache.TryGetValue(s.Serial, out model); packageCache.TryGetValue(s.Serial, out cachedPackage); }
            if (model == null)
            {
                model = Adb.Run("-s " + s.Serial + " shell getprop ro.product.model", 8000).Out.Trim();
                lock (cacheLock) modelCache[s.Serial] = model;
            }
            if (cachedPackage == null)
            {
                // An empty string records that no app was found, so the query is not repeated on
                // every poll.
                cachedPackage = FindAlvrPackage(Adb.Run("-s " + s.Serial + " shell pm list packages alvr", 8000).Out) ?? "";
                lock (cacheLock) packageCache[s.Serial] = cachedPackage;
            }
            s.Model = model;
            s.AlvrPackage = cachedPackage == "" ? null : cachedPackage;

            string battery = Adb.Run("-s " + s.Serial + " shell dumpsys battery", 8000).Out;
            foreach (string line in battery.Split('\n'))
            {
                string t = line.Trim();
                // Takes the number after level:, so "level: 87" gives 87.
                if (t.StartsWith("level:") && int.TryParse(t.Substring(6).Trim(), out int level)) { s.Battery = level; break; }
            }
            // The tunnel counts as forwarded when the forward list mentions the control port.
            s.Forwarded = Adb.Run("-s " + s.Serial + " forward --list", 8000).Out.Contains("tcp:" + AlvrControlPort);
            if (s.AlvrPackage != null)
            {
                // pidof renvoie quelque chose tant que l'appli du casque tourne.
                s.ClientRunning = Adb.Run("-s " + s.Serial + " shell pidof " + s.AlvrPackage, 8000).Out.Trim().Length > 0;
            }
            return s;
        }

        /// <summary>
        /// Re-reads the session only when its last write time changes. Any error answers false and
        /// leaves the cache as it was.
        /// </summary>
        private bool SessionHasWiredClient(string path)
        {
            try
            {
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                lock (cacheLock) { if (stamp == sessionStamp) return sessionHasClient; }
                bool has = AlvrSession.Load(path).WiredClients.Count > 0;
                lock (cacheLock) { sessionStamp = stamp; sessionHasClient = has; }
                return has;
            }
            catch { return false; }
        }

        // Paquets connus du client, par ordre de préférence : celui fourni avec LunaQuest d'abord.
        private static string[] AlvrClientPackages = { LunaClientPackage, "alvr.client.stable", "alvr.client", "alvr.client.nightly", "alvr.client.dev" };

        /// <summary>
        /// Parses package:name lines and returns the first known name in preference order, else the
        /// first package starting with alvr., else null. With both alvr.client.stable and the
        /// bundled package installed, the bundled one is chosen.
        /// </summary>
        private static string FindAlvrPackage(string pmOutput)
        {
            var packages = new List<string>();
            foreach (string line in pmOutput.Split('\n'))
            {
                string t = line.Trim();
                if (t.StartsWith("package:")) packages.Add(t.Substring(8));
            }
            foreach (string candidate in AlvrClientPackages)
                if (packages.Contains(candidate)) return candidate;
            foreach (string p in packages)
                if (p.StartsWith("alvr.")) return p;
            return null;
        }

        /// <summary>
        /// Disposes every returned Process, so no handles stay open after each check.
        /// </summary>
        private static bool IsRunning(string name)
        {
            Process[] found = Process.GetProcessesByName(name);
            bool any = found.Length > 0;
            foreach (var p in found) p.Dispose();
            return any;
        }

        /// <summary>
        /// Runs on the UI thread with a fresh snapshot. It fills the six rows, tracks the
        /// connection state, and may start an automatic disconnect or connect.
        /// </summary>
        private void Apply(Snapshot s)
        {
            last = s;

            SetRow(0, s.AdbFound ? Theme.Green : Theme.Red, s.AdbFound ? "Prêt" : "Non installé");

            if (s.Serial == null) SetRow(1, Theme.Dim, "Non branché");
            else if (s.State == "unauthorized") SetRow(1, Theme.Orange, "Autorise le débogage USB");
            else if (s.State != "device") SetRow(1, Theme.Orange, "État : " + s.State);
            else SetRow(1, Theme.Green, string.IsNullOrEmpty(s.Model) ? s.Serial : s.Model);

            if (!s.Ready) SetRow(2, Theme.Dim, "—");
            else if (s.AlvrPackage == null) SetRow(2, Theme.Red, "Non installé (Installer l'appli casque)");
            else SetRow(2, Theme.Green, "Installé");

            // A headset that is not ready resets the measured speed, so a new plug shows plain
            // Actif until MeasureUsbSpeed runs again. A measured speed below 45 MB/s, such as 30,
            // marks USB 2.0.
            if (!s.Ready) { SetRow(3, Theme.Dim, "—"); usbMBps = 0; }
            else if (!s.Forwarded) SetRow(3, Theme.Dim, "Inactif");
            else if (usbMBps > 0 && usbMBps < UsbThreeMBps) SetRow(3, Theme.Orange, "Actif · USB 2.0 (image floue)");
            else if (usbMBps > 0) SetRow(3, Theme.Green, "Actif · USB 3");
            else SetRow(3, Theme.Green, "Actif");

            // Checks run from a missing install to a missing session, then a missing wired client,
            // then an unregistered driver. The last one only warns, since Connect registers the
            // driver.
            if (s.AlvrFolder == null) SetRow(4, Theme.Red, "Introuvable (Dossier ALVR…)");
            else if (!s.SessionFound) SetRow(4, Theme.Orange, "Lance ALVR une fois (Réglages)");
            else if (!s.HasWiredClient) SetRow(4, Theme.Orange, "Ajoute ton casque (Réglages)");
            else if (!s.DriverRegistered) SetRow(4, Theme.Orange, "Prêt (driver ajouté à la connexion)");
            else SetRow(4, Theme.Green, "Prêt");

            SetRow(5, s.SteamVrRunning ? Theme.Green : Theme.Dim, s.SteamVrRunning ? "Lancé" : "Fermé");

            // L'appli ALVR ne tourne plus dans le casque alors qu'à l'instant elle y
            // était : retour au menu du casque, on coupe tout.
            bool tunnel = s.Ready && s.Forwarded && s.SteamVrRunning;
            // Auto-disconnect fires only when the app ran on the previous poll and has stopped
            // now, while connected and idle. Returning here skips the rest, so no auto-connect
            // starts in the same pass.
            if (connectedState && tunnel && clientWasRunning && !s.ClientRunning && !busy)
            {
                Log("Appli quittée dans le casque : déconnexion.");
                clientWasRunning = false;
                RunBusy(FullDisconnect);
                return;
            }
            clientWasRunning = s.ClientRunning;

            // Le bouton suit la connexion réelle : même fermé à la main, il repart en « Connecter ».
            if (tunnel != connectedState)
            {
                connectedState = tunnel;
                if (!busy) UpdateConnectButton();
            }

            string batteryText = s.Battery >= 0 ? "Batterie casque " + s.Battery + " %" : "";
            if (battery.Text != batteryText) battery.Text = batteryText;
            // A headset battery below 20 % is shown in red.
            battery.ForeColor = s.Battery >= 0 && s.Battery < 20 ? Theme.Red : Theme.Soft;

            // Détection du branchement : proposer la connexion une fois par casque
            if (!s.Ready) { autoConnectedSerial = null; return; }
            // Auto-connect needs the option, no running action, a new serial and an installed app.
            // The serial is stored first, so later polls of the same headset do not retry even if
            // Connect fails.
            if (config.AutoConnect && !busy && autoConnectedSerial != s.Serial && s.AlvrPackage != null)
            {
                autoConnectedSerial = s.Serial;
                Log("Casque détecté, connexion automatique…");
                RunBusy(Connect);
            }
        }

        // Connecter : tunnel USB, casque filaire, SteamVR, puis l'appli ALVR du casque.
        private void Connect()
        {
            // Runs inside RunBusy on a pool thread and takes its own snapshot instead of trusting
            // last. Each missing prerequisite logs a hint and stops before anything is changed.
            Snapshot s = TakeSnapshot();
            if (!s.AdbFound) { Log("Installe d'abord ADB."); return; }
            if (s.Serial == null) { Log("Aucun casque détecté. Branche-le et vérifie que le mode développeur est activé."); return; }
            if (!s.Ready) { Log("Accepte « Autoriser le débogage USB » dans le casque."); return; }
            if (s.AlvrFolder == null) { Log("ALVR introuvable sur le PC : indique son dossier avec « Dossier ALVR… »."); return; }
            if (!s.SessionFound) { Log("Lance ALVR une fois (Réglages ALVR › Ouvrir ALVR) pour créer sa configuration."); return; }

            // Les bases s'allument dès maintenant, pendant le démarrage de SteamVR.
            AutoBaseStations(true);

            // Refreshes the stats port from the session before the runtime starts. An error keeps
            // the old port.
            try { AlvrLink.Port = AlvrSession.Load(AlvrInstall.SessionPath(s.AlvrFolder)).WebServerPort; } catch { }

            string select = "-s " + s.Serial + " ";
            // Both ports are forwarded before anything else. A failure on either one stops Connect
            // and logs adb's output.
            foreach (int port in new[] { AlvrControlPort, AlvrStreamPort })
            {
                CmdResult r = Adb.Run(select + "forward tcp:" + port + " tcp:" + port, 8000);
                if (!r.Ok) { Log("Échec du tunnel USB (port " + port + ") : " + r.All); return; }
            }
            Log("Tunnel USB ouvert.");
            // The speed test pushes 24 MiB through the same cable before streaming begins.
            MeasureUsbSpeed(s.Serial);

            if (config.KeepAwake) SetKeepAwake(s.Serial, true);

            // Driver registration, unblocking and session edits happen only while the runtime is
            // stopped. Elsewhere the UI states that session settings apply at the next runtime
            // launch.
            if (!s.SteamVrRunning)
            {
                if (!s.DriverRegistered)
                {
                    try { AlvrInstall.Register(s.AlvrFolder); Log("Driver ALVR ajouté à SteamVR."); }
                    catch (Exception ex) { Log("Impossible d'ajouter ALVR à SteamVR : " + ex.Message); }
                }
                try
                {
                    if (SteamVrConfig.UnblockDriver("alvr_server")) Log("ALVR avait été bloqué par SteamVR après un plantage : réactivé.");
                }
                catch (Exception ex) { Log("Impossible de réactiver ALVR dans SteamVR : " + ex.Message); }
                try
                {
                    string path = AlvrInstall.SessionPath(s.AlvrFolder);
                    AlvrSession session = AlvrSession.Load(path);
                    // changed collects the edits, so the session file is saved once, and not at
                    // all when nothing differs.
                    bool changed = false;
                    if (session.Protocol != "Tcp")
                    {
                        session.Protocol = "Tcp"; // l'UDP ne passe pas par le tunnel USB
                        changed = true;
                        Log("ALVR passé en TCP (obligatoire en USB).");
                    }
                    // The bundled app's hostname is added to the wired clients the first time it
                    // is seen.
                    if (s.AlvrPackage == LunaClientPackage && !session.WiredClients.Contains(LunaClientHostname))
                    {
                        session.AddWiredClient(LunaClientHostname);
                        changed = true;
                        Log("Casque « " + LunaClientHostname + " » enregistré pour le câble.");
                    }
                    // Casque actif pour le câble : le client LunaQuest s'il est installé,
                    // sinon le premier autre casque enregistré.
                    string preferred = s.AlvrPackage == LunaClientPackage ? LunaClientHostname
                        : session.WiredClients.Find(h => h != LunaClientHostname);
                    // Preferred client: the bundled hostname when that app is installed, otherwise
                    // the first other wired client, or null when there is none. A true result from
                    // SetActiveWiredClient counts as a change to save.
                    if (preferred != null && session.SetActiveWiredClient(preferred))
                    {
                        changed = true;
                        Log("Casque actif pour le câble : " + preferred + ".");
                    }
                    if (changed) session.Save();
                }
                catch (Exception ex) { Log("Config ALVR illisible : " + ex.Message); }
            }
            // Uses the snapshot taken before any edit. The warning is skipped for the bundled app,
            // whose hostname was registered above.
            if (!s.HasWiredClient && s.AlvrPackage != LunaClientPackage)
                Log("Attention : aucun casque enregistré pour le câble. Va dans Réglages ALVR › Casque filaire.");

            if (!s.SteamVrRunning)
            {
                // Starts the runtime through its launch URI with the default handler.
                try { Process.Start("steam://rungameid/250820"); Log("Lancement de SteamVR…"); }
                catch (Exception ex) { Log("Impossible de lancer SteamVR : " + ex.Message); }
            }

            if (s.AlvrPackage == null) { Log("L'appli du casque n'est pas installée : clique sur « Installer l'appli casque »."); return; }

            // Starts the app with monkey's launcher intent. If that fails, or reports no activity
            // or an abort, it falls back to starting the native activity by name. The final log
            // reflects only the last attempt.
            CmdResult launch = Adb.Run(select + "shell monkey -p " + s.AlvrPackage + " -c android.intent.category.LAUNCHER 1", 8000);
            if (!launch.Ok || launch.All.Contains("No activities found") || launch.All.Contains("aborted"))
                launch = Adb.Run(select + "shell am start -n " + s.AlvrPackage + "/android.app.NativeActivity", 8000);
            Log(launch.Ok ? "ALVR lancé dans le casque. Bon jeu !" : "Lance ALVR à la main dans le casque (" + launch.All + ")");
        }

        // Déconnexion totale : jeu fermé, SteamVR fermé, appli du casque stoppée, tunnel supprimé.
        private void FullDisconnect()
        {
            // Runs in RunBusy, in this order: stop and collect any recording, close VR games, stop
            // the runtime, then on the headset remove both forwards, force-stop the app and
            // restore normal sleep, and last power off the bases. Recording state is reset on the
            // UI thread through BeginInvoke.
            Log("Déconnexion…");
            if (recording)
            {
                AlvrLink.Request("StopRecording");
                string saved = CollectRecording(config.AlvrFolder);
                BeginInvoke(new Action(() => { recording = false; btnRecord.Text = "Filmer"; btnRecord.Invalidate(); }));
                if (saved != null) Log("Vidéo enregistrée : " + saved + ".");
            }
            // Games are closed before the runtime processes are killed.
            int closed = CloseVrGames();
            if (closed > 0) Log(closed == 1 ? "Jeu VR fermé." : closed + " jeux VR fermés.");
            StopSteamVr();
            Log("SteamVR fermé.");

            Snapshot s = TakeSnapshot();
            // The headset steps need a ready headset in a new snapshot. Without one, the forwards
            // and keep-awake state are left as they are.
            if (s.Ready)
            {
                string select = "-s " + s.Serial + " ";
                Adb.Run(select + "forward --remove tcp:" + AlvrControlPort, 8000);
                Adb.Run(select + "forward --remove tcp:" + AlvrStreamPort, 8000);
                if (s.AlvrPackage != null) Adb.Run(select + "shell am force-stop " + s.AlvrPackage, 8000);
                SetKeepAwake(s.Serial, false);
            }
            Log("Casque déconnecté. Clique sur Connecter pour rejouer.");
            AutoBaseStations(false);
        }

        /// <summary>
        /// Runs in RunBusy: it kills the runtime, waits 2 s and relaunches it. With a ready headset
        /// and an installed app, it waits 6 s more and then starts the headset app. All the sleeps
        /// run off the UI thread.
        /// </summary>
        private void RestartSteamVr()
        {
            Log("Redémarrage de SteamVR…");
            StopSteamVr();
            System.Threading.Thread.Sleep(2000);
            try { Process.Start("steam://rungameid/250820"); }
            catch (Exception ex) { Log("Impossible de lancer SteamVR : " + ex.Message); return; }

            // Laisse SteamVR démarrer avant de renvoyer le casque sur l'ALVR
            Snapshot s = TakeSnapshot();
            if (s.Ready && s.AlvrPackage != null)
            {
                System.Threading.Thread.Sleep(6000);
                Adb.Run("-s " + s.Serial + " shell monkey -p " + s.AlvrPackage + " -c android.intent.category.LAUNCHER 1", 8000);
            }
            Log("SteamVR relancé.");
        }

        // Mesure le débit réel du câble en envoyant 24 Mo au casque.
        private void MeasureUsbSpeed(string serial)
        {
            // 24 MiB of random bytes are written to a temp file, pushed to the headset's temp
            // folder and timed, then deleted on the headset and, in finally, on the PC.
            string tmp = Path.Combine(Path.GetTempPath(), "lunaquest-usbtest.bin");
            try
            {
                var bytes = new byte[24 * 1024 * 1024];
                new Random().NextBytes(bytes);
                File.WriteAllBytes(tmp, bytes);
                var clock = Stopwatch.StartNew();
                CmdResult r = Adb.Run("-s " + serial + " push \"" + tmp + "\" /data/local/tmp/lunaquest-usbtest.bin", 60000);
                clock.Stop();
                Adb.Run("-s " + serial + " shell rm -f /data/local/tmp/lunaquest-usbtest.bin", 8000);
                if (!r.Ok) { Log("Test du câble impossible : " + r.All); return; }
                // The speed is in MiB per second: 24 MiB in 0.8 s gives 30, below the threshold,
                // so the USB 2.0 message is logged; 0.4 s gives 60, logged as USB 3. The 0.05 s
                // floor caps the result at 480.
                usbMBps = bytes.Length / 1048576.0 / Math.Max(0.05, clock.Elapsed.TotalSeconds);
                if (usbMBps < UsbThreeMBps)
                    Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Câble : {0:0} Mo/s, soit de l'USB 2.0. L'image sera floue : branche le casque directement sur un port USB 3 du PC (sans hub ni rallonge), avec un câble USB 3.", usbMBps));
                else
                    Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Câble : {0:0} Mo/s, USB 3. Tu peux monter le débit vidéo au-dessus de 200 Mbit/s.", usbMBps));
            }
            catch (Exception ex) { Log("Test du câble impossible : " + ex.Message); }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Sends one broadcast to the headset's power manager: one action keeps it awake, the other
        /// restores automatic sleep. A failure is logged with adb's output.
        /// </summary>
        private void SetKeepAwake(string serial, bool on)
        {
            string action = on ? "com.oculus.vrpowermanager.prox_close" : "com.oculus.vrpowermanager.automation_disable";
            CmdResult r = Adb.Run("-s " + serial + " shell am broadcast -a " + action, 8000);
            if (!r.Ok) { Log("Impossible de régler la veille du casque : " + r.All); return; }
            Log(on ? "Casque maintenu éveillé." : "Mise en veille normale du casque rétablie.");
        }

        /// <summary>
        /// Downloads the platform tools to a temp zip and stops any adb server so its files are
        /// free. It deletes the old local copy, because ExtractToDirectory throws when a file
        /// already exists, then extracts into the app folder and searches for adb again. The zip is
        /// always deleted.
        /// </summary>
        private void InstallAdb()
        {
            string zip = Path.Combine(Path.GetTempPath(), "lunaquest-platform-tools.zip");
            try
            {
                Log("Téléchargement d'ADB depuis Google…");
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var web = new WebClient()) web.DownloadFile("https://dl.google.com/android/repository/platform-tools-latest-windows.zip", zip);
                Adb.Run("kill-server", 3000);           // libère les fichiers de platform-tools
                if (Directory.Exists(Adb.LocalDir)) Directory.Delete(Adb.LocalDir, true);
                System.IO.Compression.ZipFile.ExtractToDirectory(zip, appDir);
                Adb.Path = Adb.Find();
                Log(Adb.Path != null ? "ADB installé." : "ADB téléchargé mais introuvable après extraction.");
            }
            catch (Exception ex) { Log("Échec de l'installation d'ADB : " + ex.Message); }
            finally { try { File.Delete(zip); } catch { } }
        }

        /// <summary>
        /// Runs on the UI thread up to the install. It needs last to show a ready headset, and asks
        /// for an APK only when the bundled one is missing.
        /// </summary>
        private void InstallApk()
        {
            if (!last.Ready) { Log("Branche et autorise le casque avant d'installer l'appli du casque."); return; }
            string apk = Path.Combine(appDir, "LunaQuest-Client.apk");
            if (!File.Exists(apk))
            {
                using (var dlg = new OpenFileDialog
                {
                    Title = "Choisis l'APK : LunaQuest-Client.apk ou alvr_client_android.apk",
                    Filter = "APK Android (*.apk)|*.apk",
                    InitialDirectory = appDir
                })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    apk = dlg.FileName;
                }
            }
            string serial = last.Serial;
            RunBusy(delegate
            {
                Log("Installation de " + Path.GetFileName(apk) + " sur le casque…");
                // Three-minute timeout. Success needs both r.Ok and the text Success in the
                // output.
                CmdResult r = Adb.Run("-s " + serial + " install -r \"" + apk + "\"", 180000);
                Log(r.Ok && r.All.Contains("Success")
                    ? "Appli du casque installée : elle est dans Bibliothèque › Sources inconnues."
                    : "Échec de l'installation : " + r.All);
                lock (cacheLock) packageCache.Remove(serial); // à lire au prochain cycle
            });
        }

        /// <summary>
        /// Takes the folder of the chosen dashboard executable. An invalid folder is only logged
        /// and the config is kept. On success, the settings page reloads and a poll refreshes the
        /// rows.
        /// </summary>
        private void PickAlvrFolder()
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "Choisis « ALVR Dashboard.exe » dans le dossier d'ALVR",
                Filter = "ALVR Dashboard|ALVR Dashboard.exe|Programme (*.exe)|*.exe"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string folder = Path.GetDirectoryName(dlg.FileName);
                if (!AlvrInstall.IsValidFolder(folder)) { Log("Ce dossier ne contient pas ALVR (driver.vrdrivermanifest manquant)."); return; }
                config.AlvrFolder = folder;
                config.Save();
                Log("Dossier ALVR : " + folder);
                LoadSettingsUi();
                Poll();
            }
        }

        // VB-CABLE : Windows le voit comme une carte son normale via WMI.
        private void DetectVbCable()
        {
            // Any sound device whose name contains one of the three markers sets the flag; WMI
            // errors leave it false. The hint update is posted to the UI thread afterwards, and
            // the catch covers a form without a handle.
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_SoundDevice"))
                    foreach (System.Management.ManagementObject dev in searcher.Get())
                    {
                        string name = dev["Name"] as string ?? "";
                        if (name.Contains("VB-Audio") || name.Contains("VoiceMeeter") || name.Contains("Virtual Audio Cable")) vbCable = true;
                    }
            }
            catch { }
            try { BeginInvoke(new Action(() => UpdateMicHint())); } catch { }
        }

        private void UpdateMicHint()
        {
            // Three states: cable found; mic on without a cable, shown as an orange warning; mic
            // off without a cable.
            if (vbCable) { lblMicHint.Text = "VB-CABLE détecté : le micro peut fonctionner."; lblMicHint.ForeColor = Theme.Dim; }
            else if (tglMic.Checked) { lblMicHint.Text = "VB-CABLE absent : ALVR refusera la connexion !"; lblMicHint.ForeColor = Theme.Orange; }
            else { lblMicHint.Text = "Nécessite VB-CABLE (vb-audio.com)." ; lblMicHint.ForeColor = Theme.Dim; }
        }

        private void MarkDirty()
        {
            // Ignored while LoadSettingsUi fills the page, so loading never counts as an edit.
            if (loadingSettings) return;
            settingsDirty = true;
            lblSettingsStatus.Text = "Modifications non enregistrées.";
            lblSettingsStatus.ForeColor = Theme.Orange;
        }

        private void SetSettingsEnabled(bool on)
        {
            // Includes the preset controls. The open-dashboard button stays usable, so the session
            // can still be created.
            foreach (Control c in new Control[] { segFps, sldBitrate, segCodec, segRes, tglGameAudio, tglMic, tglSkeleton, tglFoveation, tglZone, txtHostname, btnSave, cmbPresets, btnPresetLoad, btnPresetSave, btnPresetDelete })
                c.Enabled = on;
        }

        /// <summary>
        /// Fills the settings page from the session file. A missing install or session disables the
        /// inputs and shows a hint; a read error does the same in red. loadingSettings stays set
        /// throughout, so filling the controls never marks the page dirty.
        /// </summary>
        private void LoadSettingsUi()
        {
            loadingSettings = true;
            try
            {
                if (!AlvrInstall.IsValidFolder(config.AlvrFolder))
                {
                    SetSettingsEnabled(false);
                    lblClients.Text = "";
                    lblSettingsStatus.Text = "ALVR introuvable : indique son dossier dans l'onglet Connexion.";
                    lblSettingsStatus.ForeColor = Theme.Orange;
                    return;
                }
                string path = AlvrInstall.SessionPath(config.AlvrFolder);
                if (!File.Exists(path))
                {
                    SetSettingsEnabled(false);
                    lblClients.Text = "";
                    lblSettingsStatus.Text = "Lance ALVR une fois (bouton ci-contre) pour créer sa configuration.";
                    lblSettingsStatus.ForeColor = Theme.Orange;
                    return;
                }
                AlvrSession s = AlvrSession.Load(path);
                SetSettingsEnabled(true);
                // Stored values snap to the nearest offered button, so a session fps of 100
                // selects 90.
                segFps.SelectedIndex = NearestFps(s.Fps);
                sldBitrate.Value = s.BitrateMbps;
                lblBitrate.Text = sldBitrate.Value + " Mbit/s";
                segCodec.SelectedIndex = Math.Max(0, Array.IndexOf(CodecValues, s.Codec));
                segRes.SelectedIndex = NearestWidth(s.EyeWidth);
                tglGameAudio.Checked = s.GameAudio;
                tglMic.Checked = s.Microphone;
                tglSkeleton.Checked = s.HandSkeleton;
                tglFoveation.Checked = s.Foveation;
                tglZone.Checked = s.ZoneMemory;
                // The hostname box starts empty on each load; registered clients are listed in
                // lblClients instead.
                txtHostname.Text = "";
                // Les casques déjà enregistrés sont signalés ici, pas dans une zone séparée.
                List<string> clients = s.WiredClients;
                lblClients.Text = clients.Count > 0 ? "Enregistré : " + string.Join(", ", clients.ToArray()) : "Aucun casque enregistré pour le câble.";
                lblClients.ForeColor = clients.Count > 0 ? Theme.Soft : Theme.Orange;
                settingsDirty = false;
                lblSettingsStatus.Text = "Appliqué au prochain lancement de SteamVR.";
                lblSettingsStatus.ForeColor = Theme.Dim;
                UpdateMicHint();
            }
            catch (Exception ex)
            {
                SetSettingsEnabled(false);
                lblSettingsStatus.Text = "Config ALVR illisible : " + ex.Message;
                lblSettingsStatus.ForeColor = Theme.Red;
            }
            finally { loadingSettings = false; }
        }

        /// <summary>
        /// Reads the page into AlvrValues. Missing selections fall back to the first fps and codec.
        /// A missing resolution becomes 0, which SaveSettings and LoadPreset treat as no width.
        /// </summary>
        private AlvrValues CaptureUi() => new AlvrValues
        {
            Fps = FpsChoices[Math.Max(0, segFps.SelectedIndex)],
            Bitrate = sldBitrate.Value,
            Codec = CodecValues[Math.Max(0, segCodec.SelectedIndex)],
            GameAudio = tglGameAudio.Checked,
            Mic = tglMic.Checked,
            Skeleton = tglSkeleton.Checked,
            Foveation = tglFoveation.Checked,
            ZoneMemory = tglZone.Checked,
            EyeWidth = segRes.SelectedIndex >= 0 ? EyeWidths[segRes.SelectedIndex] : 0,
            NewClient = txtHostname.Text.Trim()
        };

        /// <summary>
        /// Rebuilds the items from the store and sets the editable text, empty when select is null.
        /// </summary>
        private void RefreshPresetList(string select)
        {
            cmbPresets.Items.Clear();
            foreach (string n in presets.Names) cmbPresets.Items.Add(n);
            cmbPresets.Text = select ?? "";
        }

        private void SetPresetStatus(string text, Color color)
        {
            // Même zone que les réglages : les préréglages sont des réglages comme les autres.
            lblSettingsStatus.Text = text;
            lblSettingsStatus.ForeColor = color;
        }

        /// <summary>
        /// Empty names are refused. The current page, saved or not, is stored under the name, and
        /// the list is rebuilt with that name shown.
        /// </summary>
        private void SavePreset()
        {
            string name = cmbPresets.Text.Trim();
            if (name == "") { SetPresetStatus("Tape un nom de préréglage avant de sauvegarder.", Theme.Orange); return; }
            presets.Save(name, CaptureUi());
            RefreshPresetList(name);
            SetPresetStatus("Préréglage « " + name + " » sauvegardé.", Theme.Green);
        }

        /// <summary>
        /// Only fills the controls and marks the page dirty; the session is written later by
        /// Enregistrer. A preset without a width keeps the current resolution button.
        /// </summary>
        private void LoadPreset()
        {
            string name = cmbPresets.Text.Trim();
            AlvrValues v = presets.Get(name);
            if (v == null) { SetPresetStatus("Choisis un préréglage dans la liste.", Theme.Orange); return; }
            segFps.SelectedIndex = NearestFps(v.Fps);
            sldBitrate.Value = v.Bitrate;
            segCodec.SelectedIndex = Math.Max(0, Array.IndexOf(CodecValues, v.Codec));
            if (v.EyeWidth > 0) segRes.SelectedIndex = NearestWidth(v.EyeWidth);
            tglGameAudio.Checked = v.GameAudio; tglMic.Checked = v.Mic; tglSkeleton.Checked = v.Skeleton; tglFoveation.Checked = v.Foveation;
            MarkDirty();
            SetPresetStatus("Préréglage « " + name + " » chargé : clique sur Enregistrer pour l'appliquer.", Theme.AccentLight);
        }

        /// <summary>
        /// The name must exist in the store; the list is then rebuilt with an empty selection.
        /// </summary>
        private void DeletePreset()
        {
            string name = cmbPresets.Text.Trim();
            if (presets.Get(name) == null) { SetPresetStatus("Choisis un préréglage dans la liste.", Theme.Orange); return; }
            presets.Delete(name);
            RefreshPresetList(null);
            SetPresetStatus("Préréglage « " + name + " » supprimé.", Theme.Dim);
        }

        // Largeur connue la plus proche parmi les choix proposés, ou -1 sans largeur.
        private static int NearestWidth(int width)
        {
            // Strict < keeps the lower width on ties. 2200 gives index 1 (2064, 136 away); 1872,
            // 192 away from both 1680 and 2064, gives index 0.
            if (width <= 0) return -1;
            int best = 0;
            for (int i = 1; i < EyeWidths.Length; i++)
                if (Math.Abs(EyeWidths[i] - width) < Math.Abs(EyeWidths[best] - width)) best = i;
            return best;
        }

        /// <summary>
        /// Same rule for fps: 100 gives 90, and 105, 15 away from both 90 and 120, stays at 90.
        /// </summary>
        private static int NearestFps(double fps)
        {
            int best = 0;
            for (int i = 1; i < FpsChoices.Length; i++)
                if (Math.Abs(FpsChoices[i] - fps) < Math.Abs(FpsChoices[best] - fps)) best = i;
            return best;
        }

        /// <summary>
        /// Confirmations happen on the UI thread before anything changes: first a mic without the
        /// audio cable, then a restart when the runtime or the dashboard is running. The write runs
        /// in RunBusy after stopping them.
        /// </summary>
        private void SaveSettings()
        {
            if (!AlvrInstall.IsValidFolder(config.AlvrFolder)) return;
            AlvrValues v = CaptureUi();
            if (v.Mic && !vbCable && MessageBox.Show(this, Lang.T("VB-CABLE n'est pas installé : avec le micro activé, ALVR refusera de se connecter.\n\nEnregistrer quand même ?"), "LunaQuest", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            bool vrRunning = IsRunning("vrserver");
            bool dashRunning = IsRunning("ALVR Dashboard");
            if ((vrRunning || dashRunning) && MessageBox.Show(this, Lang.T("SteamVR doit redémarrer pour appliquer les réglages.\n\nRedémarrer maintenant ?"), "LunaQuest", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            string path = AlvrInstall.SessionPath(config.AlvrFolder);
            RunBusy(delegate
            {
                if (vrRunning || dashRunning) { StopSteamVr(); Log("SteamVR fermé pour appliquer les réglages."); }
                AlvrSession s = AlvrSession.Load(path);
                // ApplyTo copies the page into the loaded session. The codec-for-width check and
                // the SuperSampling flag then report adjustments made to the session, and each one
                // is logged.
                v.ApplyTo(s);
                if (s.FixCodecForWidth()) Log("Image de " + s.EncodedWidth + " px de large : trop pour le H264 (" + 4096 + " px max), codec passé en HEVC.");
                if (s.SuperSampling) Log("Résolution au-delà de l'écran du casque : filtre de réduction « super sampling » de Meta activé.");
                s.Save();
                Log("Réglages ALVR enregistrés.");
                // A chosen width also locks the runtime render scale, so the stated width is
                // rendered as is.
                if (v.EyeWidth > 0)
                {
                    try { SteamVrConfig.LockRenderScale(); Log("SteamVR réglé à 100 % pour rendre exactement " + v.EyeWidth + " px par œil."); }
                    catch (Exception ex) { Log("Impossible de régler la résolution de SteamVR : " + ex.Message); }
                }
                // Only a runtime that was running is relaunched; a dashboard that was open stays
                // closed.
                if (vrRunning) { Process.Start("steam://rungameid/250820"); Log("Redémarrage de SteamVR…"); }
            }, delegate
            {
                // settingsDirty is cleared first so LoadSettingsUi reloads from the written
                // session; the status text then replaces its default.
                settingsDirty = false;
                LoadSettingsUi();
                lblSettingsStatus.Text = vrRunning ? "Enregistré, SteamVR redémarre." : "Enregistré. Appliqué au prochain lancement.";
                lblSettingsStatus.ForeColor = Theme.Green;
            });
        }

        /// <summary>
        /// Kills each matching process and waits up to 5 s for it to exit. Errors such as a process
        /// that has already exited are ignored, and every Process is disposed.
        /// </summary>
        private static void StopSteamVr()
        {
            foreach (string name in SteamVrProcesses)
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try { p.Kill(); p.WaitForExit(5000); } catch { }
                    p.Dispose();
                }
        }

        /// <summary>
        /// Starts the dashboard with the install folder as its working directory.
        /// </summary>
        private void OpenAlvrDashboard()
        {
            if (!AlvrInstall.IsValidFolder(config.AlvrFolder)) { Log("ALVR introuvable : indique son dossier dans l'onglet Connexion."); return; }
            string dashboard = AlvrInstall.DashboardPath(config.AlvrFolder);
            if (!File.Exists(dashboard)) { Log("ALVR Dashboard.exe introuvable dans " + config.AlvrFolder); return; }
            Process.Start(new ProcessStartInfo(dashboard) { WorkingDirectory = config.AlvrFolder });
            Log("ALVR Dashboard ouvert. Ferme-le avant d'enregistrer des réglages ici.");
        }

        // Outils qui chargent OpenVR/OpenXR sans être des jeux : jamais fermés.
        private static readonly string[] NotGames = {
            "vrserver", "vrmonitor", "vrcompositor", "vrdashboard", "vrwebhelper", "vrstartup", "vrcmd",
            "ALVR Dashboard", "SpaceCalibrator", "OVR Toolkit", "OVR Toolkit Settings", "AdvancedSettings", "Standable",
            "steam", "steamwebhelper", "obs64", "obs32", "Discord", "explorer", "LunaQuest"
        };

        /// <summary>
        /// A process counts as a VR game when it loads openvr_api.dll or openxr_loader.dll
        /// (case-insensitive) and is neither this process nor in NotGames (exact, case-sensitive
        /// names). Each one gets CloseMainWindow and 4 s to exit before Kill. A process whose
        /// module list cannot be read throws and is skipped by the catch. Every Process is
        /// disposed.
        /// </summary>
        private static int CloseVrGames()
        {
            int closed = 0;
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == self) continue;
                    if (Array.IndexOf(NotGames, p.ProcessName) >= 0) continue;
                    bool hasVr = false;
                    foreach (ProcessModule m in p.Modules)
                    {
                        string name = m.ModuleName.ToLowerInvariant();
                        if (name == "openvr_api.dll" || name == "openxr_loader.dll") { hasVr = true; break; }
                    }
                    if (!hasVr) continue;
                    p.CloseMainWindow();
                    if (!p.WaitForExit(4000)) p.Kill();
                    closed++;
                }
                catch { }
                finally { p.Dispose(); }
            }
            return closed;
        }
    }
}

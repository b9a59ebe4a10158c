/*
 * Runs the whole desktop companion as one window: six pages of controls drawn over a pre-rendered
 * background, a status poller, and the actions that start and stop streaming sessions. Every 2 s
 * Poll builds a Snapshot on a worker thread (processes, network, firewall, ADB device, headset
 * Wi-Fi) and Apply shows it on the UI thread, which also decides automatic disconnects. Headset
 * announcements arrive through OnAnnounced and can start Connect without a click. Long actions go
 * through RunBusy, which runs them on the thread pool one at a time, greys the buttons and polls
 * again afterwards. Caches shared between threads sit behind cacheLock and wifiLock, and the ALVR
 * session file is edited from the settings, body and connect paths.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace SunQuest
{
    /// <summary>
    /// Every page control is added to the form's Controls and also to one of six page lists;
    /// ShowPage switches pages by toggling visibility per list. Card panels are not controls: their
    /// rectangles are kept per page and painted in OnPaint.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Used only in OnHandleCreated to colour the title bar; the returned result is ignored
        /// there.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Package compared in Apply to tell this app's own headset client from other ALVR clients,
        /// and the first entry in FindAlvrPackage's preference order.
        /// </summary>
        const string SunClientPackage = "alvr.client.sunquest";
        /// <summary>
        /// Hostname the headset client announces. OnAnnounced starts sessions only for this name,
        /// and Connect registers it as a Wi-Fi client in the session file.
        /// </summary>
        internal const string SunClientHostname = "sunquest.client";
        /// <summary>
        /// Port used both to switch the headset to wireless ADB (tcpip) and to reach it again, so
        /// wireless serials always read "&lt;ip&gt;:5555".
        /// </summary>
        const int AdbWifiPort = 5555;
        /// <summary>
        /// Apply closes SteamVR once no stream has been seen for longer than this many seconds, but
        /// only after a stream was seen since SteamVR was launched here.
        /// </summary>
        const int IdleDisconnectSeconds = 120;
        /// <summary>
        /// Width of the navigation column, used to centre the nav buttons, to render the background
        /// and to keep falling leaves to its right.
        /// </summary>
        const int SidebarWidth = 80;
        /// <summary>
        /// Parallel to the labels of segFps; NearestFps maps any rate to an index. Example: 85 Hz
        /// is 5 away from both 80 and 90, and the strict comparison keeps the first, so 80.
        /// </summary>
        static readonly int[] FpsChoices = { 72, 80, 90, 120 };
        /// <summary>
        /// Parallel to the segCodec labels; an unknown codec name gives IndexOf -1, which Math.Max
        /// turns into index 0 (H264).
        /// </summary>
        static readonly string[] CodecValues = { "H264", "Hevc", "AV1" };
        // Largeurs proposées par /api/view-resolutions d'ALVR.
        static readonly int[] EyeWidths = { 1680, 2064, 2448, 2880, 3264, 3840 };

        /// <summary>
        /// Base directory of the executable: it holds the ini and presets files, the tutorial page
        /// and headset APK, and is where the downloaded ADB archive is extracted.
        /// </summary>
        readonly string appDir;
        readonly Config config;
        /// <summary>
        /// Guards modelCache and packageCache, which the snapshot worker, PairWireless and
        /// InstallApk all touch from pool threads.
        /// </summary>
        readonly object cacheLock = new object();
        /// <summary>
        /// Model per ADB serial, read once with getprop and reused on every later poll;
        /// PairWireless seeds the entry for the new wireless serial.
        /// </summary>
        readonly Dictionary<string, string> modelCache = new Dictionary<string, string>();
        /// <summary>
        /// Client package per ADB serial; an empty string records "looked up, none installed" so
        /// the lookup isn't repeated, and InstallApk removes the entry to force a fresh read.
        /// </summary>
        readonly Dictionary<string, string> packageCache = new Dictionary<string, string>();
        /// <summary>
        /// Indexed by page number: 0 connection, 1 ALVR settings, 2 guide, 3 body, 4 preferences, 5
        /// Wi-Fi. Controls added with page -1 belong to no list and stay visible on every page.
        /// </summary>
        readonly List<Control>[] pages = { new List<Control>(), new List<Control>(), new List<Control>(), new List<Control>(), new List<Control>(), new List<Control>() };
        /// <summary>
        /// Painted panels per page, same indexing as pages; OnPaint draws them and LeafVisible
        /// keeps leaves off them.
        /// </summary>
        readonly List<Card>[] cards = { new List<Card>(), new List<Card>(), new List<Card>(), new List<Card>(), new List<Card>(), new List<Card>() };
        /// <summary>
        /// Controls whose own border is off; OnPaint draws a filled, outlined frame around each
        /// visible one.
        /// </summary>
        readonly List<Control> fields = new List<Control>();

        /// <summary>
        /// Page currently shown; OnPaint, LeafVisible, Apply and UpdateVrLink all read it.
        /// </summary>
        int page;
        /// <summary>
        /// Background rendered once at the fixed client size; OnPaint copies only the invalidated
        /// part from it.
        /// </summary>
        Bitmap space;
        /// <summary>
        /// nav[i] shows page navPages[i]; the two arrays are parallel.
        /// </summary>
        NavButton[] nav;
        int[] navPages;
        NavTip navTip;
        /// <summary>
        /// Fires every 40 ms (about 25 frames per second) to move leaves, the logo glitch and the
        /// scope.
        /// </summary>
        System.Windows.Forms.Timer fxTimer;
        /// <summary>
        /// A painted panel. The title is translated when the card is built, so it keeps the
        /// language active at start-up.
        /// </summary>
        class Card
        {
            public Rectangle Bounds;
            public string Title;
            public Card(int x, int y, int w, int h, string title) { Bounds = new Rectangle(x, y, w, h); Title = Lang.T(title); }
        }
        /// <summary>
        /// One background leaf: position in client pixels, Angle in degrees, Spin in degrees per
        /// tick, Speed in pixels per tick and Sway a phase in radians.
        /// </summary>
        class FallingLeaf
        {
            public float X, Y, Size, Angle, Spin, Speed, Sway;
            public Color Color;
            public bool Drawn;            // dernier dessin visible à l'écran
            public Rectangle Last;        // et où (pour l'effacer)
        }

        /// <summary>
        /// Six status rows on the connection page: 0 PC network, 1 headset, 2 headset app, 3
        /// headset Wi-Fi, 4 ALVR, 5 SteamVR; always written through SetRow.
        /// </summary>
        readonly StatusDot[] dots = new StatusDot[6];
        readonly Label[] values = new Label[6];
        Label battery;
        MoonButton btnConnect, btnAdb, btnApk, btnFolder, btnRestartVr;
        /// <summary>
        /// connectedState follows whether SteamVR ran at the last Apply and picks Connect or
        /// FullDisconnect on the button. clientWasRunning holds the previous poll's client state,
        /// so only a running-to-stopped change triggers a disconnect.
        /// </summary>
        bool connectedState, clientWasRunning;
        /// <summary>
        /// Last time a poll saw stream statistics. MinValue means no stream since the last connect
        /// or disconnect, which keeps the idle disconnect off.
        /// </summary>
        DateTime lastStream = DateTime.MinValue;

        ToggleSwitch tglAuto, tglAwake, tglDesktop, tglStartup;

        // Onglet Wi-Fi : mesures en direct (Wi-Fi PC, casque, ping, pare-feu).
        readonly object wifiLock = new object();
        /// <summary>
        /// Cache timestamps; MinValue forces a fresh read next time, and OnAnnounced resets pcStamp
        /// when the headset's address changes.
        /// </summary>
        DateTime wifiStamp = DateTime.MinValue, pcStamp = DateTime.MinValue;
        /// <summary>
        /// adbConnectStamp throttles wireless reconnect attempts in ReconnectWirelessAdb.
        /// </summary>
        DateTime firewallStamp = DateTime.MinValue, adbConnectStamp = DateTime.MinValue;
        HeadsetWifi wifiCache;
        PcLink pcCache;
        /// <summary>
        /// firewallAsked limits the automatic firewall prompt to once per run; the Wi-Fi page
        /// button ignores it.
        /// </summary>
        bool firewallCache, firewallAsked;
        /// <summary>
        /// Result of the last manual ping test, passed to NetDiag.Advise for the bitrate advice.
        /// </summary>
        PingStats lastPing;
        Label[] wifiPcValues, wifiHsValues;
        Label lblPing, lblVerdict, lblTips, lblAdvice, lblFirewall, lblFirewallHint;
        MoonButton btnPing, btnApplyBitrate, btnFirewall, btnPairWifi;
        /// <summary>
        /// Advised bitrate in Mbit/s; 0 means no advice and hides the apply button.
        /// </summary>
        int adviceBitrate;
        ToggleSwitch tglLibrary;
        DesktopViewer desktopViewer;
        Label lblPerf, lblUpdate;
        MoonButton btnRecord;
        /// <summary>
        /// Flipped only on the UI thread after the start or stop request succeeded.
        /// </summary>
        bool recording;
        NotifyIcon tray;
        /// <summary>
        /// IndexOf &gt; 0 skips index 0, which holds the executable path; so only a real --tray
        /// argument starts hidden.
        /// </summary>
        bool startHidden = Array.IndexOf(Environment.GetCommandLineArgs(), "--tray") > 0;
        /// <summary>
        /// Folder given after --shots; when set, the app renders screenshots of every page and
        /// exits.
        /// </summary>
        readonly string shotDir = ShotArg();
        /// <summary>
        /// Returns the argument after --shots: "app.exe --shots out" gives "out", while "app.exe
        /// --shots" with nothing after gives null.
        /// </summary>
        static string ShotArg()
        {
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, "--shots");
            return (i > 0 && i + 1 < a.Length) ? a[i + 1] : null;
        }

        /// <summary>
        /// Fires every second; StatsTick uses statsTicks to run the battery check on every tenth
        /// tick only.
        /// </summary>
        System.Windows.Forms.Timer statsTimer;
        int statsTicks;
        /// <summary>
        /// Serials already warned about low battery; a serial is removed at 25 % or more or while
        /// charging, so the warning fires once per discharge.
        /// </summary>
        readonly HashSet<string> lowBatteryWarned = new HashSet<string>();

        /// <summary>
        /// Read-only journal on the connection page, written only through Log.
        /// </summary>
        TextBox log;

        // Onglet Réglages ALVR.
        Segmented segFps;
        MoonSlider sldBitrate;
        Segmented segCodec, segRes;
        ToggleSwitch tglGameAudio, tglMic, tglSkeleton;
        Label lblBitrate, lblMicHint, lblClients, lblSettingsStatus;
        TextBox txtHeadsetIp;
        MoonButton btnSave, btnOpenAlvr, btnPresetLoad, btnPresetSave, btnPresetDelete;
        ToggleSwitch tglFoveation, tglZone;
        ComboBox cmbPresets;
        PresetStore presets;
        /// <summary>
        /// True while LoadSettingsUi assigns control values, so the change events don't mark the
        /// page dirty.
        /// </summary>
        bool loadingSettings;
        /// <summary>
        /// Unsaved edits on the settings page: ShowPage(1) won't reload from disk while set, and
        /// ApplyAdviceBitrate refuses to overwrite them.
        /// </summary>
        bool settingsDirty;
        /// <summary>
        /// Set by the background sound-device query in DetectVbCable; it only goes from false to
        /// true.
        /// </summary>
        bool vbCable;
        System.Windows.Forms.Timer timer;
        /// <summary>
        /// At most one snapshot in flight: Poll returns at once while a slow ADB round is still
        /// running.
        /// </summary>
        bool polling;
        /// <summary>
        /// One RunBusy action at a time; Apply and OnAnnounced also skip their automatic actions
        /// while it is set.
        /// </summary>
        bool busy;
        /// <summary>
        /// Latest snapshot shown by Apply; an empty instance until the first poll returns.
        /// </summary>
        Snapshot last = new Snapshot();

        // Onglet Préférences.
        Segmented segLanguage;
        /// <summary>
        /// Theme tiles, kept so a click can clear the selection on the others.
        /// </summary>
        readonly List<ThemeSwatch> swatches = new List<ThemeSwatch>();
        Label lblPrefStatus;
        /// <summary>
        /// intro and tour are non-null only while shown; each refuses to start while the other
        /// exists.
        /// </summary>
        IntroOverlay intro;
        TutorialOverlay tour;

        // Onglet Corps (FBE / FBT).
        static readonly string[] BodyModes = { "fbe", "fbt" };
        /// <summary>
        /// BodyModes, BodyModeNames and BodyModeTexts are parallel: index 0 is "fbe", index 1 is
        /// "fbt".
        /// </summary>
        static readonly string[] BodyModeNames = { "FBE Unique", "FBT" };
        static readonly string[] BodyModeTexts =
        {
            "Tout le corps estimé par les caméras du casque, sans vrais trackers : choisis les trackers virtuels à créer.",
            "Seulement tes vrais trackers Vive, suivis par tes bases. Le suivi du corps par le casque est coupé."
        };

        /// <summary>
        /// Its index selects the entry of BodyModes; SelectedBodyMode reads it.
        /// </summary>
        Segmented segBodyMode;
        Label lblBodyModeActive, lblBodyModeText, lblRealTrackers, lblBodyStatus, lblBase;
        MoonButton btnBaseOn, btnBaseOff;
        /// <summary>
        /// Parallel to BodyConfig.Joints: tglJoints[i] enables joint i in FBE mode.
        /// </summary>
        readonly ToggleSwitch[] tglJoints = new ToggleSwitch[BodyConfig.Joints.Length];
        ComboBox cmbOffsetJoint;
        /// <summary>
        /// Editors 0 to 2 are translations shown in centimetres but stored in metres; 3 to 5 are
        /// rotations in degrees.
        /// </summary>
        readonly NumericUpDown[] numOffsets = new NumericUpDown[6];
        MoonButton btnBodySave;
        TrackerPreview trackerPreview;
        System.Windows.Forms.Timer previewTimer;

        /// <summary>
        /// Body config in memory; offsets are edited in place and saved at once by OffsetChanged.
        /// </summary>
        BodyConfig body = new BodyConfig();
        /// <summary>
        /// True while code sets body controls, so their events neither mark the page dirty nor save
        /// offsets.
        /// </summary>
        bool loadingBody;
        /// <summary>
        /// State last activated (tracking flag, mode, joint key); SaveBody compares against it to
        /// skip a needless SteamVR restart.
        /// </summary>
        bool bodyTrackingSaved;
        string bodyModeSaved = "fbt";
        string bodyJointsSaved = "";

        /// <summary>
        /// Six title/text rows painted two per row by PaintGuide; the strings are translated at
        /// paint time.
        /// </summary>
        static readonly string[,] GuideSteps =
        {
            { "Active le mode développeur", "Appli Meta Horizon sur ton téléphone › Appareils › ton casque › Mode développeur." },
            { "Installe SteamVR", "Sur Steam, installe SteamVR (gratuit) et lance-le une fois. La partie PC d'ALVR est déjà incluse dans SunQuest : rien d'autre à télécharger." },
            { "Prépare le réseau", "Le PC branché en Ethernet à la box ou au routeur, le casque sur son Wi-Fi 5 GHz (ou 6 GHz). L'onglet Wi-Fi vérifie tout." },
            { "Installe l'appli du casque", "Branche le casque une fois avec un câble, accepte le débogage USB, puis Appairer sans fil et Installer l'appli casque. Tu peux débrancher." },
            { "Joue !", "Dans le casque : Bibliothèque › Sources inconnues › SunQuest. SteamVR démarre tout seul sur le PC et ta bibliothèque de jeux s'ouvre." },
            { "En cas de souci", "Jeu figé : garde le casque éveillé. Saccades : baisse le débit. Pas de son : active Son du jeu. Une manette absente : active les mains squelettiques." },
        };

        // Animations du fond (feuilles, lunette, logo).
        static readonly Rectangle TitleArea = new Rectangle(98, 6, 440, 100);
        /// <summary>
        /// Shared by leaf creation and the logo glitch; used only on the UI thread.
        /// </summary>
        readonly Random fx = new Random();
        /// <summary>
        /// glitchTicks counts frames left in a logo tremor; nextGlitch counts ticks to the next one
        /// (90 ticks at 40 ms is about 3.6 s).
        /// </summary>
        int glitchTicks, nextGlitch = 90;
        /// <summary>
        /// Offsets of the two shifted logo copies: gx horizontal shift, gy the top of each clipping
        /// band.
        /// </summary>
        float gx1, gx2, gy1, gy2;
        readonly List<FallingLeaf> leaves = new List<FallingLeaf>();

        // Petite lunette sur trépied, en haut de la barre latérale.
        static readonly RectangleF ScopeArea = new RectangleF(4, 6, 72, 74);
        // --- automatisation -----------------------------------------------
        const string SunClientLabel = "SunQuest Client";
        /// <summary>
        /// launchedSteamVr is true when this app launched SteamVR; only then may the idle
        /// disconnect close it. autoPaused stops announcements from a just-closed session from
        /// starting it again.
        /// </summary>
        bool launchedSteamVr, autoPaused;
        /// <summary>
        /// Time of the last announcement, or of the disconnect that paused auto-start; a gap of
        /// more than 10 s marks the next one as a fresh app launch.
        /// </summary>
        DateTime lastAnnounce = DateTime.MinValue;
        /// <summary>
        /// Auto-start happens at most once per 60 s.
        /// </summary>
        DateTime lastAutoStart = DateTime.MinValue;
        /// <summary>
        /// The idle-disconnect check runs at most once per 30 s.
        /// </summary>
        DateTime idleCheck = DateTime.MinValue;
        /// <summary>
        /// Foreign hostnames already logged, so each is reported once per run.
        /// </summary>
        readonly HashSet<string> otherHostsLogged = new HashSet<string>();

        /// <summary>
        /// Process names never counted as VR games even if they load the OpenVR or OpenXR runtime;
        /// compared by exact name, case-sensitive.
        /// </summary>
        static readonly string[] NotGames = { "vrserver", "vrmonitor", "vrcompositor", "vrdashboard", "vrwebhelper",
            "vrstartup", "vrcmd", "ALVR Dashboard", "SpaceCalibrator", "OVR Toolkit", "OVR Toolkit Settings",
            "AdvancedSettings", "Standable", "steam", "steamwebhelper", "obs64", "obs32", "Discord",
            "explorer", "SunQuest", "LunaQuest" };

        /// <summary>
        /// Order matters: config is loaded before the pages are built because toggles read it, all
        /// pages exist before ShowPage(0), and the ALVR folder is resolved before settings and the
        /// stats port are read. In --shots mode the constructor stops after loading settings, so
        /// ADB, discovery, timers and the tray never start.
        /// </summary>
        public MainForm()
        {
            appDir = AppDomain.CurrentDomain.BaseDirectory;
            config = new Config(Path.Combine(appDir, "SunQuest.ini"));
            desktopViewer = new DesktopViewer(appDir, Log);

            Text = "SunQuest";
            ClientSize = new Size(1100, 760);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.NightTop;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            DoubleBuffered = true;
            // The executable's own icon; if extraction fails the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Rendered once at the fixed client size; the window can't be resized, so it never
            // needs rebuilding.
            space = SpaceArt.Render(ClientSize, SidebarWidth);

            BuildSidebar();
            BuildConnectionPage();
            BuildSettingsPage();
            BuildGuidePage();
            BuildBodyPage();
            BuildPreferencesPage();
            BuildWifiPage();
            // ShowPage(0) also calls UpdateVrLink, which starts the desktop viewer, even in
            // --shots mode.
            ShowPage(0);

            // Si ALVR fourni avec SunQuest est un autre dossier que celui utilisé jusqu'ici
            // (installation LunaQuest), repartir du seul jeu de données utile : la session.
            string bundled = AlvrInstall.Bundled;
            // Migration runs only when both the bundled and the configured folders are valid.
            // Paths are compared after GetFullPath and trimming trailing backslashes, ignoring
            // case, so "C:\ALVR\" and "c:\alvr" count as the same. It is skipped when the
            // configured folder's driver passes IsLunaStreamer.
            if (AlvrInstall.IsValidFolder(bundled) && AlvrInstall.IsValidFolder(config.AlvrFolder))
            {
                string was = Path.GetFullPath(config.AlvrFolder).TrimEnd('\\');
                if (!string.Equals(was, Path.GetFullPath(bundled).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    && !IsLunaStreamer(config.AlvrFolder))
                {
                    try
                    {
                        // The flag file in the bundled folder makes the session copy happen once;
                        // it records which folder the session came from. The copy overwrites the
                        // bundled session.
                        var flag = Path.Combine(bundled, "sunquest-settings-imported");
                        var oldSession = AlvrInstall.SessionPath(config.AlvrFolder);
                        if (!File.Exists(flag) && File.Exists(oldSession))
                        {
                            File.Copy(oldSession, AlvrInstall.SessionPath(bundled), true);
                            File.WriteAllText(flag, config.AlvrFolder);
                        }
                        Log("ALVR fourni avec SunQuest utilisé, avec tes réglages de " + config.AlvrFolder + ".");
                    }
                    catch (Exception ex) { Log("Réglages ALVR non repris : " + ex.Message); }

                    // The configured folder switches to the bundled one even if the copy above
                    // failed.
                    config.AlvrFolder = bundled;
                    config.Save();
                }
            }
            else if (!AlvrInstall.IsValidFolder(config.AlvrFolder))
            {
                config.AlvrFolder = AlvrInstall.Find() ?? "";
                config.Save();
            }

            // Screenshot mode fills the settings page from disk and skips all live services.
            if (shotDir != null) { LoadSettingsUi(); return; }

            // Adb.Path stays null when ADB isn't found; PairWireless downloads it on demand.
            Adb.Path = Adb.Find();
            Log(Adb.Path != null ? "ADB trouvé : " + Adb.Path : "ADB pas encore installé : « Appairer sans fil » s'en charge.");
            Log(config.AlvrFolder != "" ? "ALVR trouvé : " + config.AlvrFolder
                : "ALVR introuvable : réinstalle SunQuest, il fournit la partie PC d'ALVR.");

            // Announcements arrive off the UI thread and are passed on with BeginInvoke, which
            // throws InvalidOperationException when the window has no handle; such announcements
            // are dropped.
            Discovery.Announced += (host, ip) =>
            {
                try { BeginInvoke(new Action(() => OnAnnounced(host, ip))); }
                catch (InvalidOperationException) { }  // la fenêtre se ferme
            };
            Discovery.Start();

            // État du pare-feu lu en arrière-plan, sans retarder l'ouverture de la fenêtre.
            Task.Run(() =>
            {
                if (!FirewallState())
                    Log("Pare-feu de Windows encore fermé pour le Wi-Fi : il s'ouvrira à la 1re connexion (ou onglet Wi-Fi).");
            });
            // The sound-device query is slow, so it runs on the pool; it updates the microphone
            // hint when done.
            Task.Run(() => DetectVbCable());

            LoadSettingsUi();

            // Every 2 s; a tick while a snapshot is still running does nothing, so slow ADB calls
            // never stack up.
            timer = new System.Windows.Forms.Timer { Interval = 2000 };
            timer.Tick += (s, e) => Poll();
            timer.Start();
            // One immediate poll so the status rows don't stay on "…" for the first 2 s.
            Poll();
            UpdateVrLink();

            // Port for the statistics link read from the session; if the file is missing or
            // unreadable, AlvrLink keeps its current port.
            try { AlvrLink.Port = AlvrSession.Load(AlvrInstall.SessionPath(config.AlvrFolder)).WebServerPort; }
            catch { }
            AlvrLink.Start();

            // Drives the performance line and battery alerts every second.
            statsTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            statsTimer.Tick += (s, e) => StatsTick();
            statsTimer.Start();

            BuildTray();
            // Runs on the pool because CheckForUpdate sleeps 8 s before its request.
            Task.Run(() => CheckForUpdate());

            fxTimer = new System.Windows.Forms.Timer { Interval = 40 };
            fxTimer.Tick += (s, e) => Animate();
            fxTimer.Start();

            // On close: stop any recording so the file is finished, hide the tray icon, stop the
            // viewer, and hand the headset back its normal sleep using the last snapshot's serial.
            FormClosing += (s, e) =>
            {
                if (recording) AlvrLink.Request("StopRecording");  // le fichier se ferme proprement
                if (tray != null) tray.Visible = false;             // l'icône du tiroir se nettoie
                desktopViewer.Stop();
                // Le casque retrouve sa mise en veille normale.
                if (config.KeepAwake && last.Ready) SetKeepAwake(last.Serial, false);
            };
        }

        // Barre du titre aux couleurs de l'appli (Windows 11 ; sans effet ailleurs).
        protected override void OnHandleCreated(EventArgs e)
        {
            // Asks the window manager for dark mode and the theme's caption and text colours, each
            // passed as a 4-byte int; colours go through ToWin32 into the COLORREF layout.
            // Failures are ignored and the default title bar remains.
            base.OnHandleCreated(e);
            try
            {
                int dark = Theme.IsLight ? 0 : 1;
                DwmSetWindowAttribute(Handle, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref dark, 4);
                int caption = System.Drawing.ColorTranslator.ToWin32(Theme.NightTop);
                DwmSetWindowAttribute(Handle, 35 /* DWMWA_CAPTION_COLOR */, ref caption, 4);
                int text = System.Drawing.ColorTranslator.ToWin32(Theme.Text);
                DwmSetWindowAttribute(Handle, 36 /* DWMWA_TEXT_COLOR */, ref text, 4);
            }
            catch { }
        }

        /// <summary>
        /// With a width, the label has a fixed size of one line (font height + 4 px) and longer
        /// text is clipped; without one it sizes to its text. Page -1 keeps the label on every
        /// page.
        /// </summary>
        Label AddLabel(int pageIndex, string text, Font font, Color color, int x, int y, int width = 0)
        {
            var l = new TLabel { Text = text, Font = font, ForeColor = color, BackColor = Color.Transparent, Location = new Point(x, y) };
            if (width > 0) { l.AutoSize = false; l.Size = new Size(width, font.Height + 4); }
            else l.AutoSize = true;
            AddTo(pageIndex, l);
            return l;
        }

        /// <summary>
        /// Always adds the control to the form; a page index of 0 or more also registers it for
        /// page switching. Returns the same control with its own type so calls can be chained.
        /// </summary>
        T AddTo<T>(int pageIndex, T c) where T : Control
        {
            Controls.Add(c);
            if (pageIndex >= 0) pages[pageIndex].Add(c);
            return c;
        }

        MoonButton AddButton(int pageIndex, string text, bool primary, int x, int y, int w, int h)
        {
            // Same placement rules as AddTo; primary selects the highlighted button style.
            return AddTo(pageIndex, new MoonButton(text, primary) { Location = new Point(x, y), Size = new Size(w, h) });
        }

        // --- barre latérale -------------------------------------------------

        void BuildSidebar()
        {
            // The hover tip is added before the buttons, so it exists when their MouseEnter
            // handlers run.
            navTip = new NavTip();
            Controls.Add(navTip);
            var buttons = new[]
            {
                new NavButton("plug", "Connexion"),
                new NavButton("wifi", "Wi-Fi"),
                new NavButton("sliders", "Réglages ALVR"),
                new NavButton("body", "Corps et trackers"),
                new NavButton("gear", "Paramètres"),
                new NavButton("book", "Guide"),
            };
            // En haut : connexion, Wi-Fi, réglages ALVR, corps ; en bas : paramètres et guide.
            var tops = new[] { 96, 156, 216, 276, ClientSize.Height - 52 - 22 - 60, ClientSize.Height - 52 - 22 };
            // Button order differs from page numbers: the second button opens page 5 (Wi-Fi), the
            // third page 1, the fourth 3, the fifth 4 and the sixth 2 (guide). The last two sit at
            // the bottom: 760 - 52 - 22 = 686 px and 60 px above it.
            navPages = new[] { 0, 5, 1, 3, 4, 2 };
            nav = buttons;
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copied to a local so each click handler captures its own page number and not the
                // loop variable.
                int index = navPages[i];
                var b = buttons[i];
                b.Location = new Point((SidebarWidth - b.Width) / 2, tops[i]);
                b.Click += (s, e) => ShowPage(index);
                b.MouseEnter += (s, e) => { navTip.Text = b.Text; navTip.ShowNext(b); };
                b.MouseLeave += (s, e) => { navTip.Visible = false; };
                // Page -1: the sidebar stays visible on every page.
                AddTo(-1, b);
            }
        }

        // --- page Connexion -------------------------------------------------

        void BuildConnectionPage()
        {
            // Painted panels of the connection page; the controls below are placed inside them by
            // coordinates.
            cards[0].Add(new Card(104, 116, 470, 368, "État"));
            cards[0].Add(new Card(590, 116, 482, 368, "Actions"));
            cards[0].Add(new Card(104, 500, 968, 232, "Journal"));

            // Right-aligned in the top right of the state card; Apply fills it only when a battery
            // level is known.
            battery = AddLabel(0, "", Theme.Small, Theme.Soft, 404, 128, 150);
            battery.TextAlign = ContentAlignment.MiddleRight;

            string[] labels = { "Réseau du PC", "Casque", "Appli casque", "Wi-Fi casque", "ALVR (PC)", "SteamVR" };
            for (int i = 0; i < labels.Length; i++)
            {
                // Rows 42 px apart from y = 168, so row 5 sits at 378, still inside the state card
                // that ends at 484.
                int y = 168 + i * 42;
                dots[i] = AddTo(0, new StatusDot { Location = new Point(122, y) });
                AddLabel(0, labels[i], Theme.Body, Theme.Soft, 150, y);
                values[i] = AddLabel(0, "…", Theme.BodyBold, Theme.Text, 280, y - 1, 280);
            }
            // Un clic sur l'état d'ALVR permet d'indiquer son dossier.
            values[4].Cursor = Cursors.Hand;
            values[4].Click += (s, e) => PickAlvrFolder();
            // Two lines tall, since the performance text holds a line break.
            lblPerf = AddLabel(0, "", Theme.Small, Theme.Dim, 124, 424, 430);
            lblPerf.Height = Theme.Small.Height * 2 + 6;

            btnConnect = AddButton(0, "Connecter", true, 610, 158, 318, 60);
            btnRecord = AddButton(0, "Filmer", false, 940, 158, 112, 60);
            btnRecord.Click += (s, e) => ToggleRecording();
            // The same button disconnects or connects depending on the state from the last poll.
            btnConnect.Click += (s, e) => { if (connectedState) RunBusy(FullDisconnect); else RunBusy(Connect); };
            btnAdb = AddButton(0, "Appairer sans fil", false, 610, 234, 215, 42);
            btnAdb.Click += (s, e) => RunBusy(PairWireless);
            btnApk = AddButton(0, "Installer l'appli casque", false, 837, 234, 215, 42);
            btnApk.Click += (s, e) => InstallApk();
            btnFolder = AddButton(0, "Bibliothèque (casque)", false, 610, 286, 215, 42);
            btnFolder.Click += (s, e) => OpenLibraryInHeadset();
            btnRestartVr = AddButton(0, "Relancer SteamVR", false, 837, 286, 215, 42);
            btnRestartVr.Click += (s, e) => RunBusy(RestartSteamVr);

            // Every option toggle writes config and saves the ini at once.
            tglAuto = AddTo(0, new ToggleSwitch("Démarrer SteamVR quand j'ouvre l'appli du casque")
            {
                Location = new Point(612, 340), Size = new Size(440, 28), Checked = config.AutoConnect,
            });
            tglAuto.CheckedChanged += (s, e) => { config.AutoConnect = tglAuto.Checked; config.Save(); };

            tglLibrary = AddTo(0, new ToggleSwitch("Ouvrir la bibliothèque de jeux à la connexion")
            {
                Location = new Point(612, 368), Size = new Size(440, 28), Checked = config.LibraryOnConnect,
            });
            // Pushes the option to the desktop viewer straight away.
            tglLibrary.CheckedChanged += (s, e) =>
            {
                config.LibraryOnConnect = tglLibrary.Checked;
                config.Save();
                UpdateVrLink();
            };

            tglAwake = AddTo(0, new ToggleSwitch("Garder le casque éveillé (ADB, évite les jeux figés)")
            {
                Location = new Point(612, 396), Size = new Size(440, 28), Checked = config.KeepAwake,
            });
            // Applied at once only when the last poll saw an authorised ADB device. Serial and
            // value are copied before Task.Run, so the ADB call uses the state at the time of the
            // click.
            tglAwake.CheckedChanged += (s, e) =>
            {
                config.KeepAwake = tglAwake.Checked;
                config.Save();
                if (last.Ready)
                {
                    var serial = last.Serial; bool on = tglAwake.Checked;
                    Task.Run(() => SetKeepAwake(serial, on));
                }
            };
            tglDesktop = AddTo(0, new ToggleSwitch("Écran du PC dans le casque (2× menu gauche)")
            {
                Location = new Point(612, 424), Size = new Size(440, 28), Checked = config.DesktopViewer,
            });
            tglDesktop.CheckedChanged += (s, e) =>
            {
                config.DesktopViewer = tglDesktop.Checked;
                config.Save();
                UpdateVrLink();
                if (!tglDesktop.Checked) Log("Écran PC désactivé.");
            };

            tglStartup = AddTo(0, new ToggleSwitch("Lancer avec Windows (attend le casque en fond)")
            {
                Location = new Point(612, 452), Size = new Size(440, 28), Checked = Startup.Enabled,
            });
            // Startup.Enabled can throw; the error is logged.
            tglStartup.CheckedChanged += (s, e) =>
            {
                try
                {
                    Startup.Enabled = tglStartup.Checked;
                    Log(tglStartup.Checked
                        ? "SunQuest se lancera avec Windows, en discret près de l'horloge."
                        : "SunQuest ne se lancera plus avec Windows.");
                }
                catch (Exception ex) { Log("Impossible de changer le lancement avec Windows : " + ex.Message); }
            };

            // No scroll bars or border; it is in fields so OnPaint frames it like the other
            // inputs.
            log = AddTo(0, new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.None,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Field,
                ForeColor = Theme.Soft,
                Font = Theme.Mono,
                Location = new Point(126, 542),
                Size = new Size(924, 170),
            });
            fields.Add(log);
        }

        // --- page Réglages ALVR ---------------------------------------------

        void BuildSettingsPage()
        {
            // Painted panels of the settings page.
            cards[1].Add(new Card(104, 116, 470, 352, "Image"));
            cards[1].Add(new Card(590, 116, 482, 352, "Son, manettes et image"));
            cards[1].Add(new Card(104, 484, 470, 112, "Casque Wi-Fi"));
            cards[1].Add(new Card(590, 484, 482, 112, "Mes préréglages"));

            AddLabel(1, "Images par seconde (Hz)", Theme.Body, Theme.Soft, 124, 150);
            // Labels match FpsChoices index for index.
            segFps = AddTo(1, new Segmented(new[] { "72", "80", "90", "120" }) { Location = new Point(124, 174), Size = new Size(430, 38) });

            AddLabel(1, "Débit vidéo", Theme.Body, Theme.Soft, 124, 228);
            lblBitrate = AddLabel(1, "", Theme.BodyBold, Theme.Text, 404, 227, 150);
            lblBitrate.TextAlign = ContentAlignment.MiddleRight;
            sldBitrate = AddTo(1, new MoonSlider(20, 300, 5) { Location = new Point(122, 252), Size = new Size(434, 30) });

            AddLabel(1, "Codec", Theme.Body, Theme.Soft, 124, 296);
            segCodec = AddTo(1, new Segmented(new[] { "H.264" , "HEVC", "AV1" }) { Location = new Point(124, 320), Size = new Size(430, 38) });

            AddLabel(1, "Résolution par œil (largeur en pixels)", Theme.Body, Theme.Soft, 124, 374);
            // Labels match EyeWidths index for index; no selection means automatic width.
            segRes = AddTo(1, new Segmented(new[] { "1680", "2064", "2448", "2880", "3264", "3840" })
            { Location = new Point(124, 398), Size = new Size(430, 38) });

            tglGameAudio = AddTo(1, new ToggleSwitch("Son du jeu dans le casque") { Location = new Point(610, 156), Size = new Size(440, 28) });
            tglMic = AddTo(1, new ToggleSwitch("Micro du casque") { Location = new Point(610, 200), Size = new Size(440, 28) });
            lblMicHint = AddLabel(1, "", Theme.Small, Theme.Dim, 666, 230, 390);
            tglSkeleton = AddTo(1, new ToggleSwitch("Mains squelettiques (suivi des mains)") { Location = new Point(610, 266), Size = new Size(440, 28) });
            AddLabel(1, "À laisser activé : sans lui, une manette peut manquer.", Theme.Small, Theme.Dim, 666, 296, 390);
            tglFoveation = AddTo(1, new ToggleSwitch("Fovéation (bords de l'image moins nets)") { Location = new Point(610, 326), Size = new Size(440, 28) });
            AddLabel(1, "Conseillé en Wi-Fi : moins de données, image plus stable.", Theme.Small, Theme.Dim, 666, 354, 390);
            tglZone = AddTo(1, new ToggleSwitch("Mémoire de zone (trackers)") { Location = new Point(610, 384), Size = new Size(440, 28) });
            AddLabel(1, "Garde la calibration des trackers entre les sessions.", Theme.Small, Theme.Dim, 666, 412, 390);

            AddLabel(1, "Adresse IP du casque (vide : trouvée toute seule)", Theme.Body, Theme.Soft, 124, 518);
            // Empty means automatic. CaptureUi validates it with ValidIp.
            txtHeadsetIp = AddTo(1, new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Field,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 10.5f),
                Location = new Point(130, 552),
                Size = new Size(200, 24),
            });
            fields.Add(txtHeadsetIp);
            lblClients = AddLabel(1, "", Theme.Small, Theme.Soft, 352, 554, 210);

            // Presets live next to the executable, apart from the ALVR session.
            presets = new PresetStore(Path.Combine(appDir, "SunQuest.presets"));
            // Editable drop-down, so a new preset name can be typed before SavePreset.
            cmbPresets = AddTo(1, new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Field,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 10f),
                Location = new Point(616, 518),
                Size = new Size(430, 26),
            });
            fields.Add(cmbPresets);
            btnPresetLoad = AddButton(1, "Charger", false, 610, 556, 140, 30);
            btnPresetLoad.Click += (s, e) => LoadPreset();
            btnPresetSave = AddButton(1, "Sauvegarder", false, 758, 556, 150, 30);
            btnPresetSave.Click += (s, e) => SavePreset();
            btnPresetDelete = AddButton(1, "Supprimer", false, 916, 556, 136, 30);
            btnPresetDelete.Click += (s, e) => DeletePreset();
            // Starts with the list filled and the name box empty.
            RefreshPresetList(null);

            lblSettingsStatus = AddLabel(1, "", Theme.Small, Theme.Soft, 106, 636, 560);
            btnOpenAlvr = AddButton(1, "Ouvrir ALVR (avancé)", false, 682, 620, 200, 46);
            btnOpenAlvr.Click += (s, e) => OpenAlvrDashboard();
            btnSave = AddButton(1, "Enregistrer", true, 892, 620, 180, 46);
            btnSave.Click += (s, e) => SaveSettings();
            // One handler shared by most controls; MarkDirty does nothing while LoadSettingsUi is
            // filling them.
            var dirty = new EventHandler((s, e) => MarkDirty());
            segFps.SelectionChanged += dirty;
            segCodec.SelectionChanged += dirty;
            segRes.SelectionChanged += dirty;
            tglGameAudio.CheckedChanged += dirty;
            // The microphone toggle also refreshes the hint, which warns only when the mic is on
            // without a virtual audio cable.
            tglMic.CheckedChanged += (s, e) => { MarkDirty(); UpdateMicHint(); };
            tglSkeleton.CheckedChanged += dirty;
            tglFoveation.CheckedChanged += dirty;
            tglZone.CheckedChanged += dirty;
            // The label follows every value change, including those made by code, before marking
            // the page dirty.
            sldBitrate.ValueChanged += (s, e) => { lblBitrate.Text = sldBitrate.Value + " Mbit/s"; MarkDirty(); };
            txtHeadsetIp.TextChanged += dirty;
        }

        // --- page Préférences -----------------------------------------------

        void BuildPreferencesPage()
        {
            // Painted panels of the preferences page.
            cards[4].Add(new Card(104, 116, 968, 124, "Langue"));
            cards[4].Add(new Card(104, 256, 968, 272, "Thème"));
            cards[4].Add(new Card(104, 544, 968, 188, "Démarrage"));

            // Libellés dans leur langue, non traduits.
            segLanguage = AddTo(4, new Segmented(Lang.Names) { Location = new Point(124, 166), Size = new Size(560, 40) });
            // Selected before the handler is attached, so building the page doesn't prompt for a
            // restart; an unknown code (-1) falls back to 0.
            segLanguage.SelectedIndex = Math.Max(0, Array.IndexOf(Lang.Codes, Lang.Code));
            segLanguage.SelectionChanged += (s, e) =>
            {
                // The code is saved and a restart offered only if it differs from the stored one.
                var code = Lang.Codes[segLanguage.SelectedIndex];
                if (code == config.Language) return;
                config.Language = code;
                config.Save();
                AskRestart();
            };

            var hint = AddLabel(4, "La langue et le thème s'appliquent au redémarrage de SunQuest.",
                Theme.Small, Theme.Dim, 706, 166, 346);
            hint.Height = Theme.Small.Height * 2 + 8;

            // Four tiles per row, 234 px apart, rows 110 px apart: tile 5 goes to column 1, row 1,
            // at (358, 410).
            for (int i = 0; i < Theme.Names.Length; i++)
            {
                var sw = AddTo(4, new ThemeSwatch(Theme.Names[i], Theme.Labels[i])
                {
                    Location = new Point(124 + (i % 4) * 234, 300 + (i / 4) * 110),
                });
                // The highlight shows the theme in use now, while the click compares against the
                // stored one, which may already name a theme waiting for a restart.
                sw.Selected = Theme.Names[i] == Theme.Current;
                sw.Click += (s, e) =>
                {
                    if (sw.ThemeName == config.Theme) return;
                    // Exactly one tile stays highlighted.
                    foreach (var other in swatches) other.Selected = other == sw;
                    config.Theme = sw.ThemeName;
                    config.Save();
                    AskRestart();
                };
                swatches.Add(sw);
            }
            var tglIntro = AddTo(4, new ToggleSwitch("Animation au démarrage (coup de sabre)")
            {
                Location = new Point(124, 590), Size = new Size(520, 28), Checked = config.Intro,
            });
            tglIntro.CheckedChanged += (s, e) => { config.Intro = tglIntro.Checked; config.Save(); };

            var playIntro = AddButton(4, "Voir l'animation", false, 124, 636, 240, 42);
            // Replays the intro without starting the tour afterwards.
            playIntro.Click += (s, e) => PlayIntro(false);
            var relearn = AddButton(4, "Revoir le tutoriel", false, 376, 636, 240, 42);
            relearn.Click += (s, e) => StartTour();

            lblPrefStatus = AddLabel(4, "", Theme.Small, Theme.Soft, 124, 694, 920);
        }

        /// <summary>
        /// The status label is set whatever the answer. On Yes the tray icon is hidden first so it
        /// doesn't linger, then the app restarts.
        /// </summary>
        void AskRestart()
        {
            lblPrefStatus.Text = "Enregistré. Redémarre SunQuest pour appliquer.";
            if (MessageBox.Show(this,
                Lang.T("SunQuest doit redémarrer pour appliquer ce changement.\n\nRedémarrer maintenant ?"),
                "SunQuest", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            if (tray != null) tray.Visible = false;
            Application.Restart();
        }

        /// <summary>
        /// In --shots mode TakeShots is queued until the window is on screen, any error goes to
        /// erreur.txt, and the process exits with code 0. A start with --tray shows nothing;
        /// otherwise the intro plays, followed by the tour if it was never completed, or the tour
        /// plays alone.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (shotDir != null)
            {
                BeginInvoke((Action)(() =>
                {
                    try { TakeShots(); }
                    catch (Exception ex) { try { File.WriteAllText(Path.Combine(shotDir, "erreur.txt"), ex.ToString()); } catch { } }
                    Environment.Exit(0);
                }));
                return;
            }
            if (startHidden) return;
            if (config.Intro) PlayIntro(!config.TutorialSeen);
            else if (!config.TutorialSeen) StartTour();
        }

        // Captures de chaque onglet pour vérifier l'affichage (lancé avec --shots),
        // face à une connexion simulée pour que tous les panneaux soient remplis.
        void TakeShots()
        {
            // Builds a fixed fake state (log lines, a ready wireless headset, an open firewall, a
            // clean ping, all rows green) so every panel is filled, then captures each page.
            Directory.CreateDirectory(shotDir);
            log.Clear();
            foreach (var line in new[]
            {
                "SunQuest Client trouvé sur le Wi-Fi : 192.168.1.42.",
                "Appli SunQuest ouverte dans le casque : démarrage de SteamVR…",
                "ALVR passé en UDP (le mode du Wi-Fi).",
                "Casque « sunquest.client » prêt pour le Wi-Fi (192.168.1.42).",
                "Manettes réglées sur celles du Quest 3.",
                "Lancement de SteamVR…",
                "Le casque se connecte dans quelques secondes. Bon jeu !",
                "Bibliothèque : lancement de Beat Saber.",
            }) Log(line);

            // The serial uses the ip:5555 form, as a wireless ADB device would.
            last = new Snapshot
            {
                Serial = "192.168.1.42:5555", State = "device", Model = "Quest 3", Battery = 82,
                SteamVrRunning = true, Streaming = true,
                Pc = new PcLink { Name = "Ethernet", Description = "Carte Ethernet 2.5 GbE", Mbps = 1000, Address = IPAddress.Parse("192.168.1.20") },
                Wifi = new HeadsetWifi { Ssid = "MaBox-5G", Standard = "11ax", Rssi = -48, FrequencyMHz = 5180, TxMbps = 1201, RxMbps = 1080, Address = IPAddress.Parse("192.168.1.42") },
            };
            // Cache set under its lock with a fresh stamp, so ShowWifiPage and FirewallState
            // report the firewall as open.
            lock (wifiLock) { firewallCache = true; firewallStamp = DateTime.UtcNow; }
            lastPing = new PingStats { Sent = 40, Received = 40, AvgMs = 3.4, MaxMs = 9, JitterMs = 1.2 };
            lblPing.Text = "moyenne 3.4 ms · max 9 ms · gigue 1.2 ms · 0 % perdus";
            lblPing.ForeColor = Theme.Green;

            SetRow(0, Theme.Green, "Ethernet · 1 Gbit/s");
            SetRow(1, Theme.Green, "Quest 3 · ADB sans fil");
            SetRow(2, Theme.Green, "En jeu");
            SetRow(3, Theme.Green, "5 GHz · 1201 Mbit/s · -48 dBm");
            SetRow(4, Theme.Green, "Prêt");
            SetRow(5, Theme.Green, "Lancé");
            battery.Text = Lang.T("Batterie casque 82 %");
            lblPerf.Text = Lang.T("Perfs : 90/90 im/s · latence 38 ms · 150 Mbit/s · aucune perte\nDans le casque : enfonce les deux joysticks en même temps.");
            lblPerf.ForeColor = Theme.Soft;
            connectedState = true;
            UpdateConnectButton();

            // Page index and file name pairs, in sidebar order.
            var views = new[] { Tuple.Create(0, "connexion"), Tuple.Create(5, "wifi"), Tuple.Create(1, "reglages"),
                Tuple.Create(3, "corps"), Tuple.Create(4, "parametres"), Tuple.Create(2, "guide") };
            foreach (var view in views)
            {
                ShowPage(view.Item1);
                // ShowPage(1) has just reloaded settings from disk; the labels below are
                // overridden so the capture doesn't depend on the local install.
                if (view.Item1 == 1)
                {
                    txtHeadsetIp.Text = "";
                    lblClients.Text = Lang.T("Enregistré · vu en 192.168.1.42");
                    lblSettingsStatus.Text = "";
                    vbCable = true;  // pour une photo sans l'avertissement VB-CABLE
                    UpdateMicHint();
                }
                // ShowPage starts a 7-tick tremor; clearing it draws the logo without shifted
                // copies.
                glitchTicks = 0;
                // Refresh paints synchronously and DoEvents drains pending messages, so the
                // capture shows the finished page.
                Refresh();
                Application.DoEvents();
                var bmp = SnapshotClient();
                try { bmp.Save(Path.Combine(shotDir, view.Item2 + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
                finally { bmp.Dispose(); }
            }
            // Closing ends the loop; OnShown then calls Environment.Exit.
            Close();
        }

        // Image de la fenêtre réduite à sa partie intérieure, sans l'intro ni le tutoriel.
        public Bitmap SnapshotClient()
        {
            // Overlays are hidden during the capture and restored after. DrawToBitmap draws the
            // whole window with its frame, and the client area is cut out by its offset inside the
            // window: window at (100, 100) with client origin at (108, 131) on screen gives a cut
            // starting at (8, 31).
            bool hadIntro = intro != null && intro.Visible, hadTour = tour != null && tour.Visible;
            if (hadIntro) intro.Visible = false;
            if (hadTour) tour.Visible = false;
            var origin = PointToScreen(Point.Empty);
            var rect = new Rectangle(origin.X - Left, origin.Y - Top, ClientSize.Width, ClientSize.Height);
            Bitmap result;
            using (var full = new Bitmap(Width, Height))
            {
                DrawToBitmap(full, new Rectangle(0, 0, Width, Height));
                result = new Bitmap(ClientSize.Width, ClientSize.Height);
                using (var g = Graphics.FromImage(result))
                    g.DrawImage(full, new Rectangle(Point.Empty, ClientSize), rect, GraphicsUnit.Pixel);
            }
            // Mono's DrawToBitmap paints the window alone, without its controls.
            if (Type.GetType("Mono.Runtime") != null) DrawControls(this, result, Point.Empty);
            if (hadIntro) intro.Visible = true;
            if (hadTour) tour.Visible = true;
            return result;
        }

        // Visible controls of parent at its offset at, bottom of the stack first, each with its own.
        static void DrawControls(Control parent, Bitmap bmp, Point at)
        {
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                var c = parent.Controls[i];
                if (!c.Visible) continue;
                var r = new Rectangle(at.X + c.Left, at.Y + c.Top, c.Width, c.Height);
                c.DrawToBitmap(bmp, r);
                DrawControls(c, bmp, r.Location);
            }
        }

        /// <summary>
        /// Does nothing while either overlay is present. It covers the client area, switches to
        /// page 0 first, and when finished removes and disposes itself, then starts the tour if
        /// asked.
        /// </summary>
        void PlayIntro(bool thenTour)
        {
            if (intro != null || tour != null) return;
            ShowPage(0);
            intro = new IntroOverlay(this) { Bounds = ClientRectangle };
            Controls.Add(intro);
            intro.BringToFront();
            intro.Finished += (s, e) =>
            {
                Controls.Remove(intro);
                intro.Dispose();
                intro = null;
                if (thenTour) StartTour();
            };
            intro.Start();
        }

        // Aussi appelé par le bouton « Revoir le tutoriel ».
        public void StartTour()
        {
            // Refuses while either overlay is present. When the tour ends, it is removed and
            // disposed, page 0 returns, and TutorialSeen is saved so it won't start by itself
            // again.
            if (tour != null || intro != null) return;
            tour = new TutorialOverlay(this, TourSteps()) { Bounds = ClientRectangle };
            Controls.Add(tour);
            tour.BringToFront();
            tour.Finished += (s, e) =>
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

        /// <summary>
        /// Switches only when needed, since ShowPage reloads the settings, body and Wi-Fi pages
        /// every time.
        /// </summary>
        public void ShowPageForTour(int index) { if (page != index) ShowPage(index); }

        // Zones des cartes de chaque onglet.
        List<TourStep> TourSteps()
        {
            // Same formula as the guide button's top (686 px), so the last step's frame surrounds
            // that button.
            int guideY = ClientSize.Height - 52 - 22;
            // Each step names a page and a frame to highlight, Rectangle.Empty for none. The
            // frames repeat card bounds from the Build methods, so moving a card means moving its
            // step too.
            return new List<TourStep>
            {
                new TourStep(0, Rectangle.Empty, "Bienvenue dans SunQuest",
                    "Joue à tes jeux PC VR sur ton Quest sans fil, par le Wi-Fi. Voici un tour rapide de l'appli : il avance tout seul, ou clique pour passer à la suite."),
                new TourStep(0, new Rectangle(12, 90, 56, 250), "Le menu",
                    "Une icône par partie de l'appli. Passe la souris dessus pour voir son nom."),
                new TourStep(0, new Rectangle(104, 116, 470, 368), "État en direct",
                    "Le réseau du PC, le casque, son Wi-Fi, ALVR et SteamVR : tu vois d'un coup d'œil ce qui est prêt. Les perfs du jeu s'affichent en bas."),
                new TourStep(0, new Rectangle(604, 150, 456, 76), "Connecter et filmer",
                    "Ouvre SunQuest dans le casque : SteamVR démarre tout seul. Le bouton Connecter fait pareil depuis le PC, Filmer enregistre ta session."),
                new TourStep(0, new Rectangle(604, 334, 456, 146), "Options",
                    "Démarrage automatique, bibliothèque de jeux dans le casque, casque éveillé, écran du PC et lancement avec Windows."),
                new TourStep(5, new Rectangle(104, 116, 968, 616), "Wi-Fi",
                    "Le réseau du PC et du casque, un test de ping et le débit conseillé pour ton Wi-Fi, appliqué en un clic."),
                new TourStep(0, new Rectangle(104, 500, 968, 232), "Journal",
                    "Tout ce que fait SunQuest s'affiche ici, avec les éventuels problèmes et comment les régler."),
                new TourStep(1, new Rectangle(104, 116, 470, 352), "Réglages ALVR",
                    "Images par seconde, débit, codec et résolution, sans ouvrir ALVR."),
                new TourStep(1, new Rectangle(590, 484, 482, 112), "Mes préréglages",
                    "Enregistre tes réglages pour chaque jeu et recharge-les en un clic."),
                new TourStep(3, new Rectangle(104, 116, 560, 396), "Corps et trackers",
                    "FBE Unique pour estimer tout le corps avec le casque, ou FBT avec tes vrais trackers Vive."),
                new TourStep(3, new Rectangle(680, 116, 392, 616), "Aperçu en direct",
                    "Tes appareils en 3D, leur suivi et leur batterie. En bas : allumer ou éteindre tes base stations."),
                new TourStep(4, new Rectangle(104, 116, 968, 412), "Paramètres",
                    "Choisis la langue et le thème de SunQuest."),
                new TourStep(2, new Rectangle(12, guideY - 4, 56, 60), "Guide",
                    "Le guide pas à pas est toujours ici, en bas à gauche. Dans le casque, enfonce les deux joysticks pour voir les perfs. Bon jeu !"),
            };
        }

        /// <summary>
        /// One card whose content PaintGuide draws; the button opens Tutoriel.html with its default
        /// program, or says it is missing.
        /// </summary>
        void BuildGuidePage()
        {
            cards[2].Add(new Card(104, 116, 968, 616, "Premiers pas"));
            var full = AddButton(2, "Ouvrir le tutoriel complet", false, 828, 670, 224, 42);
            full.Click += (s, e) =>
            {
                var path = Path.Combine(appDir, "Tutoriel.html");
                if (File.Exists(path))
                {
                    try { Process.Start(path); }
                    catch (Exception ex) { Log("Impossible d'ouvrir le tutoriel : " + ex.Message); }
                }
                else MessageBox.Show(this, Lang.T("Le fichier Tutoriel.html n'est pas à côté de SunQuest.exe."), "SunQuest");
            };
        }

        // --- onglet Corps (FBE / FBT) ----------------------------------------

        void BuildBodyPage()
        {
            // Selection changes made by LoadBodyUi are ignored; only user changes reset the joints
            // and mark the page dirty.
            segBodyMode = AddTo(3, new Segmented(BodyModeNames) { Location = new Point(104, 116), Size = new Size(560, 40) });
            segBodyMode.SelectionChanged += (s, e) => { if (!loadingBody) BodyModeChanged(true); };

            lblBodyModeActive = AddLabel(3, "", Theme.Small, Theme.Soft, 104, 164, 560);

            cards[3].Add(new Card(104, 192, 560, 320, "Réglages du mode"));
            cards[3].Add(new Card(104, 528, 560, 140, "Décalages des trackers virtuels"));
            cards[3].Add(new Card(680, 116, 392, 616, "Aperçu en direct"));

            lblBodyModeText = AddLabel(3, "", Theme.Body, Theme.Soft, 124, 232, 520);
            lblBodyModeText.AutoSize = false;
            lblBodyModeText.Size = new Size(520, 62);

            // Two columns 260 px apart, rows 36 px apart: joint 3 is in column 1, row 1, at (384,
            // 338).
            for (int i = 0; i < tglJoints.Length; i++)
            {
                int col = i % 2, row = i / 2;
                tglJoints[i] = AddTo(3, new ToggleSwitch(BodyConfig.JointLabels[i])
                {
                    Location = new Point(124 + col * 260, 302 + row * 36),
                    Size = new Size(250, 28),
                });
                tglJoints[i].CheckedChanged += (s, e) => { if (!loadingBody) MarkBodyDirty(); };
            }

            // Occupies the same area as the joint toggles; BodyModeChanged shows one or the other.
            lblRealTrackers = AddLabel(3, "", Theme.Small, Theme.Soft, 124, 296, 520);
            lblRealTrackers.AutoSize = false;
            lblRealTrackers.Size = new Size(520, 190);

            cmbOffsetJoint = AddTo(3, new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Field,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 10f),
                Location = new Point(128, 568),
                Size = new Size(196, 26),
            });
            // Liste dessinée à la main : celle de Windows resterait claire dans une appli sombre.
            cmbOffsetJoint.DrawMode = DrawMode.OwnerDrawFixed;
            // Items drawn by hand with the theme colours: the selected one on the accent colour.
            // Index -1 (no item) paints the background only.
            cmbOffsetJoint.DrawItem += (s, e) =>
            {
                bool sel = (e.State & DrawItemState.Selected) != 0;
                using (var b = new SolidBrush(sel ? Theme.Electric : Theme.Field))
                    e.Graphics.FillRectangle(b, e.Bounds);
                if (e.Index >= 0)
                    TextRenderer.DrawText(e.Graphics, cmbOffsetJoint.Items[e.Index].ToString(),
                        cmbOffsetJoint.Font, e.Bounds, Theme.Text,
                        TextFormatFlags.VerticalCenter);
            };
            // Item i is the translated label of BodyConfig.Joints[i], which is how ShowOffsets and
            // OffsetChanged find the joint.
            foreach (var label in BodyConfig.JointLabels) cmbOffsetJoint.Items.Add(Lang.T(label));
            cmbOffsetJoint.SelectedIndex = 0;
            cmbOffsetJoint.SelectedIndexChanged += (s, e) => ShowOffsets();
            fields.Add(cmbOffsetJoint);

            // Three editors per row, two rows: translations from -50 to 50 cm in steps of 0.5 with
            // one decimal, rotations from -180 to 180° in steps of 5.
            string[] labels = { "Côté (cm)", "Hauteur (cm)", "Avant (cm)", "Rot. X (°)", "Rot. Y (°)", "Rot. Z (°)" };
            for (int i = 0; i < 6; i++)
            {
                // Captured per editor so each handler writes its own axis.
                int axis = i;
                int col = i % 3, row = i / 3;
                AddLabel(3, labels[i], Theme.Small, Theme.Soft, 348 + col * 104, 552 + row * 52, 100);
                numOffsets[i] = AddTo(3, new NumericUpDown
                {
                    Minimum = i < 3 ? -50 : -180,
                    Maximum = i < 3 ? 50 : 180,
                    DecimalPlaces = i < 3 ? 1 : 0,
                    Increment = i < 3 ? 0.5M : 5M,
                    BorderStyle = BorderStyle.None,
                    BackColor = Theme.Field,
                    ForeColor = Theme.Text,
                    Font = new Font("Segoe UI", 10f),
                    Location = new Point(352 + col * 104, 572 + row * 52),
                    Size = new Size(84, 24),
                    TextAlign = HorizontalAlignment.Center,
                });
                numOffsets[i].ValueChanged += (s, e) => OffsetChanged(axis);
                fields.Add(numOffsets[i]);
            }
            var reset = AddButton(3, "Remettre à zéro", false, 124, 616, 204, 34);
            // Each assignment fires ValueChanged, so resetting saves the body config up to six
            // times.
            reset.Click += (s, e) => { for (int i = 0; i < 6; i++) numOffsets[i].Value = 0; };

            lblBodyStatus = AddLabel(3, "", Theme.Small, Theme.Soft, 106, 694, 350);
            btnBodySave = AddButton(3, "Activer ce mode", true, 464, 682, 200, 44);
            btnBodySave.Click += (s, e) => SaveBody();

            // Aperçu en direct.
            trackerPreview = AddTo(3, new TrackerPreview { Location = new Point(696, 152), Size = new Size(360, 480) });
            var tglBasesAuto = AddTo(3, new ToggleSwitch("Bases automatiques en FBT (connexion / fin)") { Location = new Point(698, 638), Size = new Size(356, 28), Checked = config.BasesAuto });
            tglBasesAuto.CheckedChanged += (s, e) => { config.BasesAuto = tglBasesAuto.Checked; config.Save(); };
            btnBaseOn = AddButton(3, "Allumer les bases", false, 696, 672, 176, 34);
            btnBaseOff = AddButton(3, "Éteindre les bases", false, 880, 672, 176, 34);
            btnBaseOn.Click += (s, e) => SetBasePower(true);
            btnBaseOff.Click += (s, e) => SetBasePower(false);
            lblBase = AddLabel(3, "Base stations 2.0, par le Bluetooth du PC.", Theme.Small, Theme.Dim, 696, 710, 360);

            // About 60 ticks per second for a smooth preview; created stopped.
            previewTimer = new System.Windows.Forms.Timer { Interval = 16 };
            previewTimer.Tick += (s, e) => trackerPreview.Tick();
        }

        /// <summary>
        /// With no selection, Math.Max(0, -1) gives index 0, so "fbe".
        /// </summary>
        string SelectedBodyMode { get { return BodyModes[Math.Max(0, segBodyMode.SelectedIndex)]; } }

        /// <summary>
        /// Joint toggles show only in FBE, the real-tracker list only in FBT. A user switch to FBE
        /// turns every joint on while loadingBody hides the single toggle events, then marks the
        /// page dirty once.
        /// </summary>
        void BodyModeChanged(bool userChange)
        {
            string mode = SelectedBodyMode;
            lblBodyModeText.Text = BodyModeTexts[segBodyMode.SelectedIndex];
            bool fbe = mode == "fbe", fbt = mode == "fbt";
            foreach (var t in tglJoints) t.Visible = fbe;
            lblRealTrackers.Visible = fbt;

            if (userChange)
            {
                loadingBody = true;
                if (fbe) SetJoints(BodyConfig.Joints);
                loadingBody = false;
                MarkBodyDirty();
            }
        }

        /// <summary>
        /// Checks the toggles whose joint names are passed and clears all others; passing every
        /// joint turns them all on.
        /// </summary>
        void SetJoints(params string[] on)
        {
            for (int i = 0; i < BodyConfig.Joints.Length; i++)
                tglJoints[i].Checked = Array.IndexOf(on, BodyConfig.Joints[i]) >= 0;
        }

        /// <summary>
        /// Shown in orange until SaveBody replaces it.
        /// </summary>
        void MarkBodyDirty()
        {
            lblBodyStatus.Text = "Clique sur « Activer ce mode » pour l'appliquer.";
            lblBodyStatus.ForeColor = Theme.Orange;
        }

        /// <summary>
        /// Reads the whole driver DLL as ASCII and looks for the text "body.json". A missing file
        /// or any read error gives false. The result hides the FBE warning and blocks the session
        /// migration in the constructor.
        /// </summary>
        static bool IsLunaStreamer(string folder)
        {
            try
            {
                string dll = Path.Combine(folder, "bin\\win64\\driver_alvr_server.dll");
                return File.Exists(dll) &&
                    System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(dll)).Contains("body.json");
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs every time page 3 is shown, reloading from disk and discarding unsaved toggles. The
        /// session's body tracking flag decides the mode: tracking on shows FBE, off shows FBT,
        /// whatever the body config says; for example mode "fbe" with tracking off is shown as FBT.
        /// </summary>
        void LoadBodyUi()
        {
            loadingBody = true;
            body = BodyConfig.Load();
            // L'ancien mode « mixte » est retiré : on le ramène à FBT et on l'enregistre.
            if (body.Mode == "mix")
            {
                // The retired mode becomes FBT with every virtual joint off; a failed save is
                // ignored, so the same conversion repeats at the next load.
                body.Mode = "fbt";
                foreach (var d in BodyConfig.Joints) body.Enabled[d] = false;
                try { body.Save(); } catch { }
            }
            // Stays false when the ALVR folder is invalid or the session can't be read, which
            // makes the page show FBT.
            bool tracking = false;
            try
            {
                if (AlvrInstall.IsValidFolder(config.AlvrFolder))
                    tracking = AlvrSession.Load(AlvrInstall.SessionPath(config.AlvrFolder)).BodyTracking;
            }
            catch { }

            // Le mode affiché suit le suivi du corps réglé dans ALVR.
            string mode = Array.IndexOf(BodyModes, body.Mode) >= 0 ? body.Mode : "fbt";
            // Both corrections follow the session flag; any unknown mode was already turned into
            // "fbt" above.
            if (mode == "fbe" && !tracking) mode = "fbt";
            if (mode != "fbe" && tracking) mode = "fbe";  // ALVR fait foi
            segBodyMode.SelectedIndex = Array.IndexOf(BodyModes, mode);
            for (int i = 0; i < BodyConfig.Joints.Length; i++)
                tglJoints[i].Checked = body.Enabled[BodyConfig.Joints[i]];
            // Baseline for SaveBody's "already active" test.
            bodyTrackingSaved = tracking;
            bodyModeSaved = mode;
            bodyJointsSaved = body.JointsKey();
            // Sets visibility only; false keeps the joint states just loaded.
            BodyModeChanged(false);

            // ShowOffsets keeps loadingBody true here, since it restores the value it found.
            ShowOffsets();
            loadingBody = false;
            lblBodyModeActive.Text = "Mode actif : " + BodyModeNames[Array.IndexOf(BodyModes, mode)];

            // Les trackers Vive réels et leurs rôles, lus dans le SteamVR du PC.
            var roles = SteamVrConfig.ReadViveTrackerRoles();
            // Lists each serial with its role, with the "TrackerRole_" prefix stripped.
            var sb = new System.Text.StringBuilder("Vrais trackers Vive (rôles dans SteamVR → Gérer les trackers) :\n");
            if (roles.Count == 0)
                sb.Append("Aucun rôle réglé. Les jeux comme VRChat s'en passent : ils reconnaissent les trackers à la calibration.\n");
            foreach (var kv in roles)
                sb.Append(kv.Key).Append(" : ").Append(kv.Value.Replace("TrackerRole_", "")).Append('\n');
            sb.Append("\nL'aperçu à droite montre en direct leur suivi et leur batterie.");
            lblRealTrackers.Text = sb.ToString();
            // Driver without the marker: FBE modes are flagged as unavailable in orange.
            bool luna = IsLunaStreamer(config.AlvrFolder);
            lblBodyStatus.Text = luna ? "" : "Modes FBE : ALVR version SunQuest requis.";
            lblBodyStatus.ForeColor = luna ? Theme.Soft : Theme.Orange;
        }

        /// <summary>
        /// Shows the selected joint's six values: metres times 100 in centimetres, degrees
        /// unchanged, each clamped into the editor's range. For example 0.62 m becomes 62 cm and is
        /// shown as 50. loadingBody is restored to its previous value, so a call from LoadBodyUi
        /// keeps it set.
        /// </summary>
        void ShowOffsets()
        {
            if (cmbOffsetJoint.SelectedIndex < 0) return;
            double[] o = body.Offsets[BodyConfig.Joints[cmbOffsetJoint.SelectedIndex]];
            bool was = loadingBody;
            loadingBody = true;
            for (int i = 0; i < 6; i++)
            {
                decimal v = i < 3 ? (decimal)(o[i] * 100) : (decimal)o[i];
                numOffsets[i].Value = Math.Max(numOffsets[i].Minimum, Math.Min(numOffsets[i].Maximum, v));
            }
            loadingBody = was;
        }

        /// <summary>
        /// Writes into the same array stored in body.Offsets, converting back to metres (12.5 cm
        /// becomes 0.125), then saves the whole body config at once. No SteamVR restart or
        /// activation is needed for offsets.
        /// </summary>
        void OffsetChanged(int axis)
        {
            if (loadingBody || cmbOffsetJoint.SelectedIndex < 0) return;
            double[] o = body.Offsets[BodyConfig.Joints[cmbOffsetJoint.SelectedIndex]];
            o[axis] = axis < 3 ? (double)numOffsets[axis].Value / 100.0 : (double)numOffsets[axis].Value;
            try
            {
                body.Save();
                lblBodyStatus.Text = "Décalage appliqué.";
                lblBodyStatus.ForeColor = Theme.Green;
            }
            catch (Exception ex) { lblBodyStatus.Text = "Impossible d'enregistrer : " + ex.Message; lblBodyStatus.ForeColor = Theme.Red; }
        }

        /// <summary>
        /// The body config is always written first, with every joint off in FBT. If tracking flag,
        /// joint key and mode all match the baseline, nothing else happens. Otherwise only the
        /// session's BodyTracking flag changes, which needs SteamVR to restart. The user is asked
        /// when SteamVR or the dashboard runs; the session edit runs in the background and the
        /// baseline updates on the UI thread once it succeeded.
        /// </summary>
        void SaveBody()
        {
            string mode = SelectedBodyMode;
            body.Mode = mode;
            body.KneesFromRealTrackers = false;  // retiré avec le mode mixte
            for (int i = 0; i < BodyConfig.Joints.Length; i++)
                body.Enabled[BodyConfig.Joints[i]] = mode != "fbt" && tglJoints[i].Checked;

            try { body.Save(); }
            catch (Exception ex) { lblBodyStatus.Text = "Impossible d'enregistrer : " + ex.Message; lblBodyStatus.ForeColor = Theme.Red; return; }

            bool tracking = mode == "fbe";
            if (tracking == bodyTrackingSaved && body.JointsKey() == bodyJointsSaved && mode == bodyModeSaved)
            {
                lblBodyStatus.Text = "Déjà actif.";
                lblBodyStatus.ForeColor = Theme.Green;
                return;
            }
            // With no valid ALVR folder, the body config stays saved but the session flag and
            // baseline remain unchanged.
            if (!AlvrInstall.IsValidFolder(config.AlvrFolder)) return;

            bool vrRunning = IsRunning("vrserver"), dashRunning = IsRunning("ALVR Dashboard");
            if ((vrRunning || dashRunning) &&
                MessageBox.Show(this, Lang.T("SteamVR doit redémarrer pour changer de mode.\n\nRedémarrer maintenant ?"),
                    "SunQuest", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            string path = AlvrInstall.SessionPath(config.AlvrFolder);
            string name = BodyModeNames[Array.IndexOf(BodyModes, mode)];
            RunBusy(() =>
            {
                // Processes are stopped before the session is loaded and saved, so a running
                // server can't write over the change.
                if (vrRunning || dashRunning) { StopSteamVr(); Log("SteamVR fermé pour changer de mode de suivi du corps."); }
                var s = AlvrSession.Load(path);
                s.BodyTracking = tracking;
                s.Save();
                Log("Mode " + name + " activé.");
                // Relaunched only if SteamVR was running; a running dashboard alone is just
                // closed.
                if (vrRunning)
                {
                    Process.Start("steam://rungameid/250820");
                    Log("Redémarrage de SteamVR…");
                }
            }, () =>
            {
                bodyTrackingSaved = tracking;
                bodyModeSaved = mode;
                bodyJointsSaved = body.JointsKey();
                lblBodyModeActive.Text = "Mode actif : " + name;
                lblBodyStatus.Text = vrRunning ? "Activé, SteamVR redémarre." : "Activé au prochain lancement de SteamVR.";
                lblBodyStatus.ForeColor = Theme.Green;
            });
        }

        // --- base stations (natif Bluetooth) --------------------------------

        void SetBasePower(bool on)
        {
            // Both buttons stay greyed until the background call ends. Progress lines are logged
            // and kept; the list is locked in the callback because it runs off the UI thread.
            btnBaseOn.Enabled = btnBaseOff.Enabled = false;
            lblBase.Text = on ? "Recherche et allumage des base stations…" : "Recherche et mise en veille des base stations…";
            lblBase.ForeColor = Theme.Orange;
            Task.Run(() =>
            {
                var lines = new List<string>();
                int done = 0;
                string error = null;
                // GetBaseException unwraps the innermost error for a shorter message.
                try { done = BaseStations.SetPower(on, line => { lock (lines) lines.Add(line); Log("Base stations : " + line); }); }
                catch (Exception ex) { error = ex.GetBaseException().Message; }
                BeginInvoke(new Action(() =>
                {
                    btnBaseOn.Enabled = btnBaseOff.Enabled = true;
                    if (error != null) { lblBase.Text = error; lblBase.ForeColor = Theme.Red; return; }
                    // Nothing switched: the last progress line explains why, or a default message
                    // if there were none.
                    if (done == 0)
                    {
                        lblBase.Text = lines.Count > 0 ? lines[lines.Count - 1] : "Aucune base station trouvée.";
                        lblBase.ForeColor = Theme.Orange;
                    }
                    else
                    {
                        // Singular or plural wording: 2 stations turned on give "2 base stations
                        // allumées.".
                        lblBase.Text = done + (done > 1 ? " base stations " : " base station ") + (on ? (done > 1 ? "allumées." : "allumée.") : "en veille.");
                        lblBase.ForeColor = Theme.Green;
                    }
                }));
            });
        }

        // Lancé avec --tray : la fenêtre reste cachée, seule l'icône du tiroir apparaît.
        protected override void SetVisibleCore(bool value)
        {
            // With --tray, the first show creates the handle, so BeginInvoke works from background
            // threads, but keeps the window hidden. Once the handle exists, later calls behave
            // normally.
            if (startHidden && !IsHandleCreated) { CreateHandle(); value = false; }
            base.SetVisibleCore(value);
        }

        // --- tiroir système (lancement avec Windows) -------------------------

        void BuildTray()
        {
            // Tray menu: open, connect/disconnect by the current state, quit through Close so
            // FormClosing cleanup runs.
            var menu = new ContextMenuStrip();
            menu.Items.Add(Lang.T("Ouvrir SunQuest"), null, (s, e) => RestoreFromTray());
            menu.Items.Add(Lang.T("Connecter / Déconnecter"), null, (s, e) => { if (connectedState) RunBusy(FullDisconnect); else RunBusy(Connect); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Lang.T("Quitter"), null, (s, e) => Close());

            // Uses the form's icon, extracted from the executable in the constructor.
            tray = new NotifyIcon
            {
                Icon = Icon,
                Text = "SunQuest",
                ContextMenuStrip = menu,
                Visible = true,
            };
            // Un second lancement signale ce processus, qui se montre.
            var show = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\SunQuest-show");
            // The named event lives in the session's Local namespace and resets by itself; each
            // signal from another launch wakes this loop once and shows the window. The loop ends
            // when BeginInvoke throws because the window is gone, and the thread is a background
            // one so it never keeps the process alive.
            new System.Threading.Thread(() =>
            {
                while (show.WaitOne())
                    try { BeginInvoke(new Action(RestoreFromTray)); } catch { break; }
            }) { IsBackground = true, Name = "SunQuest fenêtre unique" }.Start();
            tray.DoubleClick += (s, e) => RestoreFromTray();
            tray.BalloonTipClicked += (s, e) => RestoreFromTray();
            // Minimising hides the window; the tray icon brings it back.
            Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) Hide(); };

            // Update banner in the top right, outside every page list so it shows on all pages;
            // hidden until CheckForUpdate finds a newer release.
            lblUpdate = new Label
            {
                AutoSize = false, Size = new Size(470, 24), Location = new Point(440, 86),
                TextAlign = ContentAlignment.MiddleRight, Font = Theme.Small,
                ForeColor = Theme.ElectricSoft, BackColor = Color.Transparent,
                Cursor = Cursors.Hand, Visible = false,
            };
            Controls.Add(lblUpdate);
            lblUpdate.BringToFront();
        }

        /// <summary>
        /// Clears startHidden first so SetVisibleCore no longer forces the window hidden.
        /// </summary>
        void RestoreFromTray()
        {
            startHidden = false;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Balloon shown for 5 s with the translated text; does nothing before the tray icon
        /// exists.
        /// </summary>
        void Notify(string text)
        {
            if (tray != null) tray.ShowBalloonTip(5000, "SunQuest", Lang.T(text), ToolTipIcon.Info);
        }

        // Perfs du jeu (une fois par seconde : ALVR renvoie fps/latence/débit) et
        // batteries des appareils (toutes les 10 s), avec alerte à 15 %.
        void StatsTick()
        {
            // AlvrLink.Latest is null when no statistics are being received. Figures are rounded
            // to whole numbers: a client rate of 89.6 shows as "90". The line turns orange at 90
            // ms latency or more, or with any loss.
            var stats = AlvrLink.Latest;
            var text = stats == null
                ? (last.SteamVrRunning ? "Perfs : en attente du flux d'ALVR." : "")
                : "Perfs : " + stats.ClientFps.ToString("0") + "/" + stats.ServerFps.ToString("0") + " im/s · latence "
                  + stats.LatencyMs.ToString("0") + " ms · " + stats.Mbps.ToString("0") + " Mbit/s · "
                  + (stats.LostPerSec == 0 ? "aucune perte" : stats.LostPerSec + " pertes/s")
                  + "\nDans le casque : enfonce les deux joysticks en même temps.";
            // Assigned only on change, so the label isn't repainted every second.
            if (lblPerf.Text != text) lblPerf.Text = text;
            lblPerf.ForeColor = stats == null ? Theme.Dim
                : (stats.LatencyMs < 90 && stats.LostPerSec == 0 ? Theme.Soft : Theme.Orange);

            // Counts 1 to 9 and returns; on every tenth tick it wraps to 0 and checks batteries,
            // first at the tenth second.
            if ((statsTicks = (statsTicks + 1) % 10) != 0) return;
            var devices = DesktopViewer.Devices;
            // No device list yet (viewer not connected to the runtime): nothing to check.
            if (devices == null) return;
            foreach (var d in devices)
            {
                // Skipped: disconnected devices, virtual trackers, unknown battery (negative) and
                // base stations.
                if (!d.Connected || d.IsVirtualTracker || d.Battery < 0 || d.Class == Valve.VR.ETrackedDeviceClass.TrackingReference)
                    continue;
                // Battery is a fraction: 0.149 rounds to 15 % and warns, while 0.2 gives 20 %,
                // which neither warns nor clears an earlier warning.
                int pct = (int)Math.Round(d.Battery * 100);
                string serial = d.Serial;
                // The gap between 15 % and 25 % keeps a level that wavers near the threshold from
                // warning again.
                if (pct >= 25 || d.Charging)
                {
                    lowBatteryWarned.Remove(serial);  // rechargée : on réarme l'alerte
                    continue;
                }
                if (pct <= 15 && !lowBatteryWarned.Contains(serial))
                {
                    lowBatteryWarned.Add(serial);
                    // A non-breaking space keeps the number and the percent sign together.
                    var msg = Lang.T(d.Label) + " : batterie faible (" + pct + "\u00A0%).";
                    Log(msg);
                    Notify(msg);
                    desktopViewer.Flash(msg);
                }
            }
        }

        // --- mise à jour -----------------------------------------------------

        void CheckForUpdate()
        {
            try
            {
                // Attendre que le réseau soit monté au démarrage automatique.
                System.Threading.Thread.Sleep(8000);
                // |= adds TLS 1.2 without removing the protocols already allowed.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create("https://api.github.com/repos/example-owner/SunQuest/releases/latest");
                req.UserAgent = "SunQuest";
                req.Accept = "application/vnd.github+json";
                req.Timeout = 10000;
                string json;
                using (var resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    json = sr.ReadToEnd();

                var data = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                string tag = data != null && data.TryGetValue("tag_name", out object v) ? v as string : null;
                string url = data != null && data.TryGetValue("html_url", out object u) ? u as string : null;
                Version latest;
                // A missing tag or link, or a tag that isn't a version, ends the check silently.
                if (tag == null || url == null || !Version.TryParse(tag.TrimStart('v', 'V'), out latest)) return;

                var current = GetType().Assembly.GetName().Version;
                // Math.Max covers assemblies without a build part, whose Build reads -1.
                if (latest <= new Version(current.Major, current.Minor, Math.Max(0, current.Build))) return;

                // The banner and its click handler are set up on the UI thread.
                BeginInvoke(new Action(() =>
                {
                    lblUpdate.Text = Lang.T("Nouvelle version " + latest + " disponible ›");
                    lblUpdate.Visible = true;
                    // Opens the release page in the default browser; errors are ignored.
                    lblUpdate.Click += (s, e) => { try { Process.Start(url); } catch { } };
                    Log("SunQuest " + latest + " est disponible : clique en haut à droite pour la télécharger.");
                    Notify("SunQuest " + latest + " est disponible.");
                }));
            }
            catch { }  // hors ligne ou API indisponible : pas de bruit
        }

        // --- enregistrement vidéo -------------------------------------------

        void ToggleRecording()
        {
            // Starting needs a running SteamVR server; stopping is always allowed. The request
            // runs on the pool with the button greyed, and recording flips only when it succeeded.
            // After a stop, the file is moved to the Videos folder and shown in Explorer.
            if (!recording && !IsRunning("vrserver"))
            {
                Log("Connecte-toi d'abord pour filmer.");
                return;
            }
            bool start = !recording;
            btnRecord.Enabled = false;
            string folder = config.AlvrFolder;
            Task.Run(() =>
            {
                string error = AlvrLink.Request(start ? "StartRecording" : "StopRecording");
                // The recording is collected only after a successful stop.
                string saved = (error == null && !start) ? CollectRecording(folder) : null;
                BeginInvoke(new Action(() =>
                {
                    btnRecord.Enabled = true;
                    if (error != null) { Log("Enregistrement impossible : " + error); return; }
                    recording = start;
                    btnRecord.Text = recording ? "Arrêter" : "Filmer";
                    btnRecord.Invalidate();
                    if (recording)
                    {
                        // Rough size per minute from the bitrate: 150 Mbit/s × 60 / 8 gives 1125
                        // MB, so "1.1" GB; anything below 1 GB is shown as 1.
                        Log("Enregistrement en cours… (environ " + Math.Max(1, CaptureUi().Bitrate * 60 / 8 / 1000.0).ToString("0.#") + " Go par minute)");
                        try
                        {
                            // The session file is read here to warn that foveation distorts the
                            // edges of the video.
                            if (AlvrSession.Load(AlvrInstall.SessionPath(folder)).Foveation)
                                Log("La fovéation est activée : les bords de la vidéo seront déformés.");
                        }
                        catch { }
                    }
                    else if (saved != null)
                    {
                        Log("Vidéo enregistrée : " + saved + " (lisible avec VLC).");
                        // /select opens Explorer with the new file highlighted.
                        try { Process.Start("explorer.exe", "/select,\"" + saved + "\""); } catch { }
                    }
                    else Log("Enregistrement arrêté.");
                }));
            });
        }

        // ALVR écrit recording.<ext> dans son dossier : on le range dans Vidéos.
        static string CollectRecording(string alvrFolder)
        {
            // Waits 800 ms, then takes the newest recording.* in the ALVR folder by last write
            // time and moves it to Videos\SunQuest as "SunQuest <date> <HH-mm-ss><ext>", local
            // time. No file or any error gives null, and the caller then logs only that recording
            // stopped.
            try
            {
                System.Threading.Thread.Sleep(800);  // laisser le muxer finir
                FileInfo newest = null;
                foreach (var f in new DirectoryInfo(alvrFolder).GetFiles("recording.*"))
                    if (newest == null || f.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = f;
                if (newest == null) return null;
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "SunQuest");
                Directory.CreateDirectory(folder);
                string dest = Path.Combine(folder, "SunQuest " + newest.LastWriteTime.ToString("yyyy-MM-dd HH-mm-ss") + newest.Extension);
                File.Move(newest.FullName, dest);
                return dest;
            }
            catch { return null; }
        }

        // --- base stations ---------------------------------------------------

        // En FBT, bases allumées à la connexion et mises en veille à la fin.
        void AutoBaseStations(bool on)
        {
            // Only when the option is on and the body config on disk says FBT; an unreadable
            // config does nothing. Fire and forget on the pool, with each progress line and any
            // error logged.
            if (!config.BasesAuto) return;
            try { if (BodyConfig.Load().Mode != "fbt") return; } catch { return; }
            Log(on ? "Allumage des base stations…" : "Mise en veille des base stations…");
            Task.Run(() =>
            {
                try
                {
                    BaseStations.SetPower(on, line => Log("Base stations : " + line));
                }
                catch (Exception ex) { Log("Base stations : " + ex.GetBaseException().Message); }
            });
        }

        // --- dessin du fond (feuilles, guide, lunette, logo) ----------------

        // Options du visualiseur dans le casque, selon les réglages et l'onglet affiché.
        void UpdateVrLink()
        {
            // Pushes the current options to the in-headset viewer: the device monitor runs only
            // while the body page is shown, and the preview timer follows it. The viewer is
            // started the first time this runs.
            desktopViewer.ScreenEnabled = config.DesktopViewer;
            desktopViewer.MonitorEnabled = page == 3;
            desktopViewer.LibraryOnConnect = config.LibraryOnConnect;
            if (previewTimer != null) previewTimer.Enabled = page == 3;
            if (!desktopViewer.IsRunning) desktopViewer.Start();
        }

        /// <summary>
        /// Two columns and three rows: step i sits at (132 + col × 484, 166 + row × 140), so step 4
        /// (i = 3) lands at (616, 306). Each gets a numbered badge "01" to "06", a title, and a
        /// text wrapped in a 400 × 96 box.
        /// </summary>
        void PaintGuide(Graphics g)
        {
            for (int i = 0; i < GuideSteps.GetLength(0); i++)
            {
                int col = i % 2, row = i / 2;
                int gx = 132 + col * 484, gy = 166 + row * 140;
                var badge = new RectangleF(gx, gy, 34, 34);
                Theme.Glow(g, new RectangleF(gx - 12, gy - 12, 58, 58), Theme.Alpha(Theme.Maple, 60));
                using (var brush = new LinearGradientBrush(badge, Theme.Maple, Theme.Electric, 45))
                    g.FillRectangle(brush, badge);
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var nb = new SolidBrush(Theme.OnAccent))
                    g.DrawString((i + 1).ToString("00"), Theme.Button, nb, badge, fmt);

                using (var head = new SolidBrush(Theme.Text))
                    g.DrawString(Lang.T(GuideSteps[i, 0]), Theme.StepTitle, head, gx + 50, gy + 4);
                using (var body = new SolidBrush(Theme.Soft))
                    g.DrawString(Lang.T(GuideSteps[i, 1]), Theme.Body, body,
                        new RectangleF(gx + 50, gy + 32, 400, 96));
            }
        }

        /// <summary>
        /// Only the chosen page's controls stay visible, switched inside Suspend/ResumeLayout to
        /// avoid flicker. The settings page reloads from disk unless there are unsaved edits, while
        /// the body and Wi-Fi pages always refresh. A 7-tick logo tremor starts, and the whole
        /// window is invalidated because cards are painted, not controls.
        /// </summary>
        void ShowPage(int index)
        {
            page = index;
            SuspendLayout();
            for (int p = 0; p < pages.Length; p++)
                foreach (var c in pages[p]) c.Visible = (p == index);
            ResumeLayout();
            for (int i = 0; i < nav.Length; i++) nav[i].Selected = navPages[i] == index;
            if (index == 1 && !settingsDirty) LoadSettingsUi();
            if (index == 3) LoadBodyUi();
            if (index == 5) ShowWifiPage();
            UpdateVrLink();
            glitchTicks = 7;
            Invalidate();
        }

        /// <summary>
        /// 15 % of leaves are gold. X lies right of the sidebar; new leaves from the top start 30
        /// px above the window, while the first twelve start at random heights so the screen isn't
        /// empty. Size is 7 to 17, spin within ±1.2° per tick, speed 0.45 to 1.15 px per tick, and
        /// alpha 70 to 139 for gold or 70 to 149 for red.
        /// </summary>
        FallingLeaf NewLeaf(bool top)
        {
            bool gold = fx.NextDouble() < 0.15;
            return new FallingLeaf
            {
                X = SidebarWidth + (float)fx.NextDouble() * (ClientSize.Width - SidebarWidth),
                Y = top ? -30 : (float)fx.NextDouble() * ClientSize.Height,
                Size = 7 + (float)fx.NextDouble() * 10,
                Angle = (float)fx.NextDouble() * 360,
                Spin = ((float)fx.NextDouble() - 0.5f) * 2.4f,
                Speed = 0.45f + (float)fx.NextDouble() * 0.7f,
                Sway = (float)fx.NextDouble() * 6.28f,
                Color = gold ? Theme.Alpha(Theme.Electric, 70 + fx.Next(70)) : Theme.Alpha(Theme.Maple, 70 + fx.Next(80)),
            };
        }

        // Une feuille n'est dessinée que sur le fond, jamais sous un panneau ou un contrôle.
        static Rectangle LeafBounds(FallingLeaf l)
        {
            // Square around the leaf's centre, with a margin of 1.1 × size + 2: a leaf of size 10
            // gets pad 13, a 26 × 26 box.
            int pad = (int)Math.Ceiling(l.Size * 1.1f) + 2;
            return new Rectangle((int)l.X - pad, (int)l.Y - pad, 2 * pad, 2 * pad);
        }

        /// <summary>
        /// A leaf counts as visible only when its box is right of the sidebar and touches no card
        /// of the current page and no visible control; otherwise it isn't drawn at all.
        /// </summary>
        bool LeafVisible(Rectangle r)
        {
            if (r.Left < 82) return false;  // le panel de navigation
            foreach (var card in cards[page])
                if (card.Bounds.IntersectsWith(r)) return false;
            foreach (Control c in Controls)
                if (c.Visible && c.Bounds.IntersectsWith(r)) return false;
            return true;
        }

        /// <summary>
        /// Skipped while minimised. Each tick invalidates only the leaf's old box, which OnPaint
        /// refills with background, and its new one; leaves that fall 30 px past the bottom are
        /// replaced at the top. Then the logo glitch and the scope are advanced.
        /// </summary>
        void Animate()
        {
            if (WindowState == FormWindowState.Minimized) return;
            while (leaves.Count < 12) leaves.Add(NewLeaf(false));
            for (int i = 0; i < leaves.Count; i++)
            {
                var l = leaves[i];
                if (l.Drawn) Invalidate(l.Last);  // effacer l'ancien tracé, rien d'autre
                l.Sway += 0.03f;
                l.X += (float)Math.Sin(l.Sway) * 0.7f;
                l.Y += l.Speed;
                l.Angle += l.Spin;
                // Replacing the list entry keeps twelve leaves in play.
                if (l.Y > ClientSize.Height + 30) { leaves[i] = l = NewLeaf(true); }

                var box = LeafBounds(l);
                // Rechecked every frame, since cards and controls change with the page.
                l.Drawn = LeafVisible(box);
                l.Last = box;
                if (l.Drawn) Invalidate(box);
            }

            // Tremblement du logo, de temps en temps.
            if (glitchTicks > 0)
            {
                // During a tremor each tick draws new offsets (x from -7 to 7, band tops from 0 to
                // 69). When it ends, the next one is scheduled 70 to 179 ticks later, 2.8 to 7.2 s
                // at 40 ms.
                glitchTicks--;
                gx1 = fx.Next(-7, 8); gx2 = fx.Next(-7, 8);
                gy1 = fx.Next(0, 70); gy2 = fx.Next(0, 70);
                Invalidate(TitleArea);
                if (glitchTicks == 0) nextGlitch = 70 + fx.Next(110);
            }
            else if (--nextGlitch <= 0) glitchTicks = 6;

            AnimateScope();
        }

        /// <summary>
        /// scopeAngle is the target in degrees and scopeShown the eased angle actually drawn.
        /// </summary>
        float scopeAngle = -35, scopeShown = -35;

        // Pivot de la lunette sur son trépied.
        static readonly PointF ScopePivot = new PointF(40, 44);

        /// <summary>
        /// Aims at the cursor when it is inside the window, otherwise at a fixed point on the
        /// right. Within 4 px of the pivot (4² = 16) the previous angle is kept. Angles above 90°
        /// are shifted by -360 so the range stays continuous through the left side, then clamped to
        /// -165..35: a cursor straight to the left gives 180, which becomes -180 and is clamped to
        /// -165.
        /// </summary>
        void AnimateScope()
        {
            // La lunette suit la souris, dans une plage d'angles limitée.
            var cursor = PointToClient(Cursor.Position);
            PointF target = ClientRectangle.Contains(cursor)
                ? cursor : new PointF(ClientSize.Width - 104, ScopePivot.Y + 30);
            float dx = target.X - ScopePivot.X, dy = target.Y - ScopePivot.Y;
            if (dx * dx + dy * dy > 16f)
            {
                float deg = (float)(Math.Atan2(dy, dx) * 180 / Math.PI);
                if (deg > 90) deg -= 360;
                scopeAngle = Math.Max(-165, Math.Min(35, deg));
            }
            // Moves a quarter of the remaining gap each tick: going from -35 to 35, the first step
            // reaches -17.5.
            scopeShown += (scopeAngle - scopeShown) * 0.25f;
            Invalidate(Rectangle.Ceiling(ScopeArea));
        }

        /// <summary>
        /// The tripod legs are drawn unrotated; the tube is drawn in a coordinate system turned
        /// around the pivot, and the saved graphics state is restored before the hub.
        /// </summary>
        void PaintScope(System.Drawing.Graphics g)
        {
            float cx = ScopePivot.X, cy = ScopePivot.Y;
            using (var handle = new Pen(Color.FromArgb(200, Theme.Soft), 2f))
            {
                handle.StartCap = handle.EndCap = LineCap.Round;
                g.DrawLine(handle, cx, cy + 2, cx - 15, cy + 30);
                g.DrawLine(handle, cx, cy + 2, cx + 15, cy + 30);
            }
            using (var metal = new Pen(Color.FromArgb(150, Theme.Dim), 2f))
            {
                metal.StartCap = metal.EndCap = LineCap.Round;
                g.DrawLine(metal, cx, cy + 2, cx + 2, cy + 32);
            }
            var st = g.Save();
            g.TranslateTransform(cx, cy);
            g.RotateTransform(scopeShown);

            // Tube, bague, lentille, oculaire et reflet.
            var body = new RectangleF(-12, -5, 30, 10);
            using (var body_g = new LinearGradientBrush(body,
                Color.FromArgb(90, 130, 255), Color.FromArgb(20, 40, 140), 90))
                g.FillRectangle(body_g, body);
            using (var edge = new Pen(Color.FromArgb(140, Theme.ElectricSoft), 1f))
                g.DrawRectangle(edge, body.X, body.Y, body.Width, body.Height);
            using (var red = new SolidBrush(Theme.Maple))
                g.FillRectangle(red, 16, -6.5f, 5, 13);
            using (var lens = new SolidBrush(Theme.MoonLight))
                g.FillRectangle(lens, 21, -5f, 1.5f, 10);
            using (var grip = new SolidBrush(Theme.Soft))
                g.FillRectangle(grip, -18, -2.5f, 6, 5);
            using (var ticks = new SolidBrush(Color.FromArgb(120, 255, 255, 255)))
                g.FillRectangle(ticks, -10, -4, 24, 2);
            g.Restore(st);

            using (var hub = new SolidBrush(Theme.Maple))
                g.FillEllipse(hub, cx - 3.5f, cy - 3.5f, 7, 7);
            using (var axle = new SolidBrush(Theme.NightTop))
                g.FillEllipse(axle, cx - 1.5f, cy - 1.5f, 3, 3);

            // Lueur au bout de la lunette, pointée vers la souris.
            var ang = scopeShown * Math.PI / 180;
            // The tip glow sits 30 px from the pivot along the drawn angle.
            float sx = cx + (float)Math.Cos(ang) * 30, sy = cy + (float)Math.Sin(ang) * 30;
            // Alpha pulses between 120 and 220; |sin(t / 300)| repeats about every 942 ms.
            int alpha = 120 + (int)(100 * Math.Abs(Math.Sin(Environment.TickCount / 300.0)));
            Theme.Glow(g, new RectangleF(sx - 5, sy - 5, 10, 10), Theme.Alpha(Theme.MoonLight, alpha));
        }

        // Logo animé : de temps en temps, deux copies décalées le font trembler.
        void PaintTitle(Graphics g)
        {
            // "SUN" and "QUEST" are measured with the typographic format so the second word starts
            // exactly where the first ends. During a tremor, two shifted copies are drawn, each
            // clipped to a horizontal band 18 or 16 px tall, and the previous clip is restored
            // after each.
            const string sun = "SUN", quest = "QUEST";
            var sunSize = g.MeasureString(sun, Theme.Display, PointF.Empty, StringFormat.GenericTypographic);
            var questSize = g.MeasureString(quest, Theme.Display, PointF.Empty, StringFormat.GenericTypographic);
            using (var fmt = StringFormat.GenericTypographic)
            {
                if (glitchTicks > 0)
                {
                    var save = g.Clip;
                    g.SetClip(new RectangleF(94, 10 + gy1, 420, 18), CombineMode.Intersect);
                    using (var pink = new SolidBrush(Theme.Alpha(Theme.Maple, 200)))
                    {
                        g.DrawString(sun, Theme.Display, pink, 104 + gx1, 10, fmt);
                        g.DrawString(quest, Theme.Display, pink, 104 + sunSize.Width + gx1, 10, fmt);
                    }
                    g.Clip = save;
                    g.SetClip(new RectangleF(94, 10 + gy2, 420, 16), CombineMode.Intersect);
                    using (var electric = new SolidBrush(Theme.Alpha(Theme.Electric, 200)))
                    {
                        g.DrawString(sun, Theme.Display, electric, 104 + gx2, 10, fmt);
                        g.DrawString(quest, Theme.Display, electric, 104 + sunSize.Width + gx2, 10, fmt);
                    }
                    g.Clip = save;
                }
                using (var white = new SolidBrush(Theme.Text))
                    g.DrawString(sun, Theme.Display, white, 104, 10, fmt);
                using (var pink = new SolidBrush(Theme.Maple))
                    g.DrawString(quest, Theme.Display, pink, 104 + sunSize.Width, 10, fmt);
            }

            // The rotated tag is placed 6 px after the end of the logo and turned 12°.
            var st = g.Save();
            g.TranslateTransform(104 + sunSize.Width + questSize.Width + 6, 4);
            g.RotateTransform(12);
            using (var tag = new SolidBrush(Theme.Maple))
                g.DrawString("by SQ", Theme.Tag, tag, 0, 0);
            g.Restore(st);

            Theme.DrawSpaced(g, Lang.T("PC VR · META QUEST · SANS FIL"),
                Theme.Eyebrow, Theme.MapleSoft, 106, 74, 2.4f);
        }

        /// <summary>
        /// Only the invalidated region is redrawn, and each element is painted only if it touches
        /// that region, since Animate invalidates small boxes 25 times a second. Order: background,
        /// scope, logo, leaves, cards, field frames, then guide text on page 2.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var clip = e.ClipRectangle;
            g.DrawImage(space, clip, clip, GraphicsUnit.Pixel);
            Theme.Smooth(g);

            if (clip.IntersectsWith(Rectangle.Ceiling(ScopeArea))) PaintScope(g);
            if (clip.IntersectsWith(TitleArea)) PaintTitle(g);
            foreach (var l in leaves)
                if (l.Drawn && clip.IntersectsWith(l.Last))
                    Theme.DrawLeaf(g, l.X, l.Y, l.Size, l.Angle, l.Color);

            foreach (var card in cards[page])
            {
                if (!clip.IntersectsWith(card.Bounds)) continue;
                // Offset by half a pixel so the 1 px border lands on whole pixels with smoothing
                // on.
                var r = new RectangleF(card.Bounds.X + .5f, card.Bounds.Y + .5f, card.Bounds.Width - 1, card.Bounds.Height - 1);
                using (var fill = new SolidBrush(Theme.CardFill))
                    g.FillRectangle(fill, r);
                using (var pen = new Pen(Theme.CardBorder))
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                Theme.DrawSpaced(g, card.Title.ToUpperInvariant(), Theme.CardTitle, Theme.MapleSoft,
                    card.Bounds.X + 20, card.Bounds.Y + 14, 2f);
                var rule = new RectangleF(card.Bounds.X + 20, card.Bounds.Y + 32, 46, 2);
                using (var lb = new LinearGradientBrush(new RectangleF(rule.X, rule.Y, rule.Width + 1, rule.Height),
                    Theme.Maple, Theme.Electric, 0f))
                    g.FillRectangle(lb, rule);
            }

            foreach (var tb in fields)
            {
                if (!tb.Visible) continue;
                // Frame reaching 10 px beyond the field on each side and 7 px above and below.
                var r = new RectangleF(tb.Left - 10, tb.Top - 7, tb.Width + 20, tb.Height + 14);
                if (!clip.IntersectsWith(Rectangle.Ceiling(r))) continue;
                using (var fill = new SolidBrush(Theme.Field))
                    g.FillRectangle(fill, r);
                using (var pen = new Pen(Theme.Alpha(Theme.ElectricSoft, 60)))
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            }

            // Guide text isn't tested against the clip; it is drawn whenever page 2 repaints.
            if (page == 2) PaintGuide(g);
        }

        // --- état et actions -------------------------------------------------

        void SetRow(int i, Color c, string text)
        {
            // Text is replaced only when it changed, avoiding a repaint on every poll.
            dots[i].DotColor = c;
            if (values[i].Text != text) values[i].Text = text;
        }

        /// <summary>
        /// Callable from any thread: off the UI thread the call is queued with BeginInvoke. Each
        /// line gets the local time as HH:mm:ss and the translated message.
        /// </summary>
        void Log(string msg)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), new object[] { msg });
                return;
            }
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + Lang.T(msg) + Environment.NewLine);
        }

        /// <summary>
        /// Runs one action at a time; a call while busy is dropped without notice. An exception is
        /// logged by its innermost message. The continuation always clears busy on the UI thread,
        /// re-enables the buttons, runs the optional follow-up when the action succeeded, then
        /// polls so the rows show the result.
        /// </summary>
        void RunBusy(Action action, Action thenOnUi = null)
        {
            if (busy) return;
            busy = true;
            SetButtonsEnabled(false);

            // ContinueWith also runs when the action failed, so the buttons never stay greyed.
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
        /// While disabled, the connect button reads "Patiente…"; on re-enable it shows the label
        /// for the current state.
        /// </summary>
        void SetButtonsEnabled(bool on)
        {
            foreach (var b in new[] { btnConnect, btnAdb, btnApk, btnFolder, btnRestartVr, btnSave, btnOpenAlvr })
                b.Enabled = on;
            if (on) UpdateConnectButton();
            else btnConnect.Text = "Patiente…";
        }

        /// <summary>
        /// Disconnect uses the danger style so it stands apart from connect.
        /// </summary>
        void UpdateConnectButton()
        {
            btnConnect.Text = connectedState ? "Déconnecter" : "Connecter";
            btnConnect.Danger = connectedState;
        }

        /// <summary>
        /// Does nothing while a snapshot is still running or after disposal. polling is cleared on
        /// the worker thread, a failed snapshot is dropped, and the result reaches Apply through
        /// BeginInvoke.
        /// </summary>
        void Poll()
        {
            if (polling || IsDisposed) return;
            polling = true;
            Task.Run<Snapshot>(() => TakeSnapshot()).ContinueWith(t =>
            {
                polling = false;
                if (t.Exception != null || IsDisposed) return;
                try { BeginInvoke(new Action<Snapshot>(Apply), t.Result); }
                catch (InvalidOperationException) { }
            });
        }

        // --- lecture de l'état (SteamVR, Wi-Fi, casque via ADB, ALVR) -------

        Snapshot TakeSnapshot()
        {
            // Runs on worker threads and blocks on each ADB call (8 s timeout). Local checks come
            // first, so they are filled even when ADB is missing or no device is ready; those
            // cases return early with the headset fields unset.
            var s = new Snapshot();
            s.SteamVrRunning = IsRunning("vrserver");
            s.Streaming = AlvrLink.Latest != null;
            // Counts as announced only if discovery saw something recently and the last hostname
            // was this client's.
            s.Announced = Discovery.RecentlySeen(4) && Discovery.LastHostname == SunClientHostname;
            s.AlvrFolder = AlvrInstall.IsValidFolder(config.AlvrFolder) ? config.AlvrFolder : null;
            if (s.AlvrFolder != null)
            {
                s.SessionFound = File.Exists(AlvrInstall.SessionPath(s.AlvrFolder));
                s.DriverRegistered = AlvrInstall.IsRegistered(s.AlvrFolder);
            }
            // Firewall and PC link come from their caches (60 s and 10 s), so most polls don't
            // query them.
            s.FirewallOk = FirewallState();
            s.Pc = PcState();

            s.AdbFound = Adb.Path != null;
            if (!s.AdbFound) return s;

            // Output lines read "<serial>\t<state>".
            string devices = Adb.Run("devices", 8000).Out;

            // Pas de câble nécessaire : on (re)rejoint le casque en Wi-Fi.
            if (ReconnectWirelessAdb(devices, s))
                devices = Adb.Run("devices", 8000).Out;

            // The header line is skipped and the first device in state "device" wins; if none is,
            // the last listed entry remains, for example one still "unauthorized", so Apply can
            // prompt for it.
            foreach (string line in devices.Split('\n'))
            {
                string[] parts = line.Trim().Split('\t');
                if (parts.Length != 2 || line.StartsWith("List")) continue;
                s.Serial = parts[0];
                s.State = parts[1];
                if (s.State == "device") break;
            }
            // Without a ready device, model, battery, client and Wi-Fi queries are skipped.
            if (!s.Ready) return s;

            string ser = "-s " + s.Serial + " ";
            string model, package;
            // Caches are read under the lock but the ADB calls run outside it, so the lock is
            // never held during a slow command.
            lock (cacheLock)
            {
                modelCache.TryGetValue(s.Serial, out model);
                packageCache.TryGetValue(s.Serial, out package);
            }
            if (model == null)
            {
                model = Adb.Run(ser + "shell getprop ro.product.model", 8000).Out.Trim();
                lock (cacheLock) modelCache[s.Serial] = model;
            }
            // FindAlvrPackage may find nothing; "" is cached for that, and turned back into null
            // below.
            if (package == null)
            {
                package = FindAlvrPackage(Adb.Run(ser + "shell pm list packages alvr", 8000).Out) ?? "";
                lock (cacheLock) packageCache[s.Serial] = package;
            }
            s.Model = model;
            s.AlvrPackage = package == "" ? null : package;

            // Takes the first "level:" line: "level: 82" gives 82. Without one the snapshot keeps
            // its default battery value.
            string batteryOut = Adb.Run(ser + "shell dumpsys battery", 8000).Out;
            foreach (string line in batteryOut.Split('\n'))
            {
                string t = line.Trim();
                int level;
                if (t.StartsWith("level:") && int.TryParse(t.Substring(6).Trim(), out level))
                {
                    s.Battery = level;
                    break;
                }
            }

            // Any output from pidof means a process exists, so the client counts as running.
            if (s.AlvrPackage != null)
                s.ClientRunning = Adb.Run(ser + "shell pidof " + s.AlvrPackage, 8000).Out.Trim().Length > 0;

            s.Wifi = HeadsetWifiState(ser);
            // Remembers the headset's Wi-Fi address and model in the config; null parts are
            // ignored there.
            RememberHeadset(s.Wifi?.Address?.ToString(), model);
            return s;
        }

        // dumpsys wifi est lourd : une lecture toutes les 8 s suffit.
        HeadsetWifi HeadsetWifiState(string ser)
        {
            // The cached value, even null, is reused for 8 s. The shell command keeps only the
            // first mWifiInfo line. When it has no address, the address read from wlan0 is used.
            lock (wifiLock)
                if ((DateTime.UtcNow - wifiStamp).TotalSeconds < 8)
                    return wifiCache;
            var wifi = NetDiag.ParseHeadsetWifi(Adb.Run(ser + "shell \"dumpsys wifi | grep -m 1 mWifiInfo\"", 8000).Out);
            if (wifi != null && wifi.Address == null)
            {
                var ip = HeadsetIpFromAdb(ser);
                if (ip != null) wifi.Address = IPAddress.Parse(ip);
            }
            lock (wifiLock) { wifiCache = wifi; wifiStamp = DateTime.UtcNow; }
            return wifi;
        }

        static string HeadsetIpFromAdb(string ser)
        {
            var m = Regex.Match(Adb.Run(ser + "shell ip -f inet addr show wlan0", 8000).Out, @"inet (\d+\.\d+\.\d+\.\d+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        // Lien réseau du PC, relu toutes les 10 s.
        PcLink PcState()
        {
            // Reused for 10 s. The remembered headset address is passed to GetPcLink, or null when
            // it is empty or not an address.
            lock (wifiLock)
                if ((DateTime.UtcNow - pcStamp).TotalSeconds < 10)
                    return pcCache;
            IPAddress hs = null;
            IPAddress.TryParse(config.HeadsetIp, out hs);
            var link = NetDiag.GetPcLink(hs);
            lock (wifiLock) { pcCache = link; pcStamp = DateTime.UtcNow; }
            return link;
        }

        /// <summary>
        /// Reused for 60 s; after that Firewall.HasRule is asked again and the answer stored with a
        /// new stamp.
        /// </summary>
        bool FirewallState()
        {
            lock (wifiLock)
                if ((DateTime.UtcNow - firewallStamp).TotalSeconds < 60)
                    return firewallCache;
            bool ok = Firewall.HasRule();
            lock (wifiLock) { firewallCache = ok; firewallStamp = DateTime.UtcNow; }
            return ok;
        }

        // Ouvre le pare-feu s'il est fermé : une seule fois automatiquement,
        // à chaque fois depuis le bouton.
        void EnsureFirewall(bool fromButton)
        {
            // Runs on worker threads. When the rule exists, only the button path logs it. The
            // automatic path asks once per run, the button every time, and the cache takes the
            // result so the UI updates without waiting 60 s.
            if (FirewallState()) { if (fromButton) Log("Pare-feu déjà ouvert pour SunQuest."); return; }
            if (!fromButton && firewallAsked) return;
            firewallAsked = true;
            Log("Ouverture du pare-feu de Windows pour le Wi-Fi (accepte la fenêtre de Windows)…");
            bool ok = Firewall.AddRule();
            lock (wifiLock) { firewallCache = ok; firewallStamp = DateTime.UtcNow; }
            Log(ok ? "Pare-feu ouvert : le casque peut joindre le PC (ports 9943-9944)."
                : "Pare-feu non modifié : sans lui, le casque risque de ne jamais se connecter. Onglet Wi-Fi › Ouvrir le pare-feu.");
        }

        // Rejoint le casque en ADB sans fil à sa dernière adresse connue.
        bool ReconnectWirelessAdb(string devices, Snapshot s)
        {
            // Needs a remembered headset IP and does nothing when "<ip>:5555" is already listed as
            // a device. Attempts come at most every 10 s while the headset announces itself or
            // streams, every 30 s otherwise. A stale entry (offline or unauthorized) is dropped
            // before connecting. True means ADB answered "connected to", so the caller lists
            // devices again.
            if (config.HeadsetIp == "") return false;
            string wifiTarget = config.HeadsetIp + ":" + AdbWifiPort;
            if (devices.Contains(wifiTarget + "\tdevice")) return false;
            int minInterval = s.Announced || s.Streaming ? 10 : 30;
            if ((DateTime.UtcNow - adbConnectStamp).TotalSeconds < minInterval) return false;
            adbConnectStamp = DateTime.UtcNow;
            if (devices.Contains(wifiTarget)) Adb.Run("disconnect " + wifiTarget, 3000);
            return Adb.Run("connect " + wifiTarget, 4000).Out.Contains("connected to");
        }

        // Adresse et modèle du casque retenus dans la config, écrits depuis le fil de l'interface.
        void RememberHeadset(string ip, string model)
        {
            // Compared on the worker thread, written on the UI thread through BeginInvoke. Null or
            // empty values never overwrite what is stored, and the ini is saved only when
            // something changed.
            bool newIp = !string.IsNullOrEmpty(ip) && ip != config.HeadsetIp;
            bool newModel = !string.IsNullOrEmpty(model) && model != config.HeadsetModel;
            if (!newIp && !newModel) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (newIp) config.HeadsetIp = ip;
                    if (newModel) config.HeadsetModel = model;
                    config.Save();
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Keeps the names from "package:" lines, then returns the first known name in the order
        /// listed, else any package starting with "alvr.". For example, with alvr.client.stable and
        /// alvr.client.sunquest installed, the sunquest client wins because it comes first. Null
        /// when nothing matches.
        /// </summary>
        static string FindAlvrPackage(string pmOutput)
        {
            string[] known = { SunClientPackage, "alvr.client.lunaquest", "alvr.client.stable", "alvr.client", "alvr.client.nightly", "alvr.client.dev" };
            var installed = new List<string>();
            foreach (string l in pmOutput.Split('\n'))
            {
                string t = l.Trim();
                if (t.StartsWith("package:")) installed.Add(t.Substring(8));
            }
            foreach (string k in known) if (installed.Contains(k)) return k;
            foreach (string p in installed) if (p.StartsWith("alvr.")) return p;
            return null;
        }

        /// <summary>
        /// Matches the process name without ".exe"; the process handles are disposed before
        /// returning.
        /// </summary>
        internal static bool IsRunning(string name)
        {
            var ps = Process.GetProcessesByName(name);
            bool any = ps.Length > 0;
            foreach (var p in ps) p.Dispose();
            return any;
        }

        /// <summary>
        /// 950 gives "950 Mbit/s", 1000 gives "1 Gbit/s" and 2500 gives "2.5 Gbit/s"; the invariant
        /// culture keeps a decimal point whatever the locale.
        /// </summary>
        static string FormatSpeed(long mbps)
        {
            if (mbps < 1000) return mbps + " Mbit/s";
            return (mbps / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " Gbit/s";
        }

        /// <summary>
        /// Runs on the UI thread with each new snapshot. It fills the six rows, then makes the
        /// automatic decisions: disconnect when the headset app was quit, close an idle SteamVR,
        /// follow SteamVR's state on the button, and show the battery. Both automatic disconnects
        /// return early and leave the rest for the next poll.
        /// </summary>
        void Apply(Snapshot s)
        {
            last = s;
            var now = DateTime.UtcNow;
            if (s.Streaming) lastStream = now;

            // Wireless PC links are orange. A cable is green at 1 Gbit/s or more, or when the
            // speed is unknown (0), and orange below: a 100 Mbit/s link shows "Ethernet · 100
            // Mbit/s" in orange.
            if (s.Pc == null) SetRow(0, Theme.Red, "Pas de réseau");
            else if (s.Pc.Wireless)
                SetRow(0, Theme.Orange, "Wi-Fi" + (s.Pc.Band != "" ? " " + s.Pc.Band : "") + " · Ethernet conseillé");
            else
                SetRow(0, s.Pc.Mbps >= 1000 || s.Pc.Mbps == 0 ? Theme.Green : Theme.Orange,
                    "Ethernet" + (s.Pc.Mbps > 0 ? " · " + FormatSpeed(s.Pc.Mbps) : ""));

            // Name from the live model, else the remembered one, else a generic word.
            string deviceName = !string.IsNullOrEmpty(s.Model) ? s.Model
                : (config.HeadsetModel != "" ? config.HeadsetModel : "Casque");
            // First match wins: ADB ready, then authorisation pending, then streaming without ADB,
            // then announced on Wi-Fi, else not found.
            if (s.Ready) SetRow(1, Theme.Green, deviceName + (s.Wireless ? " · ADB sans fil" : " · câble USB"));
            else if (s.Serial != null && s.State == "unauthorized") SetRow(1, Theme.Orange, "Autorise le débogage USB");
            else if (s.Streaming) SetRow(1, Theme.Green, deviceName + " · Wi-Fi");
            else if (s.Announced) SetRow(1, Theme.Green, "Trouvé sur le Wi-Fi" + (Discovery.LastIp != null ? " (" + Discovery.LastIp + ")" : ""));
            else SetRow(1, Theme.Dim, "Pas trouvé (ouvre SunQuest dans le casque)");

            // Streaming and announced come before the ADB checks, so the row works without ADB.
            if (s.Streaming) SetRow(2, Theme.Green, "En jeu");
            else if (s.Announced) SetRow(2, Theme.Green, s.SteamVrRunning ? "Ouverte, connexion…" : "Ouverte, en attente du PC");
            else if (!s.Ready) SetRow(2, Theme.Dim, "—");
            else if (s.AlvrPackage == null) SetRow(2, Theme.Red, "Absente (Installer l'appli casque)");
            else if (s.AlvrPackage != SunClientPackage) SetRow(2, Theme.Orange, s.AlvrPackage + " (installe SunQuest)");
            else SetRow(2, Theme.Green, s.ClientRunning ? "Ouverte" : "Installée");

            // Headset Wi-Fi comes first; without it, stream statistics are used, green only below
            // 15 ms of network delay with no loss.
            var stats = AlvrLink.Latest;
            if (s.Wifi != null)
            {
                // Le Wi-Fi 2,4 GHz et le signal faible passent au rouge ou à l'orange.
                var w = s.Wifi;
                // Red below 4900 MHz or below -70 dBm; orange below -62 dBm or under 400 Mbit/s of
                // link; else green. For example 5180 MHz at -65 dBm with an 866 Mbit/s link is
                // orange.
                var wifiColor = w.FrequencyMHz < 4900 || w.Rssi < -70 ? Theme.Red
                    : w.Rssi < -62 || w.LinkMbps < 400 ? Theme.Orange : Theme.Green;
                SetRow(3, wifiColor, w.Band + " · " + w.LinkMbps + " Mbit/s · " + w.Rssi + " dBm");
            }
            else if (stats != null)
                SetRow(3, stats.NetworkMs < 15 && stats.LostPerSec == 0 ? Theme.Green : Theme.Orange,
                    "Réseau " + stats.NetworkMs.ToString("0") + " ms · " + (stats.LostPerSec == 0 ? "aucune perte" : stats.LostPerSec + " pertes/s"));
            else if (s.Ready) SetRow(3, Theme.Orange, "Pas connecté au Wi-Fi");
            else SetRow(3, Theme.Dim, "— (Appairer sans fil pour le voir)");

            // First problem wins: folder missing, session missing, firewall closed, driver not
            // registered, else ready.
            if (s.AlvrFolder == null) SetRow(4, Theme.Red, "Introuvable (réinstalle SunQuest)");
            else if (!s.SessionFound) SetRow(4, Theme.Orange, "Lance ALVR une fois (Réglages)");
            else if (!s.FirewallOk) SetRow(4, Theme.Orange, "Pare-feu à ouvrir (à la connexion)");
            else if (!s.DriverRegistered) SetRow(4, Theme.Orange, "Prêt (pilote ajouté à la connexion)");
            else SetRow(4, Theme.Green, "Prêt");

            SetRow(5, s.SteamVrRunning ? Theme.Green : Theme.Dim, s.SteamVrRunning ? "Lancé" : "Fermé");

            bool up = s.SteamVrRunning;
            // Appli quittée dans le casque : on déconnecte.
            if (connectedState && up && clientWasRunning && s.Ready && !s.ClientRunning && !busy)
            {
                // Reached only when connected, SteamVR running, the app running on the previous
                // poll and stopped now with ADB ready, and nothing busy. clientWasRunning is
                // cleared so the same change can't fire twice.
                Log("Appli quittée dans le casque : déconnexion.");
                clientWasRunning = false;
                RunBusy(FullDisconnect);
                return;
            }
            // Only a ready ADB device can report the app as running.
            clientWasRunning = s.Ready && s.ClientRunning;

            // Plus de flux depuis 2 minutes : SteamVR est fermé, sauf si un jeu VR tourne encore.
            if (up && launchedSteamVr && !s.Streaming && !busy && lastStream != DateTime.MinValue
                && (now - lastStream).TotalSeconds > IdleDisconnectSeconds && (now - idleCheck).TotalSeconds > 30)
            {
                // Requires SteamVR launched here, no stream now, an earlier stream more than 120 s
                // ago, nothing busy, and no check in the last 30 s. Example: stream lost at t, the
                // check at t + 121 s runs. Inside, any VR game still running cancels the
                // disconnect silently.
                idleCheck = now;
                RunBusy(delegate ()
                {
                    if (CountVrGames() > 0) return;   // le jeu ne transmet pas mais tourne
                    Log("Casque parti depuis 2 minutes : SteamVR fermé. Rouvre SunQuest dans le casque pour rejouer.");
                    FullDisconnect();
                });
                return;
            }
            // While busy the button keeps its waiting text; SetButtonsEnabled sets the right label
            // when the action ends.
            if (up != connectedState) { connectedState = up; if (!busy) UpdateConnectButton(); }

            // Empty while unknown (negative), red below 20 %.
            string bat = s.Battery >= 0 ? "Batterie casque " + s.Battery + " %" : "";
            if (battery.Text != bat) battery.Text = bat;
            battery.ForeColor = s.Battery >= 0 && s.Battery < 20 ? Theme.Red : Theme.Soft;

            // Panel Wi-Fi visible sur l'onglet correspondant : mesure en direct.
            if (page == 5) ShowWifiPage();
        }

        // --- actions ---------------------------------------------------------

        void OnAnnounced(string host, IPAddress ip)
        {
            // An announcement is fresh after more than 10 s of silence; the time is updated on
            // every call. Foreign hostnames are only logged. A new address is saved and the PC
            // link cache cleared. Auto-start then passes the pause, option, busy, running-SteamVR
            // and 60 s checks.
            DateTime now = DateTime.UtcNow;
            bool fresh = (now - lastAnnounce).TotalSeconds > 10;
            lastAnnounce = now;

            if (host != SunClientHostname)
            {
                if (otherHostsLogged.Add(host))
                    Log("Un casque ALVR « " + host + " » s'annonce sur le Wi-Fi : ouvre plutôt SunQuest Client, reconnu tout seul.");
                return;
            }

            string seenIp = ip.ToString();
            if (seenIp != config.HeadsetIp)
            {
                config.HeadsetIp = seenIp;
                config.Save();
                // Clearing the stamp makes the next PcState read the link again with the new
                // headset address.
                lock (wifiLock) pcStamp = DateTime.MinValue;
                Log("SunQuest Client trouvé sur le Wi-Fi : " + seenIp + ".");
            }

            // Le casque s'annonce dès que son appli s'ouvre : c'est là que SteamVR
            // démarre sans aucun clic. Après une déconnexion, les annonces de la même
            // session ne relancent rien.
            if (autoPaused)
            {
                // Announcements that keep coming a few seconds apart after a disconnect stay
                // ignored; only a gap of more than 10 s, as when the app is opened again, lifts
                // the pause.
                if (fresh) autoPaused = false;   // nouvelle ouverture de l'appli
                else return;                     // annonces de la session déconnectée
            }
            if (!config.AutoConnect || busy || IsRunning("vrserver")) return;
            if ((now - lastAutoStart).TotalSeconds < 60) return;  // évite deux départs du même geste
            lastAutoStart = now;
            Log("Appli SunQuest ouverte dans le casque : démarrage de SteamVR…");
            Notify("Casque trouvé : démarrage de SteamVR…");
            RunBusy(Connect);
        }

        /// <summary>
        /// Runs on a worker through RunBusy and takes its own fresh snapshot. Order: prerequisites,
        /// base stations, stats port, firewall, replacing a SteamVR that runs without this driver,
        /// registering and unblocking the driver, preparing the session, launching SteamVR. Then,
        /// with ADB, the headset app is started; without it, instructions are logged.
        /// </summary>
        void Connect()
        {
            var s = TakeSnapshot();
            if (s.AlvrFolder == null) { Log("ALVR introuvable sur le PC : réinstalle SunQuest (il fournit la partie PC d'ALVR)."); return; }
            if (!s.SessionFound) { Log("Lance ALVR une fois (Réglages ALVR › Ouvrir ALVR) pour créer sa configuration."); return; }

            autoPaused = false;
            AutoBaseStations(true);   // avant SteamVR : jamais de démarrage dans le vide

            // The port is reread because the session may have changed since start-up.
            try { AlvrLink.Port = AlvrSession.Load(AlvrInstall.SessionPath(s.AlvrFolder)).WebServerPort; }
            catch { }

            if (!s.FirewallOk) EnsureFirewall(false);

            // Live model when ADB is ready, else the remembered one; it picks the controller
            // profile.
            string modelName = s.Ready && !string.IsNullOrEmpty(s.Model) ? s.Model : config.HeadsetModel;

            // SteamVR déjà ouvert par un autre ALVR (LunaQuest) : on le redémarre
            // avec celui de SunQuest plutôt que de se connecter au mauvais.
            if (s.SteamVrRunning && !s.DriverRegistered)
            {
                // Running games are closed first, then every SteamVR process is killed, with 2 s
                // to let them exit before relaunching.
                Log("SteamVR tourne avec un autre ALVR (LunaQuest ?) : redémarrage avec celui de SunQuest…");
                int games = CloseVrGames();
                if (games > 0) Log(games == 1 ? "Jeu VR fermé." : games + " jeux VR fermés.");
                StopSteamVr();
                System.Threading.Thread.Sleep(2000);
                s.SteamVrRunning = false;  // déjà arrêté
            }

            // Setup runs only when SteamVR isn't running, since a running server would keep the
            // old session.
            if (!s.SteamVrRunning)
            {
                if (!s.DriverRegistered)
                {
                    try { AlvrInstall.Register(s.AlvrFolder); Log("Driver ALVR de SunQuest ajouté à SteamVR."); }
                    catch (Exception ex) { Log("Impossible d'ajouter ALVR à SteamVR : " + ex.Message); }
                }

                // SteamVR bloque le driver d'ALVR après un plantage.
                try { if (SteamVrConfig.UnblockDriver("alvr_server")) Log("ALVR avait été bloqué par SteamVR après un plantage : réactivé."); }
                catch (Exception ex) { Log("Impossible de réactiver ALVR dans SteamVR : " + ex.Message); }

                try
                {
                    // The session is rewritten only when one of the three steps reports a change.
                    var session = AlvrSession.Load(AlvrInstall.SessionPath(s.AlvrFolder));
                    bool changed = false;
                    if (session.PrepareWifiStream()) { changed = true; Log("ALVR passé en UDP (le mode du Wi-Fi)."); }
                    if (session.PrepareWifiClient(SunClientHostname, config.HeadsetIp)) { changed = true; Log("Casque « " + SunClientHostname + " » prêt pour le Wi-Fi" + (config.HeadsetIp != "" ? " (" + config.HeadsetIp + ")." : ".")); }
                    if (session.MatchHeadset(modelName)) { changed = true; Log("Manettes réglées sur celles du " + modelName + "."); }
                    if (changed) session.Save();
                }
                catch (Exception ex) { Log("Config ALVR illisible : " + ex.Message); }

                // Discovery.PauseFor(90) is called before the launch; FullDisconnect calls
                // PauseFor(0).
                Discovery.PauseFor(90);
                // launchedSteamVr is set only when the launch didn't throw, so the idle disconnect
                // covers only sessions started here.
                try { Process.Start("steam://rungameid/250820"); Log("Lancement de SteamVR…"); launchedSteamVr = true; }
                catch (Exception ex) { Log("Impossible de lancer SteamVR : " + ex.Message); }
            }
            else
            {
                // SteamVR déjà lancé : le modèle de manettes s'appliquera au prochain lancement.
                try
                {
                    if (AlvrSession.Load(AlvrInstall.SessionPath(s.AlvrFolder)).MatchHeadset(modelName))
                        Log("Les manettes du " + modelName + " seront utilisées au prochain lancement de SteamVR (Relancer SteamVR).");
                }
                catch { }
            }

            // Cleared so the idle timer counts only streams after this connect.
            lastStream = DateTime.MinValue;
            if (s.Ready)
            {
                string ser = "-s " + s.Serial + " ";
                // Keep-awake is applied before any early return about the app.
                if (config.KeepAwake) SetKeepAwake(s.Serial, true);

                if (s.AlvrPackage == null)
                {
                    Log("L'appli du casque n'est pas installée : clique sur « Installer l'appli casque ».");
                    return;
                }
                if (s.ClientRunning)
                {
                    Log("SunQuest est déjà ouvert dans le casque : il se connecte tout seul. Bon jeu !");
                    return;
                }
                // Launches the app by its launcher intent; if that fails, or the output reports no
                // activity or an abort, it is started again directly with am start.
                var st = Adb.Run(ser + "shell monkey -p " + s.AlvrPackage + " -c android.intent.category.LAUNCHER 1", 8000);
                if (!st.Ok || st.All.Contains("No activities found") || st.All.Contains("aborted"))
                    st = Adb.Run(ser + "shell am start -n " + s.AlvrPackage + "/android.app.NativeActivity", 8000);
                Log(st.Ok ? "Appli lancée dans le casque. Bon jeu !" : "Lance SunQuest à la main dans le casque (" + st.All + ")");
                return;
            }

            if (s.Announced)
                Log("Le casque se connecte dans quelques secondes. Bon jeu !");
            else
                Log("Dans le casque : Bibliothèque › Sources inconnues › SunQuest. Il se connecte tout seul au PC.");
        }

        /// <summary>
        /// Runs on a worker. A recording is stopped and collected first, VR games are closed, then
        /// every SteamVR process is killed and the launch and stream flags reset. With ADB the
        /// headset app is force-stopped and normal sleep restored; without it autoPaused blocks a
        /// restart from the same announcements. Base stations go off last.
        /// </summary>
        void FullDisconnect()
        {
            Log("Déconnexion…");
            if (recording)  // l'enregistrement se termine proprement
            {
                AlvrLink.Request("StopRecording");
                string saved = CollectRecording(config.AlvrFolder);
                // Recording state and the button are changed on the UI thread.
                BeginInvoke(new Action(() => { recording = false; btnRecord.Text = "Filmer"; btnRecord.Invalidate(); }));
                if (saved != null) Log("Vidéo enregistrée : " + saved + ".");
            }

            int closed = CloseVrGames();
            if (closed > 0) Log(closed == 1 ? "Jeu VR fermé." : closed + " jeux VR fermés.");
            StopSteamVr();
            Log("SteamVR fermé.");
            launchedSteamVr = false;
            lastStream = DateTime.MinValue;

            var s = TakeSnapshot();
            // Headset without ADB: the else branch pauses auto-start instead.
            if (s.Ready)
            {
                // L'appli du casque est fermée aussi.
                if (s.AlvrPackage != null)
                    Adb.Run("-s " + s.Serial + " shell am force-stop " + s.AlvrPackage, 8000);
                SetKeepAwake(s.Serial, false);
            }
            else { autoPaused = true; lastAnnounce = DateTime.UtcNow; }  // casque sans ADB : pas de redémarrage sur la même annonce
            // Ends the discovery pause started by Connect or RestartSteamVr.
            Discovery.PauseFor(0);

            Log("Casque déconnecté. Rouvre SunQuest dans le casque pour rejouer.");
            AutoBaseStations(false);
        }

        /// <summary>
        /// Stops SteamVR, waits 2 s, relaunches it. If ADB shows the headset app installed but not
        /// running, it is started 6 s later.
        /// </summary>
        void RestartSteamVr()
        {
            Log("Redémarrage de SteamVR…");
            StopSteamVr();
            System.Threading.Thread.Sleep(2000);
            Discovery.PauseFor(90);
            try { Process.Start("steam://rungameid/250820"); launchedSteamVr = true; }
            catch (Exception ex) { Log("Impossible de lancer SteamVR : " + ex.Message); return; }

            var s = TakeSnapshot();
            if (s.Ready && s.AlvrPackage != null && !s.ClientRunning)
            {
                System.Threading.Thread.Sleep(6000);
                Adb.Run("-s " + s.Serial + " shell monkey -p " + s.AlvrPackage + " -c android.intent.category.LAUNCHER 1", 8000);
            }
            Log("SteamVR relancé.");
        }

        /// <summary>
        /// Downloads ADB first if missing. Needs an authorised device and its Wi-Fi address.
        /// Switches adbd to TCP on 5555, waits 2.5 s, then tries up to four connections 1.5 s
        /// apart. On success the model is cached under the new wireless serial and the address
        /// remembered for ReconnectWirelessAdb.
        /// </summary>
        void PairWireless()
        {
            if (Adb.Path == null) { InstallAdb(); if (Adb.Path == null) return; }
            var s = TakeSnapshot();
            // Already wireless: nothing to do.
            if (s.Ready && s.Wireless) { Log("ADB sans fil déjà actif (" + s.Serial + ")."); return; }
            if (s.Serial == null) { Log("Branche le casque avec un câble USB pour l'appairer (une fois, jusqu'à son prochain redémarrage)."); return; }
            if (!s.Ready) { Log("Accepte « Autoriser le débogage USB » dans le casque, puis recommence."); return; }

            string headsetIp = HeadsetIpFromAdb("-s " + s.Serial + " ");
            if (headsetIp == null) { Log("Le casque n'est pas connecté au Wi-Fi : connecte-le à ton réseau 5 GHz, puis recommence."); return; }

            Log("Appairage sans fil du " + (string.IsNullOrEmpty(s.Model) ? "casque" : s.Model) + " (" + headsetIp + ")…");
            var tcpip = Adb.Run("-s " + s.Serial + " tcpip " + AdbWifiPort, 10000);
            if (!tcpip.Ok) { Log("Impossible d'activer l'ADB sans fil : " + tcpip.All); return; }
            System.Threading.Thread.Sleep(2500);

            string wifiSerial = headsetIp + ":" + AdbWifiPort;
            CmdResult connect = null;
            for (int i = 0; i < 4; i++)
            {
                connect = Adb.Run("connect " + wifiSerial, 8000);
                if (connect.Out.Contains("connected to")) break;
                System.Threading.Thread.Sleep(1500);
            }
            if (!connect.Out.Contains("connected to"))
            {
                Log("Connexion sans fil impossible (" + connect.All + "). Le PC et le casque doivent être sur le même réseau.");
                return;
            }
            lock (cacheLock) modelCache[wifiSerial] = s.Model;
            RememberHeadset(headsetIp, s.Model);
            Log("ADB sans fil prêt (" + wifiSerial + ") : tu peux débrancher le câble. À refaire seulement après un redémarrage du casque.");
        }

        void OpenLibraryInHeadset()
        {
            // The library opens in the headset only while the SteamVR server runs.
            if (!IsRunning("vrserver"))
            {
                Log("La bibliothèque s'affiche dans le casque une fois connecté (ouvre SunQuest dans le casque).");
                return;
            }
            desktopViewer.OpenLibrary();
            Log("Bibliothèque de jeux ouverte dans le casque.");
        }

        // Jeux en cours : process qui charge le runtime OpenVR/OpenXR, hors outils connus.
        static List<Process> FindVrGames()
        {
            // A VR game is any process, other than this one and the NotGames list, with
            // openvr_api.dll or openxr_loader.dll loaded (compared in lower case). Reading modules
            // throws for protected or other-bitness processes, which then count as non-VR.
            // Processes not returned are disposed; the caller must dispose the rest.
            var found = new List<Process>();
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                bool vr = false;
                try
                {
                    if (p.Id != self && Array.IndexOf(NotGames, p.ProcessName) < 0)
                        foreach (ProcessModule m in p.Modules)
                        {
                            var name = m.ModuleName.ToLowerInvariant();
                            if (name == "openvr_api.dll" || name == "openxr_loader.dll") { vr = true; break; }
                        }
                }
                catch { }
                if (vr) found.Add(p); else p.Dispose();
            }
            return found;
        }

        static int CountVrGames()
        {
            // Used only for its count; the handles are disposed at once.
            var games = FindVrGames();
            foreach (var p in games) p.Dispose();
            return games.Count;
        }

        /// <summary>
        /// Each game is asked to close its main window and killed if still running after 4 s. Only
        /// games whose close or kill didn't throw are counted, and every handle is disposed.
        /// </summary>
        static int CloseVrGames()
        {
            int n = 0;
            foreach (var p in FindVrGames())
            {
                try
                {
                    try { p.CloseMainWindow(); if (!p.WaitForExit(4000)) p.Kill(); n++; }
                    catch { }
                }
                finally { p.Dispose(); }
            }
            return n;
        }

        // --- onglet Wi-Fi -----------------------------------------------------

        void BuildWifiPage()
        {
            // Painted panels of the Wi-Fi page.
            cards[5].Add(new Card(104, 116, 470, 236, "PC"));
            cards[5].Add(new Card(590, 116, 482, 236, "Casque"));
            cards[5].Add(new Card(104, 368, 470, 364, "Ping et pare-feu"));
            cards[5].Add(new Card(590, 368, 482, 364, "Conseil"));

            string[] pcLabels = { "Carte réseau", "Liaison", "Vitesse", "Adresse" };
            wifiPcValues = new Label[pcLabels.Length];
            for (int i = 0; i < pcLabels.Length; i++)
            {
                // PC rows are 44 px apart, headset rows 36 px apart; ShowWifiPage fills the
                // values.
                AddLabel(5, pcLabels[i], Theme.Body, Theme.Soft, 124, 160 + i * 44);
                wifiPcValues[i] = AddLabel(5, "…", Theme.BodyBold, Theme.Text, 254, 159 + i * 44, 306);
            }

            string[] hsLabels = { "Réseau", "Bande", "Norme", "Signal", "Lien" };
            wifiHsValues = new Label[hsLabels.Length];
            for (int i = 0; i < hsLabels.Length; i++)
            {
                AddLabel(5, hsLabels[i], Theme.Body, Theme.Soft, 610, 160 + i * 36);
                wifiHsValues[i] = AddLabel(5, "…", Theme.BodyBold, Theme.Text, 720, 159 + i * 36, 336);
            }

            AddLabel(5, "Ping vers le casque (40 envois)", Theme.Body, Theme.Soft, 124, 410);
            lblPing = AddLabel(5, "Pas encore testé.", Theme.BodyBold, Theme.Text, 124, 438, 430);
            btnPing = AddButton(5, "Tester le ping", false, 124, 474, 200, 42);
            btnPing.Click += (s, e) => RunPingTest();
            btnPairWifi = AddButton(5, "Appairer sans fil", false, 340, 474, 214, 42);
            btnPairWifi.Click += (s, e) => RunBusy(PairWireless);

            AddLabel(5, "Pare-feu de Windows (ports 9943-9944)", Theme.Body, Theme.Soft, 124, 554);
            lblFirewall = AddLabel(5, "…", Theme.BodyBold, Theme.Text, 124, 582, 430);
            btnFirewall = AddButton(5, "Ouvrir le pare-feu", false, 124, 618, 200, 42);
            // Greyed while EnsureFirewall(true) runs on the pool; afterwards it is enabled again
            // and the page refreshed on the UI thread, unless the window is gone.
            btnFirewall.Click += (s, e) =>
            {
                btnFirewall.Enabled = false;   // le prompt UAC peut mettre des secondes
                Task.Run(() => EnsureFirewall(true)).ContinueWith(t =>
                {
                    try { BeginInvoke(new Action(() => { btnFirewall.Enabled = true; ShowWifiPage(); })); }
                    catch (InvalidOperationException) { }
                });
            };
            lblFirewallHint = AddLabel(5, "Windows demande ton accord une fois.", Theme.Small, Theme.Dim, 340, 630, 220);

            // Large font; ShowWifiPage colours it by the advice score.
            lblVerdict = AddLabel(5, "", new Font(Theme.Display.FontFamily, 22), Theme.Text, 610, 404, 440);
            lblVerdict.Height = 44;
            lblAdvice = AddLabel(5, "", Theme.BodyBold, Theme.Soft, 610, 454, 440);
            btnApplyBitrate = AddButton(5, "Appliquer ce débit", true, 610, 488, 220, 42);
            btnApplyBitrate.Click += (s, e) => ApplyAdviceBitrate();
            lblTips = AddLabel(5, "", Theme.Small, Theme.Soft, 610, 546, 444);
            lblTips.AutoSize = false;
            lblTips.Size = new Size(444, 176);
        }

        /// <summary>
        /// Runs when page 5 is shown, on each Apply while it stays shown, and after a ping or
        /// firewall change. Headset Wi-Fi comes from the last snapshot or else the cache, so it
        /// survives a poll without ADB.
        /// </summary>
        void ShowWifiPage()
        {
            var pc = last.Pc;
            HeadsetWifi hs;
            bool fw;
            // wifiCache is written by the snapshot worker, hence the lock.
            lock (wifiLock) hs = last.Wifi ?? wifiCache;

            if (pc == null)
            {
                foreach (var l in wifiPcValues) l.Text = "—";
            }
            else
            {
                wifiPcValues[0].Text = pc.Description != "" ? pc.Description : pc.Name;
                wifiPcValues[1].Text = pc.Wireless
                    ? "Wi-Fi" + (pc.Band != "" ? " " + pc.Band : "") + (pc.SignalPercent >= 0 ? " · signal " + pc.SignalPercent + " %" : "")
                    : "Ethernet (câble)";
                wifiPcValues[1].ForeColor = pc.Wireless ? Theme.Orange : Theme.Text;
                wifiPcValues[2].Text = pc.Mbps > 0 ? FormatSpeed(pc.Mbps) : "?";
                wifiPcValues[3].Text = pc.Address != null ? pc.Address.ToString() : "?";
            }

            if (hs == null)
            {
                foreach (var l in wifiHsValues) { l.Text = "—"; l.ForeColor = Theme.Dim; }
                // No Wi-Fi data: the first row says whether ADB is ready.
                wifiHsValues[0].Text = last.Ready ? "Pas connecté au Wi-Fi" : "Appaire le casque (ADB) pour le voir";
            }
            else
            {
                foreach (var l in wifiHsValues) l.ForeColor = Theme.Text;
                wifiHsValues[0].Text = hs.Ssid != "" ? hs.Ssid : "?";
                wifiHsValues[1].Text = hs.Band + " (" + hs.FrequencyMHz + " MHz)";
                // Below 4900 MHz the band is shown in red.
                wifiHsValues[1].ForeColor = hs.FrequencyMHz < 4900 ? Theme.Red : Theme.Text;
                wifiHsValues[2].Text = hs.Generation;
                // -55 dBm or more is excellent, -62 or more good, -70 or more medium, else weak.
                // Colour: red below -70, orange below -62; so -65 reads "moyen" in orange and -60
                // "bon" in the normal colour.
                wifiHsValues[3].Text = hs.Rssi + " dBm" + (hs.Rssi >= -55 ? " · excellent" : hs.Rssi >= -62 ? " · bon" : hs.Rssi >= -70 ? " · moyen" : " · faible");
                wifiHsValues[3].ForeColor = hs.Rssi < -70 ? Theme.Red : hs.Rssi < -62 ? Theme.Orange : Theme.Text;
                wifiHsValues[4].Text = "envoi " + hs.TxMbps + " · réception " + hs.RxMbps + " Mbit/s";
            }

            lock (wifiLock) fw = firewallCache;
            lblFirewall.Text = fw ? "Ouvert pour SunQuest" : "Fermé : le casque risque de ne pas joindre le PC";
            lblFirewall.ForeColor = fw ? Theme.Green : Theme.Orange;
            // Button and hint show only while the firewall is closed.
            btnFirewall.Visible = lblFirewallHint.Visible = !fw;

            var advice = NetDiag.Advise(pc, hs, lastPing);
            lblVerdict.Text = "Réseau : " + advice.Verdict;
            // Score 3 or more is green, 2 the accent colour, 1 orange, lower red.
            lblVerdict.ForeColor = advice.Score >= 3 ? Theme.Green : advice.Score == 2 ? Theme.Electric : advice.Score == 1 ? Theme.Orange : Theme.Red;
            adviceBitrate = advice.BitrateMbps;
            // Zero means no advice; the apply button hides.
            lblAdvice.Text = adviceBitrate > 0
                ? "Débit vidéo conseillé : " + adviceBitrate + " Mbit/s"
                : "Débit conseillé : appaire le casque pour le calculer";
            btnApplyBitrate.Visible = adviceBitrate > 0;
            var tips = new System.Text.StringBuilder();
            foreach (string t in advice.Tips) tips.Append("• ").Append(Lang.T(t)).Append("\n");
            lblTips.Text = tips.ToString().TrimEnd();
        }

        /// <summary>
        /// Needs a remembered headset address. Sends 40 pings on the pool and shows the result on
        /// the UI thread; orange at 5 % loss or more or jitter above 8 ms. The result is kept in
        /// lastPing so the advice takes it into account.
        /// </summary>
        void RunPingTest()
        {
            IPAddress ip;
            if (!IPAddress.TryParse(config.HeadsetIp, out ip))
            {
                lblPing.Text = Lang.T("Adresse du casque inconnue : ouvre SunQuest dans le casque.");
                lblPing.ForeColor = Theme.Orange;
                return;
            }
            btnPing.Enabled = false;
            lblPing.Text = Lang.T("Test en cours…");
            lblPing.ForeColor = Theme.Soft;
            Task.Run(() => NetDiag.Ping(ip, 40)).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        btnPing.Enabled = true;
                        var p = t.Result;
                        lastPing = p;
                        if (p.Received == 0)
                        {
                            lblPing.Text = Lang.T("Aucune réponse (casque en veille ?)");
                            lblPing.ForeColor = Theme.Red;
                        }
                        else
                        {
                            lblPing.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "moyenne {0:0.0} ms · max {1:0} ms · gigue {2:0.0} ms · {3:0} % perdus",
                                p.AvgMs, p.MaxMs, p.JitterMs, p.LossPercent);
                            lblPing.ForeColor = p.LossPercent >= 5 || p.JitterMs > 8 ? Theme.Orange : Theme.Green;
                        }
                        ShowWifiPage();
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Refuses while edits are unsaved and shows the settings page instead. Settings are
        /// reloaded from disk first; btnSave stays disabled when loading failed, so that marks the
        /// session as unusable. Otherwise the slider takes the advised value and SaveSettings runs
        /// with its usual prompts.
        /// </summary>
        void ApplyAdviceBitrate()
        {
            if (adviceBitrate <= 0) return;
            if (settingsDirty)
            {
                ShowPage(1);
                Log("Enregistre d'abord tes réglages en cours (Réglages ALVR).");
                return;
            }
            LoadSettingsUi();
            if (!btnSave.Enabled)
            {
                Log("Réglages ALVR indisponibles : " + lblSettingsStatus.Text);
                return;
            }
            sldBitrate.Value = adviceBitrate;
            lblBitrate.Text = sldBitrate.Value + " Mbit/s";
            SaveSettings();
        }

        // --- veille du casque, ADB et appli du casque -------------------------

        void SetKeepAwake(string serial, bool on)
        {
            // Sends one of two broadcast actions to the headset through ADB and logs success or
            // the command's output; blocks for the duration of the call.
            var action = on ? "com.oculus.vrpowermanager.prox_close" : "com.oculus.vrpowermanager.automation_disable";
            var r = Adb.Run("-s " + serial + " shell am broadcast -a " + action, 8000);
            if (!r.Ok) { Log("Impossible de régler la veille du casque : " + r.All); return; }
            Log(on ? "Casque maintenu éveillé." : "Mise en veille normale du casque rétablie.");
        }

        /// <summary>
        /// Downloads the tools archive to the temp folder. Here TLS 1.2 replaces the protocol list
        /// instead of being added. The ADB server is stopped so its files can be deleted, the old
        /// local folder removed, and the archive extracted into appDir. Adb.Path is found again,
        /// and the archive is always deleted.
        /// </summary>
        void InstallAdb()
        {
            string zip = Path.Combine(Path.GetTempPath(), "sunquest-platform-tools.zip");
            try
            {
                Log("Téléchargement d'ADB depuis Google…");
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var wc = new System.Net.WebClient())
                    wc.DownloadFile("https://dl.google.com/android/repository/platform-tools-latest-windows.zip", zip);

                // Les outils du dossier local peuvent tourner en arrière-plan (adb.exe).
                Adb.Run("kill-server", 3000);
                if (Directory.Exists(Adb.LocalDir)) Directory.Delete(Adb.LocalDir, true);

                // L'archive contient un dossier platform-tools à la racine.
                ZipFile.ExtractToDirectory(zip, appDir);
                Adb.Path = Adb.Find();
                Log(Adb.Path != null ? "ADB installé." : "ADB téléchargé mais introuvable après extraction.");
            }
            catch (Exception ex)
            {
                Log("Échec de l'installation d'ADB : " + ex.Message);
            }
            finally
            {
                try { File.Delete(zip); } catch { }
            }
        }

        /// <summary>
        /// Needs a ready ADB device. Uses the APK next to the executable, else asks for one.
        /// Installs with -r, which replaces an existing app, with a 3-minute timeout; only output
        /// containing "Success" counts. The package cache for that serial is cleared so the next
        /// poll finds the new app.
        /// </summary>
        void InstallApk()
        {
            if (!last.Ready)
            {
                Log("Appaire le casque sans fil (ou branche-le et autorise-le) avant d'installer l'appli du casque.");
                return;
            }
            string apk = Path.Combine(appDir, "SunQuest-Client.apk");
            if (!File.Exists(apk))
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Choisis l'APK : SunQuest-Client.apk ou alvr_client_android.apk",
                    Filter = "APK Android (*.apk)|*.apk",
                    InitialDirectory = appDir,
                };
                using (dlg)
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    apk = dlg.FileName;
                }
            }

            string serial = last.Serial;
            RunBusy(() =>
            {
                Log("Installation de " + Path.GetFileName(apk) + " sur le casque…");
                var r = Adb.Run("-s " + serial + " install -r \"" + apk + "\"", 180000);
                Log(r.Ok && r.All.Contains("Success") ? "Appli du casque installée : elle est dans Bibliothèque › Sources inconnues."
                    : "Échec de l'installation : " + r.All);
                lock (cacheLock) packageCache.Remove(serial);  // nouvelle appli : paquet à relire
            });
        }

        void PickAlvrFolder()
        {
            // The folder is accepted only if IsValidFolder passes; it is saved, the settings page
            // reloaded and a poll started.
            var dlg = new OpenFileDialog
            {
                Title = "Choisis « ALVR Dashboard.exe » dans le dossier d'ALVR",
                Filter = "ALVR Dashboard|ALVR Dashboard.exe|Programme (*.exe)|*.exe",
            };
            using (dlg)
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var folder = Path.GetDirectoryName(dlg.FileName);
                if (!AlvrInstall.IsValidFolder(folder))
                {
                    Log("Ce dossier ne contient pas ALVR (driver.vrdrivermanifest manquant).");
                    return;
                }
                config.AlvrFolder = folder;
                config.Save();
                Log("Dossier ALVR : " + folder);
                LoadSettingsUi();
                Poll();
            }
        }

        // --- réglages ALVR (session.json) ------------------------------------

        void DetectVbCable()
        {
            // WMI lists sound device names; any name from a known virtual audio driver sets
            // vbCable. Errors leave it false, so no warning shows. The hint is updated on the UI
            // thread afterwards.
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name FROM Win32_SoundDevice"))
                {
                    foreach (ManagementObject o in searcher.Get())
                    {
                        string n = o["Name"] as string ?? "";
                        if (n.Contains("VB-Audio") || n.Contains("VoiceMeeter") || n.Contains("Virtual Audio Cable"))
                            vbCable = true;
                    }
                }
            }
            catch { }  // détection impossible : on n'avertit pas à tort
            try { BeginInvoke(new Action(UpdateMicHint)); } catch { }
        }

        /// <summary>
        /// Three states: virtual cable found, mic on without it (orange warning), or mic off.
        /// </summary>
        void UpdateMicHint()
        {
            if (vbCable) { lblMicHint.Text = "VB-CABLE détecté : le micro peut fonctionner."; lblMicHint.ForeColor = Theme.Dim; }
            else if (tglMic.Checked)
            {
                lblMicHint.Text = "VB-CABLE absent : ALVR refusera la connexion !";
                lblMicHint.ForeColor = Theme.Orange;
            }
            else { lblMicHint.Text = "Nécessite VB-CABLE (vb-audio.com)."; lblMicHint.ForeColor = Theme.Dim; }
        }

        void MarkDirty()
        {
            // Ignored while LoadSettingsUi fills the controls.
            if (loadingSettings) return;
            settingsDirty = true;
            lblSettingsStatus.Text = "Modifications non enregistrées.";
            lblSettingsStatus.ForeColor = Theme.Orange;
        }

        /// <summary>
        /// Every settings input and preset control; the dashboard button stays available so the
        /// session file can be created.
        /// </summary>
        void SetSettingsEnabled(bool on)
        {
            foreach (var c in new Control[] { segFps, sldBitrate, segCodec, segRes, tglGameAudio, tglMic, tglSkeleton, tglFoveation,
                tglZone, txtHeadsetIp, btnSave, cmbPresets, btnPresetLoad, btnPresetSave, btnPresetDelete })
                c.Enabled = on;
        }

        /// <summary>
        /// Fills the page from the session file. Controls are disabled when the folder or file is
        /// missing or unreadable. loadingSettings stays true throughout, also on early returns
        /// through finally, so nothing is marked dirty; settingsDirty is cleared only after a
        /// successful load.
        /// </summary>
        void LoadSettingsUi()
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

                var s = AlvrSession.Load(path);
                SetSettingsEnabled(true);
                // Values that aren't offered are snapped to the nearest choice: 85 Hz shows 80 and
                // an eye width of 2500 shows 2448.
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

                string ip;
                // The client entry is keyed by the announced hostname; its value is shown as the
                // headset address.
                bool known = s.WifiClients.TryGetValue(SunClientHostname, out ip);
                txtHeadsetIp.Text = known ? ip : "";
                lblClients.Text = known
                    ? "Enregistré" + (config.HeadsetIp != "" ? " · vu en " + config.HeadsetIp : "")
                    : "Enregistré à la 1re connexion.";
                lblClients.ForeColor = Theme.Soft;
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
            finally
            {
                loadingSettings = false;
            }
        }

        /// <summary>
        /// Turns the controls back into values: fps and codec fall back to index 0 with no
        /// selection, EyeWidth 0 means automatic, and HeadsetIp is "" when blank and null when
        /// invalid.
        /// </summary>
        AlvrValues CaptureUi()
        {
            return new AlvrValues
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
                HeadsetIp = ValidIp(txtHeadsetIp.Text.Trim()),
            };
        }

        static string ValidIp(string text)
        {
            if (text == "") return "";
            IPAddress ip;
            return IPAddress.TryParse(text, out ip) && ip.AddressFamily == AddressFamily.InterNetwork ? ip.ToString() : null;
        }

        void RefreshPresetList(string select)
        {
            // Rebuilt from the store; the name box gets the given name, or is cleared with null.
            cmbPresets.Items.Clear();
            foreach (var n in presets.Names) cmbPresets.Items.Add(n);
            cmbPresets.Text = select ?? "";
        }

        void SetPresetStatus(string text, Color color)
        {
            lblSettingsStatus.Text = text;
            lblSettingsStatus.ForeColor = color;
        }

        void SavePreset()
        {
            // Saves the current controls, not the session on disk, under the typed name.
            string name = cmbPresets.Text.Trim();
            if (name == "") { SetPresetStatus("Tape un nom de préréglage avant de sauvegarder.", Theme.Orange); return; }
            presets.Save(name, CaptureUi());
            RefreshPresetList(name);
            SetPresetStatus("Préréglage « " + name + " » sauvegardé.", Theme.Green);
        }

        /// <summary>
        /// Copies a preset into the controls only; zone memory and the headset address aren't
        /// touched, and EyeWidth 0 leaves the current resolution. The page is marked dirty so Save
        /// must still be clicked.
        /// </summary>
        void LoadPreset()
        {
            string name = cmbPresets.Text.Trim();
            var v = presets.Get(name);
            if (v == null) { SetPresetStatus("Choisis un préréglage dans la liste.", Theme.Orange); return; }
            segFps.SelectedIndex = NearestFps(v.Fps);
            sldBitrate.Value = v.Bitrate;
            segCodec.SelectedIndex = Math.Max(0, Array.IndexOf(CodecValues, v.Codec));
            if (v.EyeWidth > 0) segRes.SelectedIndex = NearestWidth(v.EyeWidth);
            tglGameAudio.Checked = v.GameAudio;
            tglMic.Checked = v.Mic;
            tglSkeleton.Checked = v.Skeleton;
            tglFoveation.Checked = v.Foveation;
            MarkDirty();
            SetPresetStatus("Préréglage « " + name + " » chargé : clique sur Enregistrer pour l'appliquer.", Theme.AccentLight);
        }

        void DeletePreset()
        {
            // Deletes only a name the store knows.
            string name = cmbPresets.Text.Trim();
            if (presets.Get(name) == null) { SetPresetStatus("Choisis un préréglage dans la liste.", Theme.Orange); return; }
            presets.Delete(name);
            RefreshPresetList(null);
            SetPresetStatus("Préréglage « " + name + " » supprimé.", Theme.Dim);
        }

        // Index de la largeur proposée la plus proche.
        static int NearestWidth(int width)
        {
            // Non-positive width means automatic and leaves no selection. Otherwise the closest
            // entry wins, with ties going to the smaller: 2500 is 52 from 2448 and gives index 2;
            // 2256 is 192 from both 2064 and 2448 and gives index 1.
            if (width <= 0) return -1;  // auto
            int best = 0;
            for (int i = 1; i < EyeWidths.Length; i++)
                if (Math.Abs(EyeWidths[i] - width) < Math.Abs(EyeWidths[best] - width)) best = i;
            return best;
        }

        static int NearestFps(double fps)
        {
            // Nearest choice with ties to the lower rate: 100 is 10 from 90 and 20 from 120, so
            // 90.
            int best = 0;
            for (int i = 1; i < FpsChoices.Length; i++)
                if (Math.Abs(FpsChoices[i] - fps) < Math.Abs(FpsChoices[best] - fps)) best = i;
            return best;
        }

        /// <summary>
        /// Prompts on the UI thread: microphone without a virtual audio cable, then a restart if
        /// SteamVR or the dashboard runs. The background part stops them, loads the session,
        /// applies the values and codec fix, saves, stores a typed address in the config, sets
        /// SteamVR's render scale when a width was chosen, and relaunches only if SteamVR ran. Once
        /// saved, the page reloads from disk, showing any adjusted values such as a switched codec.
        /// </summary>
        void SaveSettings()
        {
            if (!AlvrInstall.IsValidFolder(config.AlvrFolder)) return;
            var values = CaptureUi();
            if (values.Mic && !vbCable && MessageBox.Show(this,
                Lang.T("VB-CABLE n'est pas installé : avec le micro activé, ALVR refusera de se connecter.\n\nEnregistrer quand même ?"),
                "SunQuest", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            bool vrRunning = IsRunning("vrserver"), dashRunning = IsRunning("ALVR Dashboard");
            if ((vrRunning || dashRunning) &&
                MessageBox.Show(this,
                    Lang.T("SteamVR doit redémarrer pour appliquer les réglages.\n\nRedémarrer maintenant ?"),
                    "SunQuest", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            string path = AlvrInstall.SessionPath(config.AlvrFolder);
            RunBusy(() =>
            {
                // Processes are stopped before the session is loaded, so the running server can't
                // write over the saved values.
                if (vrRunning || dashRunning)
                {
                    StopSteamVr();
                    Log("SteamVR fermé pour appliquer les réglages.");
                }
                var s = AlvrSession.Load(path);
                values.ApplyTo(s);
                if (s.FixCodecForWidth()) Log("Image de " + s.EncodedWidth + " px de large : trop pour le H264 (" + AlvrSession.H264MaxWidth + " px max), codec passé en HEVC.");
                if (s.SuperSampling) Log("Résolution au-delà de l'écran du casque : filtre de réduction « super sampling » de Meta activé.");
                s.Save();
                Log("Réglages ALVR enregistrés.");
                if (!string.IsNullOrEmpty(values.HeadsetIp))
                    // Une IP saisie à la main prime sur la détection.
                    BeginInvoke(new Action(() => { config.HeadsetIp = values.HeadsetIp; config.Save(); }));
                if (values.EyeWidth > 0)
                {
                    // L'échelle de SteamVR s'ajoute à celle d'ALVR : on la cale à 100 %
                    // pour que la largeur choisie soit la largeur rendue.
                    try { SteamVrConfig.LockRenderScale(); Log("SteamVR réglé à 100 % pour rendre exactement " + values.EyeWidth + " px par œil."); }
                    catch (Exception ex) { Log("Impossible de régler la résolution de SteamVR : " + ex.Message); }
                }
                if (vrRunning)
                {
                    Process.Start("steam://rungameid/250820");
                    Log("Redémarrage de SteamVR…");
                }
            }, () =>
            {
                settingsDirty = false;
                LoadSettingsUi();
                lblSettingsStatus.Text = vrRunning ? "Enregistré, SteamVR redémarre." : "Enregistré. Appliqué au prochain lancement.";
                lblSettingsStatus.ForeColor = Theme.Green;
            });
        }

        // Processus de SteamVR et d'ALVR (les jeux n'y sont pas).
        static readonly string[] SteamVrProcesses = { "vrserver", "vrmonitor", "vrcompositor", "vrdashboard",
            "vrwebhelper", "vrstartup", "ALVR Dashboard" };

        /// <summary>
        /// Kills every process with a listed name and waits up to 5 s for each, without a graceful
        /// close; games aren't listed, so FullDisconnect closes them first.
        /// </summary>
        static void StopSteamVr()
        {
            foreach (string name in SteamVrProcesses)
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try { p.Kill(); p.WaitForExit(5000); }
                    catch { }
                    p.Dispose();
                }
        }

        void OpenAlvrDashboard()
        {
            // Starts the dashboard with its own folder as working directory after checking the
            // folder and executable.
            if (!AlvrInstall.IsValidFolder(config.AlvrFolder))
            {
                Log("ALVR introuvable : indique son dossier dans l'onglet Connexion.");
                return;
            }
            string exe = AlvrInstall.DashboardPath(config.AlvrFolder);
            if (!File.Exists(exe))
            {
                Log("ALVR Dashboard.exe introuvable dans " + config.AlvrFolder);
                return;
            }
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = config.AlvrFolder });
            Log("ALVR Dashboard ouvert. Ferme-le avant d'enregistrer des réglages ici.");
        }
    }
}

/*
 * The headset side of SunQuest. A background thread waits for SteamVR, joins it through OpenVR as
 * an overlay application and, until SteamVR goes, drives the game library, shows the PC's screen
 * in the headset on two presses of the left controller's menu button, flashes short messages and
 * keeps the list of tracked devices that the body page's preview and the battery alerts read;
 * then it waits again. The thread never lets an exception out of its loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Valve.VR;

namespace SunQuest
{
    internal class DesktopViewer
    {
        private const string ScreenKey = "sunquest.screen";
        private const string FlashKey = "sunquest.flash";
        /// <summary>
        /// Two menu presses closer than this toggle the PC screen.
        /// </summary>
        private const int DoublePressMs = 600;
        private readonly Action<string> log;
        private readonly GameLibrary library;
        private Thread thread;
        private volatile bool running;
        /// <summary>
        /// True while joined to SteamVR; Flash drops its text otherwise.
        /// </summary>
        private volatile bool joined;
        /// <summary>
        /// The message waiting to show, taken by the viewer thread with Interlocked.Exchange.
        /// </summary>
        private string flashText;
        private string lastError;
        /// <summary>
        /// Pushed by MainForm.UpdateVrLink from the options and the page shown.
        /// </summary>
        public volatile bool ScreenEnabled, LibraryOnConnect, MonitorEnabled;
        /// <summary>
        /// Null while not joined to SteamVR; otherwise one entry per tracked device, replaced as a
        /// whole on each refresh so another thread always reads a complete list.
        /// </summary>
        public static volatile List<TrackedDevice> Devices;

        // appDir is part of the caller's shape; the viewer keeps nothing beside the executable.
        public DesktopViewer(string appDir, Action<string> log)
        {
            this.log = log;
            library = new GameLibrary(this, log);
        }

        public bool IsRunning { get { return thread != null && thread.IsAlive; } }

        public void Start()
        {
            if (IsRunning) return;
            running = true;
            thread = new Thread(Loop) { IsBackground = true, Name = "DesktopViewer" };
            thread.Start();
        }

        // Leaves SteamVR cleanly (overlays removed) before the program closes.
        public void Stop()
        {
            running = false;
            if (thread != null) thread.Join(3000);
            thread = null;
        }

        public void OpenLibrary() { library.OpenRequested = true; }

        public void Flash(string text) { if (joined) flashText = text; }

        // Bitmap → RGBA bytes → SetOverlayRaw. Opaque forces alpha to 255 (a screen capture
        // carries no alpha of its own).
        public void Upload(ulong handle, Bitmap bmp, bool opaque)
        {
            CVROverlay overlays = OpenVR.Overlay;
            if (overlays == null || handle == 0) return;
            int w = bmp.Width, h = bmp.Height;
            byte[] px = new byte[w * h * 4];
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w * 4, w * 4);
            }
            finally { bmp.UnlockBits(data); }
            // GDI+ keeps BGRA in memory.
            for (int i = 0; i < px.Length; i += 4)
            {
                byte b = px[i];
                px[i] = px[i + 2];
                px[i + 2] = b;
                if (opaque) px[i + 3] = 255;
            }
            IntPtr buffer = Marshal.AllocHGlobal(px.Length);
            try
            {
                Marshal.Copy(px, 0, buffer, px.Length);
                overlays.SetOverlayRaw(handle, buffer, (uint)w, (uint)h, 4);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        private void Loop()
        {
            while (running)
            {
                try
                {
                    if (MainForm.IsRunning("vrserver")) Session();
                }
                catch (Exception ex)
                {
                    // Logged once per distinct error, so a failure that repeats doesn't flood the log.
                    // The log itself throws once the window is gone.
                    try { if (ex.Message != lastError) log("Visualiseur casque : " + ex.Message); }
                    catch { }
                    lastError = ex.Message;
                }
                // Looks for SteamVR again every second, and still stops at once.
                for (int i = 0; i < 10 && running; i++) Thread.Sleep(100);
            }
        }

        // One stay in SteamVR, from Init until SteamVR quits or Stop is called.
        private void Session()
        {
            EVRInitError initError = EVRInitError.None;
            CVRSystem system = OpenVR.Init(ref initError, EVRApplicationType.VRApplication_Overlay);
            if (initError != EVRInitError.None) return;
            ulong screen = 0, flash = 0;
            Bitmap capture = null;
            try
            {
                CVROverlay overlays = OpenVR.Overlay;
                library.Create();
                // The screen floats 2 m ahead of the headset, the messages lower and closer.
                overlays.CreateOverlay(ScreenKey, Lang.T("Écran du PC"), ref screen);
                overlays.SetOverlayWidthInMeters(screen, 2.4f);
                HmdMatrix34_t ahead = Place(0f, 0f, -2f);
                overlays.SetOverlayTransformTrackedDeviceRelative(screen, OpenVR.k_unTrackedDeviceIndex_Hmd, ref ahead);
                overlays.CreateOverlay(FlashKey, "SunQuest", ref flash);
                overlays.SetOverlayWidthInMeters(flash, 0.6f);
                HmdMatrix34_t below = Place(0f, -0.25f, -1f);
                overlays.SetOverlayTransformTrackedDeviceRelative(flash, OpenVR.k_unTrackedDeviceIndex_Hmd, ref below);
                RefreshDevices(system);
                flashText = null;
                lastError = null;
                joined = true;
                if (LibraryOnConnect) library.OpenRequested = true;

                VREvent_t ev = new VREvent_t();
                uint size = (uint)Marshal.SizeOf(typeof(VREvent_t));
                Stopwatch clock = Stopwatch.StartNew();
                long lastPress = -DoublePressMs, nextCapture = 0, nextDevices = 0, flashUntil = 0;
                bool screenShown = false;
                while (running)
                {
                    bool quit = false;
                    while (system.PollNextEvent(ref ev, size))
                    {
                        if (ev.eventType == (uint)EVREventType.VREvent_Quit) quit = true;
                        if (ev.eventType != (uint)EVREventType.VREvent_ButtonPress
                            || ev.data.controller.button != (uint)EVRButtonId.k_EButton_ApplicationMenu
                            || ev.trackedDeviceIndex != system.GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole.LeftHand))
                            continue;
                        long now = clock.ElapsedMilliseconds;
                        if (now - lastPress > DoublePressMs) { lastPress = now; continue; }
                        // The second press of a pair toggles the screen, and the next press starts a new pair.
                        lastPress = -DoublePressMs;
                        if (!ScreenEnabled) continue;
                        screenShown = !screenShown;
                        if (screenShown) nextCapture = 0;
                        else overlays.HideOverlay(screen);
                    }
                    if (quit) break;
                    library.Tick(ref ev, size);

                    long t = clock.ElapsedMilliseconds;
                    if (screenShown && !ScreenEnabled)
                    {
                        screenShown = false;
                        overlays.HideOverlay(screen);
                    }
                    // Five images a second; the first is uploaded before the overlay shows.
                    if (screenShown && t >= nextCapture)
                    {
                        Rectangle bounds = Screen.PrimaryScreen.Bounds;
                        if (capture == null || capture.Size != bounds.Size)
                        {
                            if (capture != null) capture.Dispose();
                            capture = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
                        }
                        using (Graphics g = Graphics.FromImage(capture)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                        Upload(screen, capture, true);
                        if (!overlays.IsOverlayVisible(screen)) overlays.ShowOverlay(screen);
                        nextCapture = t + 200;
                    }
                    string text = Interlocked.Exchange(ref flashText, null);
                    if (text != null)
                    {
                        using (Bitmap b = RenderFlash(text)) Upload(flash, b, false);
                        overlays.ShowOverlay(flash);
                        flashUntil = t + 3000;
                    }
                    else if (flashUntil != 0 && t >= flashUntil)
                    {
                        flashUntil = 0;
                        overlays.HideOverlay(flash);
                    }
                    // Every second, or ten times a second for the body page's live preview.
                    if (t >= nextDevices)
                    {
                        RefreshDevices(system);
                        nextDevices = t + (MonitorEnabled ? 100 : 1000);
                    }
                    Thread.Sleep(20);
                }
            }
            finally
            {
                joined = false;
                Devices = null;
                library.Reset();
                OpenVR.Shutdown();
                if (capture != null) capture.Dispose();
            }
        }

        private static HmdMatrix34_t Place(float x, float y, float z)
        {
            return new HmdMatrix34_t { m0 = 1f, m5 = 1f, m10 = 1f, m3 = x, m7 = y, m11 = z };
        }

        private static Bitmap RenderFlash(string text)
        {
            Bitmap b = new Bitmap(800, 140, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            using (Font font = new Font("Segoe UI Semibold", 24))
            using (GraphicsPath path = Theme.Round(new RectangleF(2f, 2f, 795f, 135f), 18f))
            using (SolidBrush fill = new SolidBrush(Theme.Alpha(Theme.NightTop, 235)))
            using (Pen border = new Pen(Theme.Maple, 3f))
            using (SolidBrush ink = new SolidBrush(Theme.Text))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                Theme.Smooth(g);
                g.Clear(Color.Transparent);
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                g.DrawString(text, font, ink, new RectangleF(20f, 10f, 760f, 120f), sf);
            }
            return b;
        }

        private static void RefreshDevices(CVRSystem system)
        {
            TrackedDevicePose_t[] poses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
            system.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, 0f, poses);
            uint left = system.GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole.LeftHand);
            uint right = system.GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole.RightHand);
            List<TrackedDevice> list = new List<TrackedDevice>();
            for (uint i = 0; i < OpenVR.k_unMaxTrackedDeviceCount; i++)
            {
                ETrackedDeviceClass cls = system.GetTrackedDeviceClass(i);
                if (cls == ETrackedDeviceClass.Invalid) continue;
                ETrackedPropertyError err = ETrackedPropertyError.TrackedProp_Success;
                float battery = system.GetFloatTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float, ref err);
                if (err != ETrackedPropertyError.TrackedProp_Success) battery = -1f;
                bool charging = system.GetBoolTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool, ref err);
                charging = charging && err == ETrackedPropertyError.TrackedProp_Success;
                // ALVR's body tracking adds its trackers through its own driver, alvr_server.
                bool isVirtual = cls == ETrackedDeviceClass.GenericTracker
                    && StringProperty(system, i, ETrackedDeviceProperty.Prop_TrackingSystemName_String) == "alvr_server";
                HmdMatrix34_t m = poses[i].mDeviceToAbsoluteTracking;
                list.Add(new TrackedDevice
                {
                    Serial = StringProperty(system, i, ETrackedDeviceProperty.Prop_SerialNumber_String),
                    Label = cls == ETrackedDeviceClass.HMD ? "Casque"
                        : cls == ETrackedDeviceClass.Controller ? (i == left ? "Manette gauche" : i == right ? "Manette droite" : "Manette")
                        : cls == ETrackedDeviceClass.GenericTracker ? (isVirtual ? "Tracker virtuel" : "Tracker")
                        : "Base",
                    Class = cls,
                    Connected = system.IsTrackedDeviceConnected(i),
                    IsVirtualTracker = isVirtual,
                    Battery = battery,
                    Charging = charging,
                    Tracked = poses[i].bPoseIsValid,
                    X = m.m3,
                    Y = m.m7,
                    Z = m.m11,
                });
            }
            Devices = list;
        }

        private static string StringProperty(CVRSystem system, uint index, ETrackedDeviceProperty prop)
        {
            ETrackedPropertyError err = ETrackedPropertyError.TrackedProp_Success;
            StringBuilder sb = new StringBuilder(256);
            system.GetStringTrackedDeviceProperty(index, prop, sb, (uint)sb.Capacity, ref err);
            return err == ETrackedPropertyError.TrackedProp_Success ? sb.ToString() : "";
        }
    }

    /// <summary>
    /// One tracked device as the viewer last saw it. Label is French, shown through Lang.T.
    /// </summary>
    internal class TrackedDevice
    {
        public string Serial, Label;
        public ETrackedDeviceClass Class;
        public bool Connected, IsVirtualTracker, Charging;
        /// <summary>
        /// From 0 to 1; negative when the device reports none.
        /// </summary>
        public float Battery;
        /// <summary>
        /// Whether SteamVR tracks it now; X, Y, Z is its position in metres (y up, -z ahead).
        /// </summary>
        public bool Tracked;
        public float X, Y, Z;
    }
}

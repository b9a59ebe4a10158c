/*
 * Stand-in for SteamVR's OpenVR client API (the C# wrapper's OpenVR class and its types) and the
 * runtime behind it: only the types and members SunQuest calls, with the wrapper's names. Init
 * succeeds only while a process named "vrserver" runs. Everything else lives in plain files under
 * $SUNQUEST_STANDIN/openvr/:
 *   apps      installed applications (CVRApplications.cs), devices  tracked devices (CVRSystem.cs),
 *   events    input events a person appends, one a line, read from where the file ended at Init:
 *               mouse <overlay key> move|click <x> <y>   pointer on an overlay, pixels, y from the top
 *               scroll <overlay key> <dy>                discrete scroll (negative: down)
 *               button left|right menu                   menu button of that hand's controller
 *               dashboard <overlay key>                  opens the dashboard on that page
 *               dashboard                                closes the dashboard
 *   shown     the keys of the visible overlays, one a line (written on each change),
 *   <key>.png the last image uploaded to each overlay (CVROverlay.cs), scene  "pid|app key" of
 *             the last application launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Valve.VR
{
    public enum EVRInitError { None = 0, Init_NoServerForBackgroundApp = 121 }
    public enum EVRApplicationType { VRApplication_Overlay = 2 }
    public enum ETrackedDeviceClass { Invalid = 0, HMD = 1, Controller = 2, GenericTracker = 3, TrackingReference = 4 }
    public enum ETrackedControllerRole { Invalid = 0, LeftHand = 1, RightHand = 2 }
    public enum ETrackingUniverseOrigin { TrackingUniverseStanding = 1 }
    public enum ETrackedDeviceProperty
    {
        Prop_TrackingSystemName_String = 1000, Prop_SerialNumber_String = 1002,
        Prop_DeviceIsCharging_Bool = 1011, Prop_DeviceBatteryPercentage_Float = 1012
    }
    public enum ETrackedPropertyError { TrackedProp_Success = 0, TrackedProp_UnknownProperty = 4, TrackedProp_InvalidDevice = 5 }
    public enum EVROverlayError { None = 0, UnknownOverlay = 10, InvalidHandle = 11, KeyInUse = 17 }
    public enum EVRApplicationError { None = 0, InvalidIndex = 103, UnknownApplication = 104, LaunchFailed = 109, UnknownProperty = 202 }
    public enum VROverlayInputMethod { None = 0, Mouse = 1 }
    public enum VROverlayFlags { SendVRDiscreteScrollEvents = 6 }
    public enum EVREventType
    {
        VREvent_None = 0, VREvent_ButtonPress = 200, VREvent_MouseMove = 300, VREvent_MouseButtonDown = 301,
        VREvent_ScrollDiscrete = 305, VREvent_Quit = 700
    }
    public enum EVRMouseButton { Left = 1 }
    public enum EVRButtonId { k_EButton_ApplicationMenu = 1 }
    public enum EVRApplicationProperty
    {
        Name_String = 0, ImagePath_String = 52, IsDashboardOverlay_Bool = 60, IsTemplate_Bool = 61,
        IsInstanced_Bool = 62, IsInternal_Bool = 63, IsHidden_Bool = 65, LastLaunchTime_Uint64 = 70
    }

    public struct VREvent_Mouse_t { public float x, y; public uint button; }
    public struct VREvent_Scroll_t { public float xdelta, ydelta; }
    public struct VREvent_Controller_t { public uint button; }
    public struct VREvent_Data_t { public VREvent_Mouse_t mouse; public VREvent_Scroll_t scroll; public VREvent_Controller_t controller; }
    public struct VREvent_t { public uint eventType; public uint trackedDeviceIndex; public VREvent_Data_t data; }
    public struct HmdMatrix34_t { public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11; }
    public struct TrackedDevicePose_t { public HmdMatrix34_t mDeviceToAbsoluteTracking; public bool bPoseIsValid, bDeviceIsConnected; }

    public class OpenVR
    {
        public const uint k_unMaxTrackedDeviceCount = 64;
        public const uint k_unTrackedDeviceIndex_Hmd = 0;
        public const uint k_unTrackedDeviceIndexInvalid = 0xFFFFFFFF;

        public static CVRSystem System { get; private set; }
        public static CVROverlay Overlay { get; private set; }
        public static CVRApplications Applications { get; private set; }

        /// <summary>The state folder, $SUNQUEST_STANDIN/openvr.</summary>
        internal static string Dir;
        private static long eventsRead;
        private static string partialLine = "";

        public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType)
        {
            if (!ServerRunning())
            {
                peError = EVRInitError.Init_NoServerForBackgroundApp;
                return null;
            }
            Dir = Path.Combine(Environment.GetEnvironmentVariable("SUNQUEST_STANDIN") ?? "state", "openvr");
            Directory.CreateDirectory(Dir);
            // Events appended before the application joined are not delivered.
            FileInfo events = new FileInfo(Path.Combine(Dir, "events"));
            eventsRead = events.Exists ? events.Length : 0;
            partialLine = "";
            System = new CVRSystem();
            Overlay = new CVROverlay();
            Applications = new CVRApplications();
            Overlay.WriteShown();
            peError = EVRInitError.None;
            return System;
        }

        public static void Shutdown()
        {
            // Overlays belong to the connection: they go with it.
            if (Overlay != null) { Overlay.Clear(); Overlay.WriteShown(); }
            System = null;
            Overlay = null;
            Applications = null;
        }

        internal static bool ServerRunning()
        {
            Process[] found = Process.GetProcessesByName("vrserver");
            foreach (Process p in found) p.Dispose();
            return found.Length > 0;
        }

        /// <summary>The non-empty lines of a state file split on '|', lines starting with # skipped.</summary>
        internal static List<string[]> Table(string name)
        {
            List<string[]> rows = new List<string[]>();
            string path = Path.Combine(Dir, name);
            if (!File.Exists(path)) return rows;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                if (line.Trim() != "" && !line.StartsWith("#")) rows.Add(line.Split('|'));
            return rows;
        }

        /// <summary>Reads the lines appended to the events file since the last call and queues them.</summary>
        internal static void PumpEvents()
        {
            string path = Path.Combine(Dir, "events");
            if (!File.Exists(path)) return;
            string added;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length <= eventsRead) return;
                fs.Position = eventsRead;
                byte[] bytes = new byte[fs.Length - eventsRead];
                int n = fs.Read(bytes, 0, bytes.Length);
                eventsRead += n;
                added = partialLine + Encoding.UTF8.GetString(bytes, 0, n);
            }
            // A line still being written waits for its end of line.
            int end = added.LastIndexOf('\n');
            partialLine = added.Substring(end + 1);
            if (end < 0) return;
            foreach (string line in added.Substring(0, end).Split('\n'))
            {
                string[] w = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                VREvent_t ev = new VREvent_t();
                if (w[0] == "dashboard")
                    Overlay.SetDashboard(w.Length > 1 ? w[1] : null);
                else if (w[0] == "mouse" && w.Length == 5)
                {
                    ev.eventType = (uint)(w[2] == "click" ? EVREventType.VREvent_MouseButtonDown : EVREventType.VREvent_MouseMove);
                    ev.data.mouse.x = float.Parse(w[3], CultureInfo.InvariantCulture);
                    ev.data.mouse.y = float.Parse(w[4], CultureInfo.InvariantCulture);
                    ev.data.mouse.button = (uint)EVRMouseButton.Left;
                    Overlay.Queue(w[1], ev);
                }
                else if (w[0] == "scroll" && w.Length == 3)
                {
                    ev.eventType = (uint)EVREventType.VREvent_ScrollDiscrete;
                    ev.data.scroll.ydelta = float.Parse(w[2], CultureInfo.InvariantCulture);
                    Overlay.Queue(w[1], ev);
                }
                else if (w[0] == "button" && w.Length == 3 && w[2] == "menu")
                {
                    ev.eventType = (uint)EVREventType.VREvent_ButtonPress;
                    ev.trackedDeviceIndex = System.GetTrackedDeviceIndexForControllerRole(
                        w[1] == "left" ? ETrackedControllerRole.LeftHand : ETrackedControllerRole.RightHand);
                    ev.data.controller.button = (uint)EVRButtonId.k_EButton_ApplicationMenu;
                    if (ev.trackedDeviceIndex != k_unTrackedDeviceIndexInvalid) System.Events.Enqueue(ev);
                }
            }
        }
    }
}

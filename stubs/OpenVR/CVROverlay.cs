/*
 * Stand-in for OpenVR's IVROverlay (CVROverlay): the overlays of the connection, by handle. Each
 * SetOverlayRaw writes the overlay's image (RGBA) as $SUNQUEST_STANDIN/openvr/<key>.png (a
 * dashboard overlay's thumbnail as <key>.thumbnail.png), and each change of visibility rewrites
 * the "shown" file with the keys of the visible overlays. The dashboard shows one dashboard
 * overlay at a time: ShowDashboard(key) or an events line "dashboard <key>" opens it on that page,
 * "dashboard" alone closes it, and so does a launch. Mouse events reach an overlay only while it
 * is visible; their y, given from the top of the image, is turned into OpenVR's y from the bottom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Valve.VR
{
    public class CVROverlay
    {
        private class Entry
        {
            public string Key;
            public bool Dashboard, Visible;
            public uint Height;
            public readonly Queue<VREvent_t> Events = new Queue<VREvent_t>();
        }

        private readonly Dictionary<ulong, Entry> overlays = new Dictionary<ulong, Entry>();
        private ulong nextHandle = 1;

        private EVROverlayError Add(string key, bool dashboard, ref ulong handle)
        {
            if (Find(key) != null) return EVROverlayError.KeyInUse;
            handle = nextHandle++;
            overlays[handle] = new Entry { Key = key, Dashboard = dashboard };
            return EVROverlayError.None;
        }

        private Entry Find(string key)
        {
            foreach (Entry e in overlays.Values)
                if (e.Key == key) return e;
            return null;
        }

        public EVROverlayError CreateDashboardOverlay(string pchOverlayKey, string pchOverlayFriendlyName, ref ulong pMainHandle, ref ulong pThumbnailHandle)
        {
            EVROverlayError err = Add(pchOverlayKey, true, ref pMainHandle);
            return err != EVROverlayError.None ? err : Add(pchOverlayKey + ".thumbnail", false, ref pThumbnailHandle);
        }

        public EVROverlayError CreateOverlay(string pchOverlayKey, string pchOverlayName, ref ulong pOverlayHandle)
        {
            return Add(pchOverlayKey, false, ref pOverlayHandle);
        }

        // Size, input method, flags and placement change nothing that can be seen here.
        public EVROverlayError SetOverlayWidthInMeters(ulong ulOverlayHandle, float fWidthInMeters) { return Check(ulOverlayHandle); }
        public EVROverlayError SetOverlayInputMethod(ulong ulOverlayHandle, VROverlayInputMethod eInputMethod) { return Check(ulOverlayHandle); }
        public EVROverlayError SetOverlayFlag(ulong ulOverlayHandle, VROverlayFlags eOverlayFlag, bool bEnabled) { return Check(ulOverlayHandle); }
        public EVROverlayError SetOverlayTransformTrackedDeviceRelative(ulong ulOverlayHandle, uint unTrackedDevice, ref HmdMatrix34_t pmatTrackedDeviceToOverlayTransform) { return Check(ulOverlayHandle); }

        private EVROverlayError Check(ulong handle)
        {
            return overlays.ContainsKey(handle) ? EVROverlayError.None : EVROverlayError.InvalidHandle;
        }

        public EVROverlayError ShowOverlay(ulong ulOverlayHandle) { return SetVisible(ulOverlayHandle, true); }
        public EVROverlayError HideOverlay(ulong ulOverlayHandle) { return SetVisible(ulOverlayHandle, false); }

        private EVROverlayError SetVisible(ulong handle, bool visible)
        {
            Entry e;
            if (!overlays.TryGetValue(handle, out e)) return EVROverlayError.InvalidHandle;
            e.Visible = visible;
            WriteShown();
            return EVROverlayError.None;
        }

        public bool IsOverlayVisible(ulong ulOverlayHandle)
        {
            Entry e;
            return overlays.TryGetValue(ulOverlayHandle, out e) && e.Visible;
        }

        public void ShowDashboard(string pchOverlayToShow) { SetDashboard(pchOverlayToShow); }

        /// <summary>Opens the dashboard on that overlay's page, or closes it with null.</summary>
        internal void SetDashboard(string key)
        {
            foreach (Entry e in overlays.Values)
                if (e.Dashboard) e.Visible = e.Key == key;
            WriteShown();
        }

        public bool PollNextOverlayEvent(ulong ulOverlayHandle, ref VREvent_t pEvent, uint uncbVREvent)
        {
            OpenVR.PumpEvents();
            Entry e;
            if (!overlays.TryGetValue(ulOverlayHandle, out e) || e.Events.Count == 0) return false;
            pEvent = e.Events.Dequeue();
            return true;
        }

        internal void Queue(string key, VREvent_t ev)
        {
            Entry e = Find(key);
            if (e == null || !e.Visible) return;
            if (ev.eventType != (uint)EVREventType.VREvent_ScrollDiscrete) ev.data.mouse.y = e.Height - ev.data.mouse.y;
            e.Events.Enqueue(ev);
        }

        public EVROverlayError SetOverlayRaw(ulong ulOverlayHandle, IntPtr pvBuffer, uint unWidth, uint unHeight, uint unBytesPerPixel)
        {
            Entry e;
            if (!overlays.TryGetValue(ulOverlayHandle, out e)) return EVROverlayError.InvalidHandle;
            e.Height = unHeight;
            byte[] px = new byte[unWidth * unHeight * 4];
            Marshal.Copy(pvBuffer, px, 0, px.Length);
            // RGBA in, GDI+'s BGRA out.
            for (int i = 0; i < px.Length; i += 4) { byte r = px[i]; px[i] = px[i + 2]; px[i + 2] = r; }
            string png = Path.Combine(OpenVR.Dir, e.Key + ".png"), tmp = png + ".tmp";
            using (Bitmap bmp = new Bitmap((int)unWidth, (int)unHeight, PixelFormat.Format32bppArgb))
            {
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < bmp.Height; y++)
                    Marshal.Copy(px, y * bmp.Width * 4, data.Scan0 + y * data.Stride, bmp.Width * 4);
                bmp.UnlockBits(data);
                bmp.Save(tmp, ImageFormat.Png);
            }
            // Replaced whole, so a reader never sees half an image.
            if (File.Exists(png)) File.Replace(tmp, png, null); else File.Move(tmp, png);
            return EVROverlayError.None;
        }

        internal void Clear() { overlays.Clear(); }

        internal void WriteShown()
        {
            List<string> keys = new List<string>();
            foreach (Entry e in overlays.Values)
                if (e.Visible) keys.Add(e.Key);
            File.WriteAllLines(Path.Combine(OpenVR.Dir, "shown"), keys);
        }
    }
}

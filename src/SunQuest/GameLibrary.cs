/*
 * Builds a dashboard overlay page that lists the installed OpenVR applications as a paged grid of
 * art tiles, and launches or closes games from it. Create registers the overlay and uploads a
 * thumbnail once. The host then calls Tick repeatedly: it reloads the list when the page opens,
 * polls mouse and scroll events, routes them through HitTest to Click, Turn, Launch or
 * CloseRunningGame, and re-renders only when dirty is set. Render and HitTest share the layout
 * constants, pageIndex, hover, games and runningPid, so the drawn layout and the hit areas always
 * agree. Reset zeroes the handles, and Create needs that before it will register again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Valve.VR;

namespace SunQuest
{
    // The library tile of the showcase menu: a dashboard page with a paged grid of the
    // user's installed SteamVR games. Scrolling turns the page; clicking a tile launches
    // the game through OpenVR.Applications.
    internal class GameLibrary
    {
        /// <summary>
        /// Used both to create the dashboard overlay and to ask ShowDashboard to open this page.
        /// </summary>
        private const string Key = "sunquest.library";
        private const int W = 1600;
        /// <summary>
        /// Canvas size in overlay pixels; H also flips the mouse y in Tick, because HitTest and
        /// Render use y growing downward.
        /// </summary>
        private const int H = 1000;
        private const int Columns = 4;
        private const int Rows = 3;
        /// <summary>
        /// Twelve tiles per page, so page p shows games[12p] through games[12p + 11].
        /// </summary>
        private const int PerPage = Columns * Rows;
        private const int TileW = 344;
        private const int ArtH = 161;
        /// <summary>
        /// The top 161 pixels of a tile hold the art and the remaining 46 hold the name line.
        /// </summary>
        private const int TileH = 207;
        private const int Gap = 26;
        /// <summary>
        /// Rows start at y = 150 + row * 233, so rows begin at 150, 383 and 616, and the last row
        /// ends at 823, above the page buttons at 884.
        /// </summary>
        private const int GridTop = 150;
        private readonly DesktopViewer viewer;
        private readonly Action<string> log;
        /// <summary>
        /// Zero means not created; Tick and Create both test this handle.
        /// </summary>
        private ulong overlay;
        private ulong thumbnail;
        private List<Game> games = new List<Game>();
        /// <summary>
        /// MinValue makes the first time the page becomes visible always trigger a Load.
        /// </summary>
        private DateTime loaded = DateTime.MinValue;
        private int pageIndex;
        /// <summary>
        /// Holds HitTest codes, so -1 means nothing is hovered and negative values highlight
        /// buttons.
        /// </summary>
        private int hover = -1;
        /// <summary>
        /// Set by any state change, and cleared when Tick renders and uploads, so frames are
        /// redrawn only when something changed.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Previous visibility, so that Tick can act on the hidden-to-visible transition only.
        /// </summary>
        private bool wasVisible;
        /// <summary>
        /// Created once in Render and reused for every frame.
        /// </summary>
        private Bitmap canvas;
        /// <summary>
        /// Zero means no game is running, which hides the close button and disables its hit area.
        /// </summary>
        private uint runningPid;
        private string runningName = "";
        /// <summary>
        /// Volatile so that a request set on another thread is seen by Tick, which clears it,
        /// reloads the list and opens this page.
        /// </summary>
        public volatile bool OpenRequested;

        private class Game
        {
            /// <summary>
            /// The OpenVR application key: used to launch the game and to match cached art across
            /// reloads.
            /// </summary>
            public string Key;
            public string Name;
            /// <summary>
            /// Sort key in Load, with the most recent launch first.
            /// </summary>
            public ulong LastLaunch;
            /// <summary>
            /// May be null when no artwork file could be read; Render then draws a gradient with
            /// the name.
            /// </summary>
            public Bitmap Art;
        }

        public GameLibrary(DesktopViewer viewer, Action<string> log)
        {
            this.viewer = viewer;
            this.log = log;
        }

        public void Create()
        {
            CVROverlay overlays = OpenVR.Overlay;
            // Returns early if the overlay already exists, so a repeated Create does nothing.
            if (overlays == null || overlay != 0) return;
            if (overlays.CreateDashboardOverlay(Key, Lang.T("Jeux"), ref overlay, ref thumbnail) != EVROverlayError.None)
            {
                // The handle is set back to zero on failure, so Tick returns false and a later
                // Create can try again.
                overlay = 0;
                return;
            }
            // Only the width is set; OpenVR derives the height from the texture aspect, 1600 by
            // 1000 here.
            overlays.SetOverlayWidthInMeters(overlay, 2.5f);
            // Mouse input makes the laser pointer arrive as mouse events in overlay pixel
            // coordinates, which Tick converts.
            overlays.SetOverlayInputMethod(overlay, VROverlayInputMethod.Mouse);
            // Needed for the VREvent_ScrollDiscrete events that Tick turns into page turns.
            overlays.SetOverlayFlag(overlay, VROverlayFlags.SendVRDiscreteScrollEvents, true);
            // One valid frame up front (a sun), so the dashboard tile never shows an empty hole.
            using (Bitmap t = new Bitmap(96, 96))
            {
                using (Graphics tg = Graphics.FromImage(t))
                {
                    Theme.Smooth(tg);
                    tg.Clear(Theme.NightTop);
                    SpaceArt.Sun(tg, new PointF(48, 48), 22f);
                }
                // The thumbnail is uploaded only here; Render never redraws it.
                viewer.Upload(thumbnail, t, false);
            }
            // Forces a full render on the first visible Tick.
            dirty = true;
        }

        public void Reset()
        {
            // Forgets the handles without destroying anything, so the next Create can register
            // again.
            overlay = thumbnail = 0;
            wasVisible = false;
        }

        // Games the browser hides on purpose (tools, runtimes, the streaming overlay…).
        private static readonly string[] HiddenPrefixes = { "openvr.tool.", "openvr.component.", "system.", "steam.overlay.", "sunquest", "lunaquest", "valve.steamvr" };

        // Pump the library's own events; returns false once its overlay is gone.
        public bool Tick(ref VREvent_t ev, uint size)
        {
            CVROverlay overlays = OpenVR.Overlay;
            if (overlay == 0 || overlays == null) return false;
            // Loads before ShowDashboard, so the page opens with a fresh list even when it was
            // already visible.
            if (OpenRequested)
            {
                OpenRequested = false;
                Load();
                overlays.ShowDashboard(Key);
            }
            bool visible = overlays.IsOverlayVisible(overlay);
            if (visible && !wasVisible)
            {
                // Reloads at most every 30 seconds on reopening; the first opening always loads
                // because loaded starts at MinValue.
                if ((DateTime.UtcNow - loaded).TotalSeconds > 30) Load();
                // The running game is looked up each time the page opens, so the close button
                // matches what is running now.
                RefreshRunning();
                dirty = true;
            }
            wasVisible = visible;
            // While hidden, nothing is polled or drawn.
            if (!visible) return false;
            while (overlays.PollNextOverlayEvent(overlay, ref ev, size))
            {
                EVREventType et = (EVREventType)ev.eventType;
                if (et == EVREventType.VREvent_MouseMove || et == EVREventType.VREvent_MouseButtonDown)
                {
                    // Example: a pointer at mouse y 1000 becomes canvas y 0, the top edge. Hover
                    // is computed on button down too, so a click with no earlier move still
                    // targets the right tile.
                    int h = HitTest(ev.data.mouse.x, H - ev.data.mouse.y);
                    if (h != hover) { hover = h; dirty = true; }
                    if (et == EVREventType.VREvent_MouseButtonDown && ev.data.mouse.button == (uint)EVRMouseButton.Left)
                        Click(h);
                }
                // A negative ydelta (scrolling down) moves to the next page.
                if (et == EVREventType.VREvent_ScrollDiscrete && ev.data.scroll.ydelta != 0)
                    Turn(ev.data.scroll.ydelta < 0 ? 1 : -1);
            }
            if (dirty)
            {
                dirty = false;
                Render();
                viewer.Upload(overlay, canvas, false);
            }
            return true;
        }

        private int PageCount
        {
            // Rounds up, and is never below one: 13 games give (13 + 11) / 12 = 2 pages, and 0
            // games give 1, so pageIndex clamps to 0.
            get { return Math.Max(1, (games.Count + PerPage - 1) / PerPage); }
        }

        private void Turn(int delta)
        {
            // Clamped to the valid pages, so turning past either end does nothing and leaves dirty
            // unchanged.
            int p = Math.Max(0, Math.Min(PageCount - 1, pageIndex + delta));
            if (p != pageIndex) { pageIndex = p; dirty = true; }
        }

        private void Click(int hit)
        {
            if (hit == -2) { Turn(-1); return; }
            if (hit == -3) { Turn(1); return; }
            if (hit == -4) { CloseRunningGame(); return; }
            // The tile slot becomes an index into the list: page 1, slot 3 gives 15. The bound
            // check skips empty slots on a partial last page.
            if (hit >= 0 && pageIndex * PerPage + hit < games.Count) Launch(games[pageIndex * PerPage + hit]);
        }

        /// <summary>
        /// Only reachable while runningPid is nonzero, because HitTest and Render both test it.
        /// </summary>
        private static readonly Rectangle CloseRect = new Rectangle(1080, 40, 470, 70);

        private void Launch(Game game)
        {
            EVRApplicationError err = OpenVR.Applications.LaunchApplication(game.Key);
            if (err == EVRApplicationError.None)
            {
                log("Bibliothèque : lancement de " + game.Name + ".");
                viewer.Flash(Lang.T("Lancement de ") + game.Name + "…");
                // Only the name is recorded here; runningPid is filled in later by RefreshRunning,
                // so the close button appears once the page is reopened.
                runningName = game.Name;
            }
            else
            {
                log("Bibliothèque : impossible de lancer " + game.Name + " (" + err + ").");
                viewer.Flash(Lang.T("Impossible de lancer ") + game.Name);
            }
            dirty = true;
        }

        // The scene process of whatever game SteamVR currently runs, resolved to its app
        // name, and falls back to the process name.
        private void RefreshRunning()
        {
            // Cleared first, so a throwing call leaves zero, which means no game.
            runningPid = 0;
            try { runningPid = OpenVR.Applications.GetCurrentSceneProcessId(); }
            catch { }
            if (runningPid == 0) { runningName = ""; return; }
            StringBuilder key = new StringBuilder(256);
            // Property returns an empty string on any error, which keeps the earlier name.
            if (OpenVR.Applications.GetApplicationKeyByProcessId(runningPid, key, (uint)key.Capacity) == EVRApplicationError.None)
            {
                string name = Property(key.ToString(), EVRApplicationProperty.Name_String);
                if (name != "") runningName = name;
            }
            if (runningName == "")
            {
                // Falls back to the process name; failures, such as a process that has already
                // exited, are swallowed.
                try { using (Process p = Process.GetProcessById((int)runningPid)) runningName = p.ProcessName; }
                catch { }
            }
        }

        // Graceful close first (the game gets its save-on-quit), kill as a last resort.
        private void CloseRunningGame()
        {
            // Looks up the process again just before closing, so the pid is current and not the
            // one seen when the page opened.
            RefreshRunning();
            if (runningPid == 0) return;
            try
            {
                using (Process p = Process.GetProcessById((int)runningPid))
                {
                    // Asks the game to close its main window, then waits up to 4 seconds before
                    // killing the process.
                    p.CloseMainWindow();
                    if (!p.WaitForExit(4000)) p.Kill();
                }
                log("Bibliothèque : " + runningName + " fermé.");
                viewer.Flash(runningName + Lang.T(" fermé"));
            }
            catch (Exception ex) { log("Bibliothèque : impossible de fermer le jeu (" + ex.Message + ")."); }
            // Cleared whether or not the close succeeded, so the button disappears either way.
            runningPid = 0;
            runningName = "";
            dirty = true;
        }

        private void Load()
        {
            CVRApplications apps = OpenVR.Applications;
            if (apps == null) return;
            List<Game> found = new List<Game>();
            EVRApplicationError err = EVRApplicationError.None;
            // Walks every registered application by index; the key buffer is cleared on each pass
            // because it is reused.
            uint total = apps.GetApplicationCount();
            StringBuilder key = new StringBuilder(512);
            for (uint i = 0; i < total; i++)
            {
                key.Clear();
                if (apps.GetApplicationKeyByIndex(i, key, (uint)key.Capacity) != EVRApplicationError.None) continue;
                string k = key.ToString();
                bool hidden = k == "steam.app.250820"; // Steam itself
                foreach (string prefix in HiddenPrefixes)
                    if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) hidden = true;
                if (hidden) continue;
                // The same err variable is reused; these four checks act only on the returned
                // bool.
                if (apps.GetApplicationPropertyBool(k, EVRApplicationProperty.IsDashboardOverlay_Bool, ref err)) continue;
                if (apps.GetApplicationPropertyBool(k, EVRApplicationProperty.IsInternal_Bool, ref err)) continue;
                if (apps.GetApplicationPropertyBool(k, EVRApplicationProperty.IsHidden_Bool, ref err)) continue;
                if (apps.GetApplicationPropertyBool(k, EVRApplicationProperty.IsTemplate_Bool, ref err)) continue;
                string name = Property(k, EVRApplicationProperty.Name_String);
                // Applications without a readable name are never listed.
                if (name == "") continue;
                // Reuses art from the previous list, so the 30-second reloads do not read image
                // files again; apps that are gone drop out because games is replaced as a whole.
                Game cached = games.Find(g => g.Key == k);
                found.Add(new Game
                {
                    Key = k,
                    Name = name,
                    LastLaunch = apps.GetApplicationPropertyUint64(k, EVRApplicationProperty.LastLaunchTime_Uint64, ref err),
                    Art = cached != null ? cached.Art : LoadArt(k)
                });
            }
            // Newest LastLaunch first; ties, such as games never launched, fall back to a
            // case-insensitive name order.
            found.Sort((a, b) => a.LastLaunch != b.LastLaunch
                ? b.LastLaunch.CompareTo(a.LastLaunch)
                : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            games = found;
            loaded = DateTime.UtcNow;
            // Keeps the page in range if the list shrank: with pageIndex 2 and now 15 games,
            // PageCount is 2, so pageIndex becomes 1.
            pageIndex = Math.Min(pageIndex, PageCount - 1);
            dirty = true;
        }

        private static string Property(string key, EVRApplicationProperty prop)
        {
            EVRApplicationError err = EVRApplicationError.None;
            StringBuilder sb = new StringBuilder(1024);
            OpenVR.Applications.GetApplicationPropertyString(key, prop, sb, (uint)sb.Capacity, ref err);
            // Any error gives an empty string, which callers treat as a missing value.
            return err == EVRApplicationError.None ? sb.ToString() : "";
        }

        // The game's own artwork: SteamVR's image path first, then Steam's library cache.
        private static Bitmap LoadArt(string key)
        {
            List<string> candidates = new List<string>();
            string imagePath = Property(key, EVRApplicationProperty.ImagePath_String);
            if (imagePath.StartsWith("file:///")) imagePath = Uri.UnescapeDataString(imagePath.Substring(8));
            if (imagePath != "") candidates.Add(imagePath.Replace('/', '\\'));
            // Steam apps get two more candidates from Steam's library cache, tried after the
            // SteamVR image path.
            if (key.StartsWith("steam.app."))
            {
                string appId = key.Substring("steam.app.".Length);
                string cache = Path.Combine(SteamPath(), "appcache\\librarycache");
                candidates.Add(Path.Combine(cache, appId + "_header.jpg"));
                try
                {
                    string dir = Path.Combine(cache, appId);
                    // Any header.jpg under the app's cache folder is accepted, at any depth;
                    // errors while listing are ignored.
                    if (Directory.Exists(dir))
                        foreach (string f in Directory.GetFiles(dir, "header.jpg", SearchOption.AllDirectories))
                            candidates.Add(f);
                }
                catch { }
            }
            // The first candidate that exists and decodes wins; a failing file is skipped, and
            // null means none worked.
            foreach (string path in candidates)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    // Read it all first so the image never holds the file open.
                    using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(path)))
                    using (Image src = Image.FromStream(ms))
                    {
                        // Cover-crop the art onto a fresh bitmap of the tile's art area.
                        Bitmap fit = new Bitmap(TileW, ArtH, PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(fit))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            // Cover scaling fills the whole 344 by 161 area: a 460 by 215 image
                            // scales by max(0.748, 0.749) to about 344.5 by 161, and the overflow
                            // is cropped evenly around the center.
                            float scale = Math.Max(TileW / (float)src.Width, ArtH / (float)src.Height);
                            float dw = src.Width * scale, dh = src.Height * scale;
                            g.DrawImage(src, (TileW - dw) / 2, (ArtH - dh) / 2, dw, dh);
                        }
                        return fit;
                    }
                }
                catch { }
            }
            return null;
        }

        internal static string SteamPath()
        {
            string p = null;
            // The per-user SteamPath registry value comes first; a read failure falls through to
            // the default folder.
            try { p = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string; }
            catch { }
            if (string.IsNullOrEmpty(p))
                p = Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Steam");
            return p.Replace('/', '\\');
        }

        // Back and forward buttons centered under the grid.
        private static readonly Rectangle PrevRect = new Rectangle(500, 884, 180, 64);
        /// <summary>
        /// Previous spans x 500 to 680 and next spans 920 to 1100; the page label is drawn centered
        /// in the 690 to 910 gap between them.
        /// </summary>
        private static readonly Rectangle NextRect = new Rectangle(920, 884, 180, 64);
        private static int GridLeft
        {
            // Centers the grid: (1600 - 4 * 344 - 3 * 26) / 2 = 73.
            get { return (W - Columns * TileW - (Columns - 1) * Gap) / 2; }
        }
        private static Rectangle TileRect(int i)
        {
            // Row-major order: slot 5 is column 1, row 1, at x 73 + 370 = 443 and y 150 + 233 =
            // 383.
            int col = i % Columns;
            int row = i / Columns;
            return new Rectangle(GridLeft + col * (TileW + Gap), GridTop + row * (TileH + Gap), TileW, TileH);
        }

        // Tile index on the page, -2 = previous, -3 = next, -4 = close, -1 = nothing; overlay coords.
        private int HitTest(float x, float y)
        {
            Point p = new Point((int)x, (int)y);
            // Buttons are tested before tiles; every slot is tested even when the page has fewer
            // games, and Click filters those.
            if (PrevRect.Contains(p)) return -2;
            if (NextRect.Contains(p)) return -3;
            if (runningPid != 0 && CloseRect.Contains(p)) return -4;
            for (int i = 0; i < PerPage; i++)
                if (TileRect(i).Contains(p)) return i;
            return -1;
        }

        private void Render()
        {
            // Every frame starts with a full-canvas gradient, so nothing from the previous frame
            // survives.
            if (canvas == null) canvas = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(canvas))
            using (Font sunFont = new Font("Impact", 44))
            using (Font cardFont = new Font("Segoe UI Semibold", 22))
            using (Font small = new Font("Segoe UI Semibold", 17))
            using (Font body = new Font("Segoe UI", 16))
            {
                Theme.Smooth(g);
                Rectangle all = new Rectangle(0, 0, W, H);
                using (LinearGradientBrush bg = new LinearGradientBrush(all, Theme.NightTop, Theme.NightBottom, 80f))
                    g.FillRectangle(bg, all);
                Theme.Glow(g, new RectangleF(-300f, 580f, 900f, 640f), Theme.Alpha(Theme.Maple, 40));

                SpaceArt.Sun(g, new PointF(86f, 76f), 30f);
                using (SolidBrush b = new SolidBrush(Theme.Text)) g.DrawString("SUN", sunFont, b, 140f, 40f);
                // Subtracting 14 closes the gap that MeasureString leaves, so QUEST sits right
                // against SUN.
                float pw = g.MeasureString("SUN", sunFont).Width - 14f;
                using (SolidBrush b = new SolidBrush(Theme.Maple)) g.DrawString("QUEST", sunFont, b, 140f + pw, 40f);
                using (SolidBrush b = new SolidBrush(Theme.Soft))
                    g.DrawString(Lang.T("Tes jeux VR · ") + games.Count, cardFont, b, 146f, 96f);
                if (runningPid != 0)
                    DrawButton(g, CloseRect, Lang.T("Fermer ") + Ellipsis(g, runningName, body, 300f), body, hover == -4, true);

                int first = pageIndex * PerPage;
                if (games.Count == 0)
                {
                    using (SolidBrush b = new SolidBrush(Theme.Soft))
                        g.DrawString(Lang.T("Aucun jeu VR trouvé. Installe un jeu SteamVR, il apparaîtra ici."), cardFont, b, GridLeft, 190f);
                }

                // Stops at the end of the list, so the last page can be partly empty.
                for (int i = 0; i < PerPage && first + i < games.Count; i++)
                {
                    Game gm = games[first + i];
                    Rectangle r = TileRect(i);
                    bool hot = hover == i;
                    if (hot) Theme.Glow(g, new RectangleF(r.X - 40, r.Y - 40, r.Width + 80, r.Height + 80), Theme.Alpha(Theme.Maple, 90));
                    using (SolidBrush tile = new SolidBrush(Theme.CardFill)) g.FillRectangle(tile, r);
                    Rectangle art = new Rectangle(r.X, r.Y, TileW, ArtH);
                    // Tiles without art show a gradient with the centered name instead.
                    if (gm.Art != null)
                    {
                        g.DrawImage(gm.Art, art);
                    }
                    else
                    {
                        using (LinearGradientBrush fb = new LinearGradientBrush(art, Theme.MapleDark, Theme.AccentDark, 30f)) g.FillRectangle(fb, art);
                        using (SolidBrush tb = new SolidBrush(Theme.OnAccent))
                        using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString(gm.Name, cardFont, tb, art, sf);
                    }
                    using (SolidBrush tb = new SolidBrush(hot ? Theme.Text : Theme.Soft))
                        g.DrawString(Ellipsis(g, gm.Name, small, TileW - 20), small, tb, r.X + 10, r.Y + ArtH + 8);
                    using (Pen pen = new Pen(hot ? Theme.Maple : Theme.CardBorder, hot ? 4f : 1.5f))
                        g.DrawRectangle(pen, r);
                }

                // The page controls appear only with more than one page; at either end the
                // matching button is drawn disabled.
                if (PageCount > 1)
                {
                    DrawButton(g, PrevRect, Lang.T("‹  Préc."), body, hover == -2, false, pageIndex > 0);
                    DrawButton(g, NextRect, Lang.T("Suiv.  ›"), body, hover == -3, false, pageIndex < PageCount - 1);
                    using (SolidBrush b = new SolidBrush(Theme.Soft))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString((pageIndex + 1) + " / " + PageCount, body, b, new RectangleF(690f, 884f, 220f, 64f), sf);
                }
                using (SolidBrush b = new SolidBrush(Theme.Dim))
                    g.DrawString(Lang.T("Vise un jeu et appuie sur la gâchette. Joystick : page suivante."), body, b, GridLeft, 960f);
            }
        }

        private static void DrawButton(Graphics g, Rectangle r, string text, Font font, bool hot, bool primary, bool enabled = true)
        {
            // Disabled wins over every other state; primary buttons use the maple colors, and
            // others tint only on hover.
            Color fillColor = !enabled ? Theme.Alpha(Theme.Field, 160)
                : primary ? (hot ? Theme.MapleSoft : Theme.Maple)
                : (hot ? Theme.Alpha(Theme.Electric, 90) : Theme.Field);
            using (SolidBrush fill = new SolidBrush(fillColor))
                g.FillRectangle(fill, r);
            using (Pen border = new Pen(enabled ? Theme.CardBorder : Theme.Alpha(Theme.Dim, 80), 1.5f)) g.DrawRectangle(border, r);
            using (SolidBrush tb = new SolidBrush(!enabled ? Theme.Dim : primary ? Theme.OnAccent : Theme.Text))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, font, tb, r, sf);
        }

        private static string Ellipsis(Graphics g, string text, Font font, float width)
        {
            // Text that fits is returned unchanged; otherwise characters are dropped from the end
            // until text plus the ellipsis fits, keeping at least one character.
            if (g.MeasureString(text, font).Width <= width) return text;
            while (text.Length > 1 && g.MeasureString(text + "…", font).Width > width)
                text = text.Substring(0, text.Length - 1);
            return text + "…";
        }
    }
}

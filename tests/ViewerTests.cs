/*
 * DesktopViewer as MainForm drives it, joined to the OpenVR stand-in while the SteamVR stand-in
 * (bash stubs/start.sh vrserver) runs: the game library's pages, launch and close, the PC screen's
 * double press, the device list, and the rules they rest on. Input goes through the stand-in's
 * events file; what shows is read back from its shown, scene and PNG files. Then the wrapper's
 * string helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Valve.VR;
using Xunit;

namespace SunQuest.Tests
{
    public class ViewerTests : IDisposable
    {
        static readonly string Dir = Path.Combine(Stand.State, "openvr");
        readonly DesktopViewer viewer = new DesktopViewer(Stand.Root, msg => { });

        public ViewerTests()
        {
            Directory.CreateDirectory(Dir);
            foreach (string f in Directory.GetFiles(Dir)) File.Delete(f);
            File.WriteAllLines(Path.Combine(Dir, "devices"), new[]
            {
                "HMD|HMD-1|1|0.8|0|-|0 1.6 0|1|0",
                "Controller|RIGHT-1|1|0.5|1|right|0.2 1 -0.3|1|0",
                "Controller|LEFT-1|1|0.1|0|left|-0.2 1 -0.3|1|0",
                "GenericTracker|ALVR-CHEST|1|-1|0|-|0 1.3 0|0|1",
            });
        }

        public void Dispose()
        {
            viewer.Stop();
            Stand.StopSteamVr();
        }

        static void Events(params string[] lines) { File.AppendAllLines(Path.Combine(Dir, "events"), lines); }

        static string[] Shown()
        {
            string path = Path.Combine(Dir, "shown");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        static string Scene()
        {
            string path = Path.Combine(Dir, "scene");
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        // GameLibrary acts when its page turns visible: wait until it has seen the page closed.
        bool LibrarySeesClosed()
        {
            object library = typeof(DesktopViewer).GetField("library", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewer);
            return !(bool)library.GetType().GetField("wasVisible", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(library);
        }

        // Games most recently launched first, 12 a page; the next-page button, a tile's launch with
        // its message, and the close button of the game found as SteamVR's scene process.
        [Fact]
        public void LibraryPagesLaunchesAndClosesGames()
        {
            int[] lastLaunch = { 5, 9, 13, 2, 7, 1, 11, 3, 12, 4, 8, 10, 6 };
            File.WriteAllLines(Path.Combine(Dir, "apps"), lastLaunch.Select((t, i) =>
                "steam.app." + (i + 1) + "|Jeu " + (i + 1) + "|/bin/sleep|" + t + "||20"));
            viewer.Start();
            Stand.StartSteamVr();
            Stand.Wait(() => DesktopViewer.Devices != null, "the viewer to join");
            viewer.OpenLibrary();
            // A person points at the page once its image shows; y is given from its top.
            Stand.Wait(() => Shown().Contains("sunquest.library") && File.Exists(Path.Combine(Dir, "sunquest.library.png")), "the library to show");

            Events("mouse sunquest.library click 200 200");
            Stand.Wait(() => Scene().EndsWith("|steam.app.3"), "the newest game to launch");
            Stand.Wait(() => Shown().Contains("sunquest.flash"), "the launch message");
            Stand.Wait(LibrarySeesClosed, "the launch to close the dashboard");

            Events("dashboard sunquest.library", "mouse sunquest.library click 1000 900", "mouse sunquest.library click 200 200");
            Stand.Wait(() => Scene().EndsWith("|steam.app.6"), "the oldest game, alone on page 2, to launch");
            Stand.Wait(LibrarySeesClosed, "the launch to close the dashboard");

            using (Process game = Process.GetProcessById(int.Parse(Scene().Split('|')[0])))
            {
                Events("dashboard sunquest.library", "mouse sunquest.library click 1300 70");
                Stand.Wait(() => game.HasExited, "the close button to end the running game");
            }
        }

        [Fact]
        public void DoubleLeftMenuPressTogglesThePcScreen()
        {
            viewer.ScreenEnabled = true;
            viewer.Start();
            Stand.StartSteamVr();
            Stand.Wait(() => DesktopViewer.Devices != null, "the viewer to join");

            Events("button left menu", "button left menu");
            Stand.Wait(() => Shown().Contains("sunquest.screen") && File.Exists(Path.Combine(Dir, "sunquest.screen.png")), "the PC screen to show");
            Events("button left menu", "button left menu");
            Stand.Wait(() => !Shown().Contains("sunquest.screen"), "the PC screen to hide");
        }

        // The viewer fills Devices once joined, opens the library when asked, and empties Devices
        // again once SteamVR has gone.
        [Fact]
        public void DevicesFollowSteamVr()
        {
            viewer.LibraryOnConnect = true;
            viewer.Start();
            Assert.Null(DesktopViewer.Devices);

            Stand.StartSteamVr();
            Stand.Wait(() => DesktopViewer.Devices != null, "the viewer to join");
            var devices = DesktopViewer.Devices;
            Assert.Equal(new[] { "Casque", "Manette droite", "Manette gauche", "Tracker virtuel" }, devices.Select(d => d.Label));
            TrackedDevice left = devices[2], chest = devices[3];
            Assert.Equal(new object[] { "LEFT-1", ETrackedDeviceClass.Controller, true, 0.1f, false, true, -0.2f, 1f, -0.3f, false },
                new object[] { left.Serial, left.Class, left.Connected, left.Battery, left.Charging, left.Tracked, left.X, left.Y, left.Z, left.IsVirtualTracker });
            Assert.True(devices[1].Charging);
            Assert.True(chest.IsVirtualTracker && chest.Battery < 0 && !chest.Tracked);
            Stand.Wait(() => Shown().Contains("sunquest.library"), "the library to open on joining");

            Stand.StopSteamVr();
            Stand.Wait(() => DesktopViewer.Devices == null, "the viewer to leave");
        }

        // OpenVR's wrapper hands names to the runtime as NUL-terminated UTF-8.
        [Fact]
        public void ToUtf8GivesNulTerminatedUtf8AndNullGivesZero()
        {
            IntPtr p = Utils.ToUtf8("Écran du PC");
            try
            {
                byte[] bytes = new byte[13];
                Marshal.Copy(p, bytes, 0, bytes.Length);
                Assert.Equal(Encoding.UTF8.GetBytes("Écran du PC\0"), bytes);
            }
            finally { Marshal.FreeHGlobal(p); }
            Assert.Equal(IntPtr.Zero, Utils.ToUtf8(null));
        }
    }
}

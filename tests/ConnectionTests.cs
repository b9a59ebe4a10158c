/*
 * The connection page's actions against the stand-ins: Connecter and Déconnecter, the automatic
 * start on the headset's announcement and the automatic stop when its app quits, Relancer SteamVR,
 * Filmer, the performance line and battery alert, wireless pairing and the headset app's install.
 * Results are read where the program leaves them: the stand-ins' state, the ALVR and SteamVR
 * files, the journal and the labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace SunQuest.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// The headset app's package name. It serves as the installed and running value in
        /// headset.txt, and as the content of the APK file in the install test.
        /// </summary>
        const string App = "alvr.client.sunquest";

        // A second Connecter finds the session already prepared and writes nothing again.
        [Fact]
        public void ConnectRegistersTheDriverPreparesTheSessionOnceAndStartsTheHeadsetApp()
        {
            // The headset is on USB with the app installed but not running, so starting it is
            // Connecter's job.
            Stand.Write("headset/headset.txt", "usb=yes", "installed=" + App);
            string alvr = Stand.Alvr();
            Directory.CreateDirectory(Path.GetDirectoryName(Stand.SteamVrSettings));
            // The safe-mode block is set so the test can see Connecter clear it.
            File.WriteAllText(Stand.SteamVrSettings, "{\"driver_alvr_server\": {\"blocked_by_safe_mode\": true}}");
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }))
            {
                w.Click("btnConnect");
                w.Idle();
                // A second Connecter after the first has finished; the single journal match at the
                // end proves that it wrote nothing again.
                w.Click("btnConnect");
                w.Idle();
                Assert.True(AlvrInstall.IsRegistered(alvr));
                Assert.Equal(false, Stand.At(Stand.SteamVrSettings, "driver_alvr_server.blocked_by_safe_mode"));
                string session = AlvrInstall.SessionPath(alvr);
                Assert.Equal("Udp", Stand.At(session, "session_settings.connection.stream_protocol.variant"));
                Assert.Equal("Quest3Plus", Stand.At(session, "session_settings.headset.controllers.content.emulation_mode.variant"));
                // The SunQuest client's entry must be trusted, with the loopback address as its
                // only manual IP.
                var client = (Dictionary<string, object>)((Dictionary<string, object>)JsonFile.Read(session)["client_connections"])[MainForm.SunClientHostname];
                Assert.Equal(new object[] { true, new object[] { "127.0.0.1" } }, new[] { client["trusted"], client["manual_ips"] });
                Assert.Equal(App, Stand.Headset("running"));
                Assert.Single(Regex.Matches(w.Journal, "ALVR passé en UDP"));
            }
        }

        // With the automatic base stations on, in FBT (no body.json).
        [Fact]
        public void DisconnectStopsTheAppRestoresSleepClosesSteamVrAndPutsTheStationsToSleep()
        {
            // The app is running and the headset is awake, so Déconnecter can be seen clearing
            // both.
            Stand.Write("headset/headset.txt", "usb=yes", "installed=" + App, "running=" + App, "awake=yes");
            Stand.Write("bluetooth/stations", "LHB-1A2B3C4D on");
            Stand.StartSteamVr();
            // KeepAwake and BasesAuto turn on the two things Déconnecter has to undo: the
            // keep-awake setting and the base stations.
            using (var w = new Window(new[] { "KeepAwake=True", "BasesAuto=True" }))
            {
                // Waiting until SteamVR is seen as connected makes the click below act as
                // Déconnecter rather than Connecter.
                w.Until(() => w.Get<bool>("connectedState"), "SteamVR seen running");
                w.Click("btnConnect");
                w.Idle();
                Stand.Wait(() => !MainForm.IsRunning("vrserver"), "SteamVR to close");
                Assert.Equal(new[] { "", "no" }, new[] { Stand.Headset("running"), Stand.Headset("awake") });
                // The station's line has to go from on to off.
                w.Until(() => Stand.Read("bluetooth/stations").Trim() == "LHB-1A2B3C4D off", "the station to sleep");
            }
        }

        [Fact]
        public void AnnouncementOfTheSunQuestClientStartsASessionAndAnotherHostnameDoesNot()
        {
            string alvr = Stand.Alvr();
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }))
            {
                // A hostname other than the SunQuest client's leaves busy false and only adds a
                // line to the journal.
                w.Call("OnAnnounced", "other.client", IPAddress.Loopback);
                Assert.False(w.Get<bool>("busy"));
                Assert.Contains("Un casque ALVR « other.client » s'annonce", w.Journal);
                w.Call("OnAnnounced", MainForm.SunClientHostname, IPAddress.Loopback);
                w.Idle();
                Assert.Contains("Appli SunQuest ouverte dans le casque : démarrage de SteamVR…", w.Journal);
                Assert.True(AlvrInstall.IsRegistered(alvr));
            }
        }

        // A headset without ADB keeps announcing after Déconnecter: only a silence of more than
        // 10 s, as when its app opens again, starts a session.
        [Fact]
        public void AnnouncementsRightAfterADisconnectStartNothingUntilASilence()
        {
            using (var w = new Window())
            {
                // Announcements that come right after FullDisconnect must start nothing.
                w.Call("FullDisconnect");
                w.Call("OnAnnounced", MainForm.SunClientHostname, IPAddress.Loopback);
                w.Call("OnAnnounced", MainForm.SunClientHostname, IPAddress.Loopback);
                Assert.DoesNotContain("démarrage de SteamVR", w.Journal);
                // Moving the last announcement 11 s back, just past the 10 s silence, stands in
                // for the wait, so the next announcement counts.
                w.Set("lastAnnounce", DateTime.UtcNow.AddSeconds(-11));
                w.Call("OnAnnounced", MainForm.SunClientHostname, IPAddress.Loopback);
                Assert.Contains("démarrage de SteamVR", w.Journal);
                // Lets the session just started finish before the window is disposed.
                w.Idle();
            }
        }

        [Fact]
        public void QuittingTheHeadsetAppDisconnects()
        {
            Stand.Write("headset/headset.txt", "usb=yes", "installed=" + App, "running=" + App);
            Stand.StartSteamVr();
            using (var w = new Window())
            {
                // A quit only counts once the app has been seen running, so the test waits for
                // both flags before removing it.
                w.Until(() => w.Get<bool>("connectedState") && w.Get<bool>("clientWasRunning"), "the app seen running");
                // Writing the state again without a running line is the app quitting.
                Stand.Write("headset/headset.txt", "usb=yes", "installed=" + App);
                w.Until(() => w.Journal.Contains("Appli quittée dans le casque : déconnexion."), "the app seen quit");
                w.Idle();
                Stand.Wait(() => !MainForm.IsRunning("vrserver"), "SteamVR to close");
            }
        }

        // steam:// opens nothing under Mono: the launch's failure is reported.
        [Fact]
        public void RestartSteamVrStopsItAndLaunchesItAgain()
        {
            Stand.StartSteamVr();
            using (var w = new Window())
            {
                w.Click("btnRestartVr");
                w.Idle();
                Stand.Wait(() => !MainForm.IsRunning("vrserver"), "SteamVR to close");
                Assert.Contains("Impossible de lancer SteamVR", w.Journal);
            }
        }

        [Fact]
        public void FilmingEndsWithTheRecordingMovedIntoVideos()
        {
            string alvr = Stand.Alvr(registered: true);
            Stand.StartSteamVr();
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }))
            {
                // Filmer's requests go to ALVR's web server, so the test waits for its first
                // statistics before clicking.
                w.Until(() => AlvrLink.Latest != null, "ALVR's web server");
                w.Click("btnRecord");
                w.Until(() => w.Get<bool>("recording"), "the recording to start");
                w.Click("btnRecord");
                w.Until(() => w.Journal.Contains("Vidéo enregistrée : "), "the recording to be collected");
                string videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "SunQuest");
                Assert.Single(Directory.GetFiles(videos, "SunQuest *.h264"));
                // The ALVR folder is empty again, so the file was moved, not copied.
                Assert.Empty(Directory.GetFiles(alvr, "recording.*"));
            }
        }

        // Losses turn the line orange; a controller at 10 % is told once, however many checks.
        [Fact]
        public void PerformanceLineFollowsTheStreamAndALowControllerIsToldOnce()
        {
            string alvr = Stand.Alvr(registered: true);
            Stand.Write("vrserver/stats", "packets_lost_per_sec=2");
            // The left controller's line carries 0.10, the 10 % that the alert names.
            Stand.Write("openvr/devices", "HMD|HMD-1|1|0.8|0|-|0 1.6 0|1|0", "Controller|LEFT-1|1|0.10|0|left|-0.2 1 -0.3|1|0");
            Stand.StartSteamVr();
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }))
            {
                w.Until(() => AlvrLink.Latest != null && DesktopViewer.Devices != null, "statistics and devices");
                // StatsTick is called directly, so the test does not depend on the window's timer.
                w.Call("StatsTick");
                Assert.StartsWith("Perfs : 72/72 im/s · latence ", w.Label("lblPerf"));
                Assert.Contains(" ms · 30 Mbit/s · 2 pertes/s\n", w.Label("lblPerf"));
                Assert.Equal(Theme.Orange, w.Get<Label>("lblPerf").ForeColor);
                // Twenty more checks with the same low battery must still leave a single alert in
                // the journal.
                for (int i = 0; i < 20; i++) w.Call("StatsTick");
                Assert.Single(Regex.Matches(w.Journal, "Manette gauche : batterie faible \\(10\u00A0%\\)\\."));
            }
        }

        [Fact]
        public void PairingSwitchesTheUsbHeadsetToWirelessAdb()
        {
            // The ip value is the address that wireless ADB has to use with port 5555.
            Stand.Write("headset/headset.txt", "usb=yes", "ip=127.0.0.1");
            using (var w = new Window())
            {
                w.Click("btnAdb");
                w.Idle();
                Assert.Equal(new[] { "5555", "yes" }, new[] { Stand.Headset("tcpip"), Stand.Headset("wireless") });
                Assert.Contains("ADB sans fil prêt (127.0.0.1:5555)", w.Journal);
            }
        }

        // No APK beside the program: the one chosen in the dialog, whose path holds spaces.
        [Fact]
        public void InstallTakesTheApkChosenInTheDialog()
        {
            Stand.Write("headset/headset.txt", "usb=yes");
            Stand.Write("dossier avec espaces/SunQuest-Client.apk", App);
            using (var w = new Window())
            {
                // The dialog's answer is queued before the click that opens it, and the path
                // contains spaces on purpose.
                w.Answer(DialogResult.OK, Path.Combine(Stand.State, "dossier avec espaces", "SunQuest-Client.apk"));
                w.Click("btnApk");
                w.Idle();
                Assert.Equal(App, Stand.Headset("installed"));
                Assert.Contains("Appli du casque installée", w.Journal);
            }
        }
    }
}

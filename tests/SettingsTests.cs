/*
 * The Réglages ALVR page (Enregistrer, the presets, Ouvrir ALVR), the choice of the ALVR folder
 * from the connection page, and the Corps et trackers page (a mode activated, an offset, the Vive
 * trackers' roles), each through the window's controls; results are read from session.json,
 * steamvr.vrsettings, body.json, the presets file and the INI.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SunQuest.Tests
{
    /// <summary>
    /// Each test builds a window on the folders Stand prepares, drives its controls as a user
    /// would, and checks the result only in the files on disk, the journal or a status label.
    /// </summary>
    public class SettingsTests
    {
        // 2448 px an eye is too wide for H264 and past the headset's panel; every key the page
        // doesn't show stays as it was.
        [Fact]
        public void SavingTheSettingsWritesTheSessionSwitchesAWideH264ToHevcAndKeepsOtherKeys()
        {
            string alvr = Stand.Alvr();
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }))
            {
                w.Page(1);
                // Index 2 is read back below as 90 fps.
                w.Get<Segmented>("segFps").SelectedIndex = 2;
                w.Get<MoonSlider>("sldBitrate").Value = 150;
                // Index 2 gives 2448 px an eye, so the H264 codec is expected to come back as
                // Hevc.
                w.Get<Segmented>("segRes").SelectedIndex = 2;
                // Each click flips one switch: the check below expects game audio and foveation
                // off and zone memory on.
                foreach (string option in new[] { "tglGameAudio", "tglFoveation", "tglZone" }) w.Click(option);
                w.Get<TextBox>("txtHeadsetIp").Text = "127.0.0.2";
                w.Click("btnSave");
                // The session is read only after the window has gone idle, so the save has
                // finished.
                w.Idle();
                string path = AlvrInstall.SessionPath(alvr);
                var s = AlvrSession.Load(path);
                Assert.Equal(new object[] { 90.0, 150, "Hevc", 2448, false, false, true, true, true },
                    new object[] { s.Fps, s.BitrateMbps, s.Codec, s.EyeWidth, s.GameAudio, s.Foveation, s.ZoneMemory, s.HandSkeleton, s.SuperSampling });
                Assert.Equal("127.0.0.2", s.WifiClients[MainForm.SunClientHostname]);
                // The other.client entry, the server version and the saturation multiplier are not
                // on the page; they must come out of the write as they went in.
                Assert.Equal("127.0.0.9", s.WifiClients["other.client"]);
                Assert.Equal("20.11.1", Stand.At(path, "server_version"));
                Assert.Equal(0.95m, Stand.At(path, "session_settings.video.bitrate.mode.Adaptive.saturation_multiplier"));
                // The supersample scale is read from SteamVR's own settings file, not from the
                // session.
                Assert.Equal(1.0m, Stand.At(Stand.SteamVrSettings, "steamvr.supersampleScale"));
                // The typed headset address also goes to the INI.
                Assert.Equal("127.0.0.2", new Config(Window.Ini).HeadsetIp);
                Assert.Contains("codec passé en HEVC", w.Journal);
            }
        }

        [Fact]
        public void PresetsAreSavedLoadedIntoThePageAndDeleted()
        {
            string alvr = Stand.Alvr();
            // The presets file sits beside the executable; a fresh PresetStore reads it, so each
            // check sees what is on disk.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SunQuest.presets");
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }))
            {
                w.Page(1);
                var fps = w.Get<Segmented>("segFps");
                fps.SelectedIndex = 3;
                w.Get<ComboBox>("cmbPresets").Text = "Beat Saber";
                w.Click("btnPresetSave");
                Assert.Equal(new[] { "Beat Saber" }, new PresetStore(file).Names);
                // Moving off index 3 first shows that Charger really restores the preset's value.
                fps.SelectedIndex = 0;
                w.Click("btnPresetLoad");
                Assert.Equal(3, fps.SelectedIndex);
                // A loaded preset leaves the page marked as not yet saved.
                Assert.True(w.Get<bool>("settingsDirty"));
                w.Click("btnPresetDelete");
                Assert.Empty(new PresetStore(file).Names);
                // Once the only preset is deleted, Charger has no name to load and says so.
                w.Click("btnPresetLoad");
                Assert.Equal("Choisis un préréglage dans la liste.", w.Label("lblSettingsStatus"));
            }
        }

        // A click on the ALVR row: a folder without ALVR's driver manifest is refused.
        [Fact]
        public void AlvrRowTakesOnlyAFolderHoldingTheDriver()
        {
            string alvr = Stand.Alvr();
            // Both folders hold a dashboard, but only the one from Stand.Alvr also holds the
            // driver manifest.
            Stand.Write("ALVR/ALVR Dashboard.exe", "");
            Stand.Write("Pas ALVR/ALVR Dashboard.exe", "");
            using (var w = new Window())
            {
                Label row = w.Get<Label[]>("values")[4];
                // The next file dialog is answered OK with this file, as if the user had picked
                // it.
                w.Answer(DialogResult.OK, Path.Combine(Stand.State, "Pas ALVR", "ALVR Dashboard.exe"));
                Window.Click(row);
                Assert.Contains("Ce dossier ne contient pas ALVR", w.Journal);
                // A refused folder leaves the INI's ALVR folder empty.
                Assert.Equal("", new Config(Window.Ini).AlvrFolder);
                w.Answer(DialogResult.OK, Path.Combine(alvr, "ALVR Dashboard.exe"));
                Window.Click(row);
                Assert.Equal(alvr, new Config(Window.Ini).AlvrFolder);
            }
        }

        [Fact]
        public void OpenAlvrWithoutItsDashboardSaysWhatIsMissing()
        {
            // This staged folder has no dashboard file, unlike the previous test's.
            string alvr = Stand.Alvr();
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }))
            {
                w.Page(1);
                w.Click("btnOpenAlvr");
                Assert.Contains("ALVR Dashboard.exe introuvable dans " + alvr, w.Journal);
            }
        }

        // FBE turns the headset's body tracking on with every virtual tracker, FBT turns both off;
        // the same mode again changes nothing.
        [Fact]
        public void ActivatingFbeThenFbtWritesBodyJsonAndTheSession()
        {
            string alvr = Stand.Alvr();
            string tracking = "session_settings.headset.body_tracking.enabled";
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }))
            {
                w.Page(3);
                var mode = w.Get<Segmented>("segBodyMode");
                string session = AlvrInstall.SessionPath(alvr);
                // Index 0 is FBE and index 1 is FBT.
                mode.SelectedIndex = 0;
                w.Click("btnBodySave");
                w.Idle();
                // FBE stores every joint in BodyConfig.Joints, joined by commas, and sets body
                // tracking on in the session.
                Assert.Equal(new object[] { "fbe", string.Join(",", BodyConfig.Joints), true },
                    new[] { BodyConfig.Load().Mode, BodyConfig.Load().JointsKey(), Stand.At(session, tracking) });
                mode.SelectedIndex = 1;
                w.Click("btnBodySave");
                w.Idle();
                Assert.Equal(new object[] { "fbt", "", false }, new[] { BodyConfig.Load().Mode, BodyConfig.Load().JointsKey(), Stand.At(session, tracking) });
                Assert.Equal("Mode actif : FBT", w.Label("lblBodyModeActive"));
                // Saving FBT a second time changes nothing and only reports that it is already
                // active.
                w.Click("btnBodySave");
                Assert.Equal("Déjà actif.", w.Label("lblBodyStatus"));
            }
        }

        // Offsets are typed in centimetres and kept in metres, saved without any other click.
        [Fact]
        public void BodyPageListsTheTrackersRolesAndSavesAnOffsetAtOnce()
        {
            // The settings file's folder is created before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Stand.SteamVrSettings));
            // The tracker's serial follows vive_tracker in the device path, and its role follows
            // TrackerRole_.
            File.WriteAllText(Stand.SteamVrSettings, "{\"trackers\": {\"/devices/htc/vive_trackerLHR-1A2B3C4D\": \"TrackerRole_Waist\"}}");
            using (var w = new Window())
            {
                w.Page(3);
                // The newlines on both sides require a whole line of the list: serial, then role.
                Assert.Contains("\nLHR-1A2B3C4D : Waist\n", w.Label("lblRealTrackers"));
                // Joint index 1 is the hips, as the assertion below reads it.
                w.Get<ComboBox>("cmbOffsetJoint").SelectedIndex = 1;
                // Box 1 takes 12.5 cm, which is kept as 0.125 m in the hips' offset at index 1.
                w.Get<NumericUpDown[]>("numOffsets")[1].Value = 12.5m;
                // The offset is read right after the value changes, with no save click in between.
                Assert.Equal(0.125, BodyConfig.Load().Offsets["hips"][1]);
                Assert.Equal("Décalage appliqué.", w.Label("lblBodyStatus"));
            }
        }
    }
}

/*
 * The rules under the ALVR and SteamVR jobs: the driver's registration in openvrpaths.vrpath,
 * SteamVR's settings edited key by key, and session.json's values (headset address, super
 * sampling, controllers, codec), each in a temporary folder that LOCALAPPDATA and
 * ProgramFiles(x86) point to during the test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SunQuest.Tests
{
    /// <summary>
    /// Each test gets a new instance, so each has its own temporary folder and environment values,
    /// and Dispose puts the old values back. xUnit runs the tests of one class one after another,
    /// but the variables are process-wide while a test runs.
    /// </summary>
    public class AlvrTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps the folders of different tests apart.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "alvr-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initialisers run before the constructor body, so these hold the values from before
        /// the redirect; either may be null when the variable was unset.
        /// </summary>
        readonly string oldLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        readonly string oldPf = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

        public AlvrTests()
        {
            Directory.CreateDirectory(dir);
            // Anything that expands LOCALAPPDATA now resolves under dir/local, which is where the
            // registration test writes openvr/openvrpaths.vrpath.
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(dir, "local"));
            // SteamVR's settings are then looked for under dir/pf, which is where the settings
            // test writes Steam/config/steamvr.vrsettings.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(dir, "pf"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", oldLocal);
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", oldPf);
            // Deleting recursively removes everything the test wrote, including driver folders and
            // the saved session.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes the shared session template into dir/session.json, with PORT replaced by 8082,
        /// and loads it. The controllers test reads that same path back after Save.
        /// </summary>
        AlvrSession NewSession()
        {
            string path = Path.Combine(dir, "session.json");
            File.WriteAllText(path, Stand.Session.Replace("PORT", "8082"));
            return AlvrSession.Load(path);
        }

        /// <summary>
        /// Returns the folder so the caller can place it in external_drivers; the manifest's name
        /// field is what makes a folder an ALVR driver or not.
        /// </summary>
        static string MakeDriver(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "driver.vrdrivermanifest"), "{\"name\": \"" + name + "\", \"directory\": \"\"}");
            return folder;
        }

        [Fact]
        public void RegisterLeavesThisFolderTheOnlyAlvrDriver()
        {
            string mine = MakeDriver(Path.Combine(dir, "mine"), "alvr_server");
            // A second alvr_server folder is listed first, so Register has to drop it rather than
            // stop at the first match.
            string other = MakeDriver(Path.Combine(dir, "other"), "alvr_server");
            string lighthouse = MakeDriver(Path.Combine(dir, "lighthouse"), "lighthouse");
            string vrpath = Path.Combine(dir, "local", "openvr", "openvrpaths.vrpath");
            Directory.CreateDirectory(Path.GetDirectoryName(vrpath));
            // The list order is other, lighthouse, mine, and a config key is present so the test
            // can check that keys outside external_drivers survive.
            File.WriteAllText(vrpath, "{\"config\":[\"c\"],\"external_drivers\":[\"" + other + "\",\"" + lighthouse + "\",\"" + mine + "\"],\"jsonid\":\"vrpathreg\",\"version\":1}");

            Assert.False(AlvrInstall.IsRegistered(mine));
            AlvrInstall.Register(mine);
            Assert.True(AlvrInstall.IsRegistered(mine));
            Assert.False(AlvrInstall.IsRegistered(other));
            // The other ALVR folder is gone, while the lighthouse driver stays ahead of this
            // folder in its original order.
            Assert.Equal(new object[] { lighthouse, mine }, Stand.At(vrpath, "external_drivers"));
            Assert.Equal(new object[] { "c" }, Stand.At(vrpath, "config"));
            Assert.Equal(mine, AlvrInstall.Find());
        }

        [Fact]
        public void SteamVrSettingsChangeOnlyTheirKeys()
        {
            string file = Path.Combine(dir, "pf", "Steam", "config", "steamvr.vrsettings");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, @"{""driver_alvr_server"":{""blocked_by_safe_mode"":true,""enable"":true},
""steamvr"":{""supersampleScale"":1.6,""mirrorViewGeometry"":""0 0 1080 600""},
""trackers"":{""/devices/htc/vive_trackerLHR-1A2B3C4D"":""TrackerRole_Waist""},""audio"":{""muted"":false}}");

            // The first call returns true because it changed blocked_by_safe_mode; the second
            // returns false because there is nothing left to change.
            Assert.True(SteamVrConfig.UnblockDriver("alvr_server"));
            Assert.False(SteamVrConfig.UnblockDriver("alvr_server"));
            SteamVrConfig.LockRenderScale();

            // The block flag is cleared, enable is kept, the scale is pinned to 1.0 with a manual
            // override added, and the unrelated mirror geometry and audio keys are left as they
            // were.
            Assert.Equal(new object[] { false, true, 1.0m, true, "0 0 1080 600", false },
                new[] { "driver_alvr_server.blocked_by_safe_mode", "driver_alvr_server.enable", "steamvr.supersampleScale",
                    "steamvr.supersampleManualOverride", "steamvr.mirrorViewGeometry", "audio.muted" }.Select(k => Stand.At(file, k)).ToArray());
        }

        [Fact]
        public void HeadsetIpNullKeepsTheClientIpAndEmptyClearsIt()
        {
            var s = NewSession();
            s.PrepareWifiClient(MainForm.SunClientHostname, "127.0.0.2");
            new AlvrValues { Codec = "Hevc", HeadsetIp = null }.ApplyTo(s);
            Assert.Equal("127.0.0.2", s.WifiClients[MainForm.SunClientHostname]);
            // An empty string is not treated like null: it clears the stored address.
            new AlvrValues { Codec = "Hevc", HeadsetIp = "" }.ApplyTo(s);
            Assert.Equal("", s.WifiClients[MainForm.SunClientHostname]);
        }

        [Theory]
        [InlineData(2064, false)]
        [InlineData(2448, true)]
        public void SuperSamplingOnlyPastTheWidestQuestPanel(int eyeWidth, bool on)
        {
            var s = NewSession();
            // The first apply turns super sampling on, so the 2064 case checks that it is switched
            // off again, not just left off.
            new AlvrValues { Codec = "Hevc", EyeWidth = 2448 }.ApplyTo(s);
            new AlvrValues { Codec = "Hevc", EyeWidth = eyeWidth }.ApplyTo(s);
            Assert.Equal(on, s.SuperSampling);
        }

        [Theory]
        [InlineData("Quest 3S", "Quest3Plus")]
        [InlineData("Pico 4", "RiftSTouch")]
        public void ControllersFollowTheHeadsetModel(string model, string emulation)
        {
            var s = NewSession();
            // MatchHeadset's result is true for the Quest model and false for the Pico case.
            Assert.Equal(emulation != "RiftSTouch", s.MatchHeadset(model));
            s.Save();
            // Read from the file after Save, so this checks what was written to disk, not only the
            // object in memory.
            Assert.Equal(emulation, Stand.At(Path.Combine(dir, "session.json"), "session_settings.headset.controllers.content.emulation_mode.variant"));
        }

        /// <summary>
        /// 2048 and 2049 bracket the switch for H264; AV1 is kept even at 3840, and a width of 0
        /// keeps H264.
        /// </summary>
        [Theory]
        [InlineData("H264", 2048, "H264")]
        [InlineData("H264", 2049, "Hevc")]
        [InlineData("AV1", 3840, "AV1")]
        [InlineData("H264", 0, "H264")]
        public void H264GivesWayToHevcPast4096Pixels(string codec, int eyeWidth, string after)
        {
            var s = NewSession();
            s.Codec = codec;
            s.EyeWidth = eyeWidth;
            // FixCodecForWidth returns true only when it changed the codec.
            Assert.Equal(after != codec, s.FixCodecForWidth());
            Assert.Equal(after, s.Codec);
        }
    }
}

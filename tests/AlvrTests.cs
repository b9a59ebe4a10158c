using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SunQuest.Tests
{
    /// <summary>
    /// ALVR's session.json, SteamVR's files, presets and body.json, each in a temporary folder that
    /// LOCALAPPDATA and ProgramFiles(x86) point to during the test.
    /// </summary>
    public class AlvrTests : IDisposable
    {
        const string Session = @"{""server_version"":""20.11.1"",""openvr_config"":{""eye_resolution_width"":2144},
""client_connections"":{""other.client"":{""display_name"":""Quest 2"",""current_ip"":null,""manual_ips"":[""127.0.0.9""],""trusted"":true,""connection_state"":""Disconnected""}},
""session_settings"":{""video"":{""preferred_fps"":72.0,
  ""bitrate"":{""mode"":{""variant"":""Adaptive"",""ConstantMbps"":30,""Adaptive"":{""saturation_multiplier"":0.95}}},
  ""preferred_codec"":{""variant"":""H264""},
  ""transcoding_view_resolution"":{""variant"":""Scale"",""Scale"":0.75,""Absolute"":{""width"":2144,""height"":{""set"":false,""content"":1072}}},
  ""foveated_encoding"":{""enabled"":true,""content"":{""center_size_x"":0.45}},
  ""clientside_post_processing"":{""enabled"":false,""content"":{""super_sampling"":{""variant"":""Disabled""},""sharpening"":{""variant"":""Normal""}}}},
 ""audio"":{""game_audio"":{""enabled"":true,""content"":{}},""microphone"":{""enabled"":false,""content"":{}}},
 ""headset"":{""controllers"":{""enabled"":true,""content"":{""hand_skeleton"":{""enabled"":true,""content"":{}},""emulation_mode"":{""variant"":""RiftSTouch""}}},
  ""body_tracking"":{""enabled"":false,""content"":{}},""position_recentering_mode"":{""variant"":""LocalFloor""},""rotation_recentering_mode"":{""variant"":""Yaw""}},
 ""connection"":{""stream_protocol"":{""variant"":""Tcp""},""web_server_port"":8082}}}";

        readonly string dir = Path.Combine(Path.GetTempPath(), "alvr-tests-" + Guid.NewGuid().ToString("N"));
        readonly string oldLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        readonly string oldPf = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

        public AlvrTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(dir, "local"));
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(dir, "pf"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", oldLocal);
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", oldPf);
            Directory.Delete(dir, true);
        }

        AlvrSession NewSession()
        {
            string path = Path.Combine(dir, "session.json");
            File.WriteAllText(path, Session);
            return AlvrSession.Load(path);
        }

        static object At(string file, string dotted)
        {
            object o = JsonFile.Read(file);
            foreach (var k in dotted.Split('.')) o = ((Dictionary<string, object>)o)[k];
            return o;
        }

        static string MakeDriver(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "driver.vrdrivermanifest"), "{\"name\": \"" + name + "\", \"directory\": \"\"}");
            return folder;
        }

        [Fact]
        public void SettingsSaveWritesValuesFixesCodecAndKeepsOtherKeys()
        {
            var s = NewSession();
            new AlvrValues
            {
                Fps = 90, Bitrate = 150, Codec = "H264", EyeWidth = 2448, GameAudio = false, Mic = true,
                Skeleton = false, Foveation = false, ZoneMemory = true, HeadsetIp = "127.0.0.2",
            }.ApplyTo(s);
            Assert.True(s.FixCodecForWidth());
            s.Save();

            string path = Path.Combine(dir, "session.json");
            var r = AlvrSession.Load(path);
            Assert.Equal(new object[] { 90.0, 150, "Hevc", 2448, 4896, false, true, false, false, true, true },
                new object[] { r.Fps, r.BitrateMbps, r.Codec, r.EyeWidth, r.EncodedWidth, r.GameAudio, r.Microphone, r.HandSkeleton, r.Foveation, r.ZoneMemory, r.SuperSampling });
            Assert.Equal("127.0.0.2", r.WifiClients[MainForm.SunClientHostname]);
            Assert.Equal("127.0.0.9", r.WifiClients["other.client"]);
            Assert.Equal("ConstantMbps", At(path, "session_settings.video.bitrate.mode.variant"));
            Assert.Equal("Disabled", At(path, "session_settings.headset.rotation_recentering_mode.variant"));
            Assert.Equal("20.11.1", At(path, "server_version"));
            Assert.Equal(2144, At(path, "openvr_config.eye_resolution_width"));
            Assert.Equal(0.95m, At(path, "session_settings.video.bitrate.mode.Adaptive.saturation_multiplier"));
            Assert.Equal(1072, At(path, "session_settings.video.transcoding_view_resolution.Absolute.height.content"));
            Assert.Equal("Normal", At(path, "session_settings.video.clientside_post_processing.content.sharpening.variant"));
            Assert.Equal(8082, r.WebServerPort);
        }

        [Fact]
        public void ConnectPreparesTheSessionOnce()
        {
            var s = NewSession();
            Assert.True(s.PrepareWifiStream());
            Assert.True(s.PrepareWifiClient(MainForm.SunClientHostname, "127.0.0.2"));
            Assert.True(s.MatchHeadset("Quest 3"));
            Assert.False(s.PrepareWifiStream() || s.PrepareWifiClient(MainForm.SunClientHostname, "") || s.MatchHeadset("Quest 3"));
            s.Save();
            string path = Path.Combine(dir, "session.json");
            Assert.Equal("Udp", At(path, "session_settings.connection.stream_protocol.variant"));
            Assert.Equal("Quest3Plus", At(path, "session_settings.headset.controllers.content.emulation_mode.variant"));
            var client = (Dictionary<string, object>)((Dictionary<string, object>)JsonFile.Read(path)["client_connections"])[MainForm.SunClientHostname];
            Assert.Equal(true, client["trusted"]);
            Assert.Equal(new object[] { "127.0.0.2" }, client["manual_ips"]);
        }

        [Fact]
        public void RegisterLeavesThisFolderTheOnlyAlvrDriver()
        {
            string mine = MakeDriver(Path.Combine(dir, "mine"), "alvr_server");
            string other = MakeDriver(Path.Combine(dir, "other"), "alvr_server");
            string lighthouse = MakeDriver(Path.Combine(dir, "lighthouse"), "lighthouse");
            string vrpath = Path.Combine(dir, "local", "openvr", "openvrpaths.vrpath");
            Directory.CreateDirectory(Path.GetDirectoryName(vrpath));
            File.WriteAllText(vrpath, "{\"config\":[\"c\"],\"external_drivers\":[\"" + other + "\",\"" + lighthouse + "\",\"" + mine + "\"],\"jsonid\":\"vrpathreg\",\"version\":1}");

            Assert.False(AlvrInstall.IsRegistered(mine));
            AlvrInstall.Register(mine);
            Assert.True(AlvrInstall.IsRegistered(mine));
            Assert.False(AlvrInstall.IsRegistered(other));
            Assert.Equal(new object[] { lighthouse, mine }, At(vrpath, "external_drivers"));
            Assert.Equal(new object[] { "c" }, At(vrpath, "config"));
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

            Assert.True(SteamVrConfig.UnblockDriver("alvr_server"));
            Assert.False(SteamVrConfig.UnblockDriver("alvr_server"));
            SteamVrConfig.LockRenderScale();

            Assert.Equal(new object[] { false, true, 1.0m, true, "0 0 1080 600", false },
                new[] { "driver_alvr_server.blocked_by_safe_mode", "driver_alvr_server.enable", "steamvr.supersampleScale",
                    "steamvr.supersampleManualOverride", "steamvr.mirrorViewGeometry", "audio.muted" }.Select(k => At(file, k)).ToArray());
            Assert.Equal(new Dictionary<string, string> { { "LHR-1A2B3C4D", "TrackerRole_Waist" } }, SteamVrConfig.ReadViveTrackerRoles());
        }

        [Fact]
        public void PresetsSurviveARestart()
        {
            string path = Path.Combine(dir, "SunQuest.presets");
            var store = new PresetStore(path);
            store.Save("Beat Saber", new AlvrValues { Fps = 120, Bitrate = 200, Codec = "AV1", EyeWidth = 2064, Mic = true });
            store.Save("Brouillon", new AlvrValues { Fps = 72 });
            store.Delete("Brouillon");

            var again = new PresetStore(path);
            Assert.Equal(new[] { "Beat Saber" }, again.Names);
            var v = again.Get("Beat Saber");
            Assert.Equal(new object[] { 120, 200, "AV1", 2064, true }, new object[] { v.Fps, v.Bitrate, v.Codec, v.EyeWidth, v.Mic });
            Assert.Null(again.Get("Brouillon"));
        }

        [Fact]
        public void BodyConfigIsSavedAndLoadedWithItsJoints()
        {
            Assert.Equal("fbt", BodyConfig.Load().Mode);
            var body = new BodyConfig();
            string all = body.JointsKey();
            body.Mode = "fbe";
            body.Enabled["left_knee"] = false;
            body.Offsets["hips"][1] = 0.125;
            body.Offsets["hips"][4] = -15;
            body.Save();

            var back = BodyConfig.Load();
            Assert.True(File.Exists(Path.Combine(dir, "local", "SunQuest", "body.json")));
            Assert.Equal("fbe", back.Mode);
            Assert.Equal(new double[] { 0, 0.125, 0, 0, -15, 0 }, back.Offsets["hips"]);
            Assert.Equal(body.JointsKey(), back.JointsKey());
            Assert.NotEqual(all, back.JointsKey());
        }

        [Fact]
        public void HeadsetIpNullKeepsTheClientIpAndEmptyClearsIt()
        {
            var s = NewSession();
            s.PrepareWifiClient(MainForm.SunClientHostname, "127.0.0.2");
            new AlvrValues { Codec = "Hevc", HeadsetIp = null }.ApplyTo(s);
            Assert.Equal("127.0.0.2", s.WifiClients[MainForm.SunClientHostname]);
            new AlvrValues { Codec = "Hevc", HeadsetIp = "" }.ApplyTo(s);
            Assert.Equal("", s.WifiClients[MainForm.SunClientHostname]);
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(2064, false)]
        [InlineData(2448, true)]
        public void SuperSamplingOnlyPastTheWidestQuestPanel(int eyeWidth, bool on)
        {
            var s = NewSession();
            new AlvrValues { Codec = "Hevc", EyeWidth = 2448 }.ApplyTo(s);
            new AlvrValues { Codec = "Hevc", EyeWidth = eyeWidth }.ApplyTo(s);
            Assert.Equal(on, s.SuperSampling);
        }

        [Theory]
        [InlineData("Quest 2", "Quest2Touch")]
        [InlineData("Quest 3", "Quest3Plus")]
        [InlineData("Quest 3S", "Quest3Plus")]
        [InlineData("Quest Pro", "QuestPro")]
        [InlineData("Pico 4", "RiftSTouch")]
        [InlineData("", "RiftSTouch")]
        public void ControllersFollowTheHeadsetModel(string model, string emulation)
        {
            var s = NewSession();
            Assert.Equal(emulation != "RiftSTouch", s.MatchHeadset(model));
            s.Save();
            Assert.Equal(emulation, At(Path.Combine(dir, "session.json"), "session_settings.headset.controllers.content.emulation_mode.variant"));
        }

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
            Assert.Equal(after != codec, s.FixCodecForWidth());
            Assert.Equal(after, s.Codec);
        }
    }
}

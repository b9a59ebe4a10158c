/*
 * The PC side of ALVR as SunQuest sees it. AlvrInstall finds the ALVR folder (the one shipped
 * beside SunQuest.exe first) and registers its driver with SteamVR through openvrpaths.vrpath.
 * AlvrSession reads and edits ALVR's session.json: it loads the whole tree, changes only the values
 * SunQuest shows, and writes every other key back untouched. AlvrValues are the settings page's
 * values, PresetStore keeps named sets of them in SunQuest.presets. JsonFile reads and writes the
 * JSON files SunQuest edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace SunQuest
{
    internal static class JsonFile
    {
        /// <summary>
        /// The whole tree: objects come back as Dictionary&lt;string, object&gt;, arrays as object[],
        /// numbers as int, long or decimal, so writing it back keeps every value as it was.
        /// </summary>
        public static Dictionary<string, object> Read(string path)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
        }

        public static void Write(string path, object tree)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(tree));
        }

        /// <summary>
        /// The object under key, added empty when missing.
        /// </summary>
        public static Dictionary<string, object> Child(Dictionary<string, object> node, string key)
        {
            object o;
            if (!node.TryGetValue(key, out o) || !(o is Dictionary<string, object>)) node[key] = o = new Dictionary<string, object>();
            return (Dictionary<string, object>)o;
        }

        public static object Get(Dictionary<string, object> node, string key)
        {
            object o;
            return node != null && node.TryGetValue(key, out o) ? o : null;
        }
    }

    internal static class AlvrInstall
    {
        private const string DriverName = "alvr_server";

        private static string VrPathFile
        {
            get { return Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\openvr\openvrpaths.vrpath"); }
        }

        /// <summary>
        /// The ALVR folder shipped beside SunQuest.exe.
        /// </summary>
        public static string Bundled { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ALVR"); } }

        public static bool IsValidFolder(string folder)
        {
            return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, "driver.vrdrivermanifest"));
        }

        public static string SessionPath(string folder) { return Path.Combine(folder, "session.json"); }

        public static string DashboardPath(string folder) { return Path.Combine(folder, "ALVR Dashboard.exe"); }

        /// <summary>
        /// The bundled folder, then the old installer's place, then the ALVR drivers SteamVR knows;
        /// null when none holds a driver manifest.
        /// </summary>
        public static string Find()
        {
            var places = new List<string> { Bundled, Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\ALVR") };
            places.AddRange(Drivers(VrPaths()).Where(IsAlvrDriver));
            return places.FirstOrDefault(IsValidFolder);
        }

        /// <summary>
        /// True when this folder is listed and no other ALVR driver is, so SteamVR loads this one.
        /// </summary>
        public static bool IsRegistered(string folder)
        {
            var drivers = Drivers(VrPaths());
            return drivers.Any(d => SameFolder(d, folder)) && !drivers.Any(d => !SameFolder(d, folder) && IsAlvrDriver(d));
        }

        /// <summary>
        /// Lists the folder in external_drivers in place of any other ALVR driver.
        /// </summary>
        public static void Register(string folder)
        {
            var paths = VrPaths();
            var drivers = Drivers(paths).Where(d => !SameFolder(d, folder) && !IsAlvrDriver(d)).ToList();
            drivers.Add(folder);
            paths["external_drivers"] = drivers;
            JsonFile.Write(VrPathFile, paths);
        }

        private static Dictionary<string, object> VrPaths()
        {
            return File.Exists(VrPathFile) ? JsonFile.Read(VrPathFile)
                : new Dictionary<string, object> { { "jsonid", "vrpathreg" }, { "version", 1 } };
        }

        // external_drivers may be null.
        private static List<string> Drivers(Dictionary<string, object> paths)
        {
            var list = JsonFile.Get(paths, "external_drivers") as object[];
            return list == null ? new List<string>() : list.OfType<string>().ToList();
        }

        private static bool IsAlvrDriver(string folder)
        {
            try { return JsonFile.Get(JsonFile.Read(Path.Combine(folder, "driver.vrdrivermanifest")), "name") as string == DriverName; }
            catch { return false; }
        }

        private static bool SameFolder(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// session.json: each property reads or writes its value in the tree (paths under
    /// session_settings), Save writes the whole tree back.
    /// </summary>
    internal class AlvrSession
    {
        /// <summary>
        /// Width of one eye of the widest Quest panel (Quest 3).
        /// </summary>
        public const int QuestPanelWidth = 2064;
        /// <summary>
        /// Widest picture H264 encodes.
        /// </summary>
        public const int H264MaxWidth = 4096;

        private static readonly Dictionary<string, string> ControllersByModel = new Dictionary<string, string>
        {
            { "Quest 2", "Quest2Touch" }, { "Quest 3", "Quest3Plus" }, { "Quest 3S", "Quest3Plus" }, { "Quest Pro", "QuestPro" },
        };

        private readonly string path;
        private readonly Dictionary<string, object> root;

        private AlvrSession(string path)
        {
            this.path = path;
            root = JsonFile.Read(path);
        }

        public static AlvrSession Load(string path) { return new AlvrSession(path); }

        public void Save() { JsonFile.Write(path, root); }

        private Dictionary<string, object> Node(string dotted)
        {
            return dotted.Split('.').Aggregate(JsonFile.Child(root, "session_settings"), JsonFile.Child);
        }

        // An enum is {"variant": name, name: data}; a switch is {"enabled": bool, "content": {...}}.
        private string Variant(string dotted) { return Node(dotted)["variant"] as string; }
        private void SetVariant(string dotted, string name) { Node(dotted)["variant"] = name; }
        private bool Enabled(string dotted) { return Equals(Node(dotted)["enabled"], true); }
        private void SetEnabled(string dotted, bool on) { Node(dotted)["enabled"] = on; }

        public double Fps
        {
            get { return Convert.ToDouble(Node("video")["preferred_fps"]); }
            set { Node("video")["preferred_fps"] = value; }
        }

        /// <summary>
        /// The constant bitrate; setting it also selects the constant mode.
        /// </summary>
        public int BitrateMbps
        {
            get { return Convert.ToInt32(Node("video.bitrate.mode")["ConstantMbps"]); }
            set { SetVariant("video.bitrate.mode", "ConstantMbps"); Node("video.bitrate.mode")["ConstantMbps"] = value; }
        }

        public string Codec
        {
            get { return Variant("video.preferred_codec"); }
            set { SetVariant("video.preferred_codec", value); }
        }

        /// <summary>
        /// Width of one eye in pixels, 0 for the automatic size (ALVR's Scale variant).
        /// </summary>
        public int EyeWidth
        {
            get { return Variant("video.transcoding_view_resolution") == "Absolute" ? Convert.ToInt32(Node("video.transcoding_view_resolution.Absolute")["width"]) : 0; }
            set
            {
                SetVariant("video.transcoding_view_resolution", value > 0 ? "Absolute" : "Scale");
                if (value > 0) Node("video.transcoding_view_resolution.Absolute")["width"] = value;
            }
        }

        public bool GameAudio { get { return Enabled("audio.game_audio"); } set { SetEnabled("audio.game_audio", value); } }
        public bool Microphone { get { return Enabled("audio.microphone"); } set { SetEnabled("audio.microphone", value); } }
        public bool HandSkeleton { get { return Enabled("headset.controllers.content.hand_skeleton"); } set { SetEnabled("headset.controllers.content.hand_skeleton", value); } }
        public bool Foveation { get { return Enabled("video.foveated_encoding"); } set { SetEnabled("video.foveated_encoding", value); } }
        public bool BodyTracking { get { return Enabled("headset.body_tracking"); } set { SetEnabled("headset.body_tracking", value); } }

        /// <summary>
        /// Recentering off keeps the guardian's origin between sessions, so tracker calibration is
        /// kept. Switching it off again restores ALVR's default recentering.
        /// </summary>
        public bool ZoneMemory
        {
            get { return Variant("headset.position_recentering_mode") == "Disabled" && Variant("headset.rotation_recentering_mode") == "Disabled"; }
            set
            {
                if (value == ZoneMemory) return;
                SetVariant("headset.position_recentering_mode", value ? "Disabled" : "LocalFloor");
                SetVariant("headset.rotation_recentering_mode", value ? "Disabled" : "Yaw");
            }
        }

        public int WebServerPort { get { return Convert.ToInt32(Node("connection")["web_server_port"]); } }

        private Dictionary<string, object> Clients { get { return JsonFile.Child(root, "client_connections"); } }

        /// <summary>
        /// Hostname of each known headset → its manual IP, "" when none.
        /// </summary>
        public Dictionary<string, string> WifiClients
        {
            get { return Clients.ToDictionary(c => c.Key, c => ManualIps((Dictionary<string, object>)c.Value).FirstOrDefault() ?? ""); }
        }

        private static IEnumerable<string> ManualIps(Dictionary<string, object> client)
        {
            return (JsonFile.Get(client, "manual_ips") as object[] ?? new object[0]).OfType<string>();
        }

        /// <summary>
        /// Both eyes side by side; in automatic size, the Quest panel times ALVR's scale (0 when the
        /// file holds no scale).
        /// </summary>
        public int EncodedWidth
        {
            get
            {
                if (EyeWidth > 0) return EyeWidth * 2;
                object scale = JsonFile.Get(Node("video.transcoding_view_resolution"), "Scale");
                return scale == null ? 0 : (int)Math.Round(2 * QuestPanelWidth * Convert.ToDouble(scale));
            }
        }

        /// <summary>
        /// Meta's super sampling filter on the headset. Switching it on keeps a Quality setting.
        /// </summary>
        public bool SuperSampling
        {
            get { return Enabled("video.clientside_post_processing") && Variant("video.clientside_post_processing.content.super_sampling") != "Disabled"; }
            set
            {
                if (value) SetEnabled("video.clientside_post_processing", true);
                if (value != (Variant("video.clientside_post_processing.content.super_sampling") != "Disabled"))
                    SetVariant("video.clientside_post_processing.content.super_sampling", value ? "Normal" : "Disabled");
            }
        }

        /// <summary>
        /// UDP, the protocol for Wi-Fi.
        /// </summary>
        public bool PrepareWifiStream()
        {
            if (Variant("connection.stream_protocol") == "Udp") return false;
            SetVariant("connection.stream_protocol", "Udp");
            return true;
        }

        /// <summary>
        /// A trusted entry for the headset, with the IP as its manual IP when one is given.
        /// </summary>
        public bool PrepareWifiClient(string hostname, string ip)
        {
            object o;
            bool changed = !Clients.TryGetValue(hostname, out o);
            var client = changed ? new Dictionary<string, object>
            {
                { "display_name", hostname }, { "current_ip", null }, { "manual_ips", new object[0] },
                { "trusted", true }, { "connection_state", "Disconnected" },
            } : (Dictionary<string, object>)o;
            Clients[hostname] = client;
            if (!Equals(client["trusted"], true)) { client["trusted"] = true; changed = true; }
            if (!string.IsNullOrEmpty(ip) && !ManualIps(client).SequenceEqual(new[] { ip })) { client["manual_ips"] = new object[] { ip }; changed = true; }
            return changed;
        }

        public void ClearManualIp(string hostname)
        {
            object o;
            if (Clients.TryGetValue(hostname, out o)) ((Dictionary<string, object>)o)["manual_ips"] = new object[0];
        }

        /// <summary>
        /// The controllers ALVR emulates follow the headset model; an unknown model changes nothing.
        /// </summary>
        public bool MatchHeadset(string model)
        {
            string mode;
            if (model == null || !ControllersByModel.TryGetValue(model, out mode)
                || Variant("headset.controllers.content.emulation_mode") == mode) return false;
            SetVariant("headset.controllers.content.emulation_mode", mode);
            return true;
        }

        /// <summary>
        /// H264 can't encode a picture wider than 4096 px: HEVC takes over.
        /// </summary>
        public bool FixCodecForWidth()
        {
            if (Codec != "H264" || EncodedWidth <= H264MaxWidth) return false;
            Codec = "Hevc";
            return true;
        }
    }

    /// <summary>
    /// The settings page's values. EyeWidth 0 is automatic; HeadsetIp null leaves the headset's IP
    /// alone and "" clears it.
    /// </summary>
    internal class AlvrValues
    {
        public int Fps, Bitrate, EyeWidth;
        public string Codec, HeadsetIp;
        public bool GameAudio, Mic, Skeleton, Foveation, ZoneMemory;

        public void ApplyTo(AlvrSession s)
        {
            s.Fps = Fps;
            s.BitrateMbps = Bitrate;
            s.Codec = Codec;
            s.EyeWidth = EyeWidth;
            s.GameAudio = GameAudio;
            s.Microphone = Mic;
            s.HandSkeleton = Skeleton;
            s.Foveation = Foveation;
            s.ZoneMemory = ZoneMemory;
            // Beyond the headset's panel, Meta's filter brings the picture down to it.
            s.SuperSampling = EyeWidth > AlvrSession.QuestPanelWidth;
            if (HeadsetIp == "") s.ClearManualIp(MainForm.SunClientHostname);
            else if (HeadsetIp != null) s.PrepareWifiClient(MainForm.SunClientHostname, HeadsetIp);
        }
    }

    /// <summary>
    /// Named sets of values, as one JSON object (name → values) in the given file.
    /// </summary>
    internal class PresetStore
    {
        private readonly string path;
        private readonly SortedDictionary<string, AlvrValues> presets = new SortedDictionary<string, AlvrValues>(StringComparer.CurrentCultureIgnoreCase);

        public PresetStore(string path)
        {
            this.path = path;
            if (File.Exists(path))
                foreach (var kv in new JavaScriptSerializer().Deserialize<Dictionary<string, AlvrValues>>(File.ReadAllText(path)))
                    presets[kv.Key] = kv.Value;
        }

        public IEnumerable<string> Names { get { return presets.Keys; } }

        public void Save(string name, AlvrValues values) { presets[name] = values; Write(); }

        public AlvrValues Get(string name)
        {
            AlvrValues v;
            return presets.TryGetValue(name, out v) ? v : null;
        }

        public void Delete(string name) { presets.Remove(name); Write(); }

        private void Write() { JsonFile.Write(path, presets); }
    }
}

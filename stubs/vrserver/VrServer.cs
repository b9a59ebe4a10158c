/*
 * Stand-in for SteamVR's server (vrserver.exe) with ALVR's driver loaded. While it runs, a process
 * named "vrserver" exists, so SunQuest sees SteamVR running. It finds the ALVR folder among the
 * external_drivers of %LOCALAPPDATA%\openvr\openvrpaths.vrpath (the folder whose
 * driver.vrdrivermanifest names alvr_server), reads the web server port, frame rate, bitrate and
 * codec from its session.json, and serves ALVR's web API on 127.0.0.1:<port>:
 * - websocket GET /api/events: a StatisticsSummary event each second, fps and bitrate from the
 *   session, fixed latencies for the simulated link; a line "field=value" in
 *   $SUNQUEST_STANDIN/vrserver/stats (read each second) overrides any data field;
 * - POST /api/dashboard-request: "StartRecording" and "StopRecording" answer 200, the stop writing
 *   recording.<date>.<time>.<h264|h265|av1> in the ALVR folder; any other request 400.
 * Every request needs the header X-ALVR: true (403 without it).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    internal static class VrServer
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static string alvrFolder, extension;
        static double fps, mbps;
        static DateTime? recordingSince;

        [DllImport("libc")]
        static extern int execv(string path, string[] argv);

        static void Main()
        {
            // Mono names the process after its runtime (mono-sgen): it restarts itself, same
            // process id, through a copy of the runtime named vrserver, as SteamVR's server is named.
            string running = Process.GetCurrentProcess().MainModule.FileName;
            if (Path.GetFileNameWithoutExtension(running) != "vrserver")
            {
                string self = Assembly.GetEntryAssembly().Location;
                string runtime = Path.Combine(Path.GetDirectoryName(self), "vrserver");
                if (!File.Exists(runtime)) File.Copy(running, runtime);
                execv(runtime, new[] { runtime, self, null });
            }
            alvrFolder = FindAlvr();
            if (alvrFolder == null)
            {
                // SteamVR runs without the driver: no web server.
                Console.WriteLine("vrserver: no alvr_server driver in openvrpaths.vrpath, running without ALVR.");
                Thread.Sleep(Timeout.Infinite);
            }
            string sessionPath = Path.Combine(alvrFolder, "session.json");
            var session = File.Exists(sessionPath) ? Json.DeserializeObject(File.ReadAllText(sessionPath)) : null;
            int port = Convert.ToInt32(Get(session, "session_settings", "connection", "web_server_port") ?? 8082);
            fps = Convert.ToDouble(Get(session, "session_settings", "video", "preferred_fps") ?? 72);
            mbps = Convert.ToDouble(Get(session, "session_settings", "video", "bitrate", "mode", "ConstantMbps") ?? 30);
            string codec = Get(session, "session_settings", "video", "preferred_codec", "variant") as string;
            extension = codec == "Hevc" ? "h265" : codec == "AV1" ? "av1" : "h264";

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("vrserver: ALVR in " + alvrFolder + ", web server on 127.0.0.1:" + port + " (" + fps + " fps, " + mbps + " Mbit/s)");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static string FindAlvr()
        {
            string vrpath = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\openvr\openvrpaths.vrpath");
            if (!File.Exists(vrpath)) return null;
            foreach (var folder in Get(Json.DeserializeObject(File.ReadAllText(vrpath)), "external_drivers") as object[] ?? new object[0])
            {
                string manifest = Path.Combine(folder as string ?? "", "driver.vrdrivermanifest");
                if (File.Exists(manifest) && Get(Json.DeserializeObject(File.ReadAllText(manifest)), "name") as string == "alvr_server")
                    return (string)folder;
            }
            return null;
        }

        // Value at a path of keys in a deserialised JSON tree, or null.
        static object Get(object node, params string[] path)
        {
            foreach (string key in path)
                if (!(node is Dictionary<string, object> d) || !d.TryGetValue(key, out node)) return null;
            return node;
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var head = new StringBuilder();
                    while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
                    {
                        int b = stream.ReadByte();
                        if (b < 0) return;
                        head.Append((char)b);
                    }
                    var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string line in lines)
                        if (line.IndexOf(':') > 0) headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
                    string request = lines[0].Substring(0, lines[0].LastIndexOf(' ')), value;

                    if (!headers.TryGetValue("X-ALVR", out value) || value != "true") Answer(stream, "403 Forbidden");
                    else if (request == "GET /api/events" && headers.TryGetValue("Sec-WebSocket-Key", out value)) Events(stream, value);
                    else if (request == "POST /api/dashboard-request")
                    {
                        if (headers.TryGetValue("Expect", out value) && value == "100-continue") Send(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                        var body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
                        for (int n = 0, r; n < body.Length; n += r)
                            if ((r = stream.Read(body, n, body.Length - n)) <= 0) return;
                        Answer(stream, Dashboard(Encoding.UTF8.GetString(body)));
                    }
                    else Answer(stream, "404 Not Found");
                }
                catch (IOException) { }  // client gone
            }
        }

        static string Dashboard(string body)
        {
            object name;
            try { name = Json.DeserializeObject(body); }
            catch (ArgumentException) { return "400 Bad Request"; }
            if ("StartRecording".Equals(name)) recordingSince = DateTime.Now;
            else if ("StopRecording".Equals(name))
            {
                if (recordingSince != null)
                {
                    // A start code and an access unit delimiter per frame recorded: a raw stream of
                    // the recording's length.
                    int frames = Math.Max(1, (int)((DateTime.Now - recordingSince.Value).TotalSeconds * fps));
                    var bytes = new byte[frames * 6];
                    for (int i = 0; i < bytes.Length; i += 6) { bytes[i + 3] = 1; bytes[i + 4] = 9; bytes[i + 5] = 0xF0; }
                    string file = Path.Combine(alvrFolder, "recording." + recordingSince.Value.ToString("yyyy-MM-dd.HH-mm-ss") + "." + extension);
                    File.WriteAllBytes(file, bytes);
                    Console.WriteLine("vrserver: recording written to " + file);
                }
                recordingSince = null;
            }
            else return "400 Bad Request";
            Console.WriteLine("vrserver: " + name);
            return "200 OK";
        }

        static void Answer(Stream stream, string status)
        {
            Send(stream, "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        }

        static void Send(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // RFC 6455 handshake, then one unmasked text frame each second until the client closes.
        static void Events(Stream stream, string key)
        {
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Send(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            bool closed = false;
            // The client's frames are read only to notice a close or the end of the connection.
            new Thread(() =>
            {
                try { while (SkipFrame(stream)) { } } catch (IOException) { }
                closed = true;
            }) { IsBackground = true }.Start();

            double packetsTotal = 0, lostTotal = 0, mbytesTotal = 0;
            while (!closed)
            {
                var data = new Dictionary<string, object>
                {
                    { "client_fps", fps }, { "server_fps", fps },
                    { "total_latency_ms", 45.0 }, { "network_latency_ms", 6.0 }, { "encode_latency_ms", 8.0 }, { "decode_latency_ms", 7.0 },
                    { "video_mbits_per_sec", mbps }, { "video_packets_per_sec", Math.Round(mbps * 1e6 / 8 / 1400) }, { "packets_lost_per_sec", 0.0 },
                    { "battery_hmd", 100.0 }, { "hmd_plugged", false },
                };
                string overrides = Path.Combine(Environment.GetEnvironmentVariable("SUNQUEST_STANDIN") ?? "", "vrserver", "stats");
                if (File.Exists(overrides))
                    foreach (string line in File.ReadAllLines(overrides))
                    {
                        var kv = line.Split(new[] { '=' }, 2);
                        if (kv.Length < 2) continue;
                        double d;
                        data[kv[0].Trim()] = double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : kv[1].Trim() == "true";
                    }
                data["video_packets_total"] = packetsTotal += Convert.ToDouble(data["video_packets_per_sec"]);
                data["packets_lost_total"] = lostTotal += Convert.ToDouble(data["packets_lost_per_sec"]);
                data["video_mbytes_total"] = mbytesTotal += Convert.ToDouble(data["video_mbits_per_sec"]) / 8;

                var message = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
                {
                    { "timestamp", DateTime.Now.ToString("HH:mm:ss.fff") },
                    { "event_type", new Dictionary<string, object> { { "id", "StatisticsSummary" }, { "data", data } } },
                }));
                var frame = new List<byte> { 0x81 };
                if (message.Length < 126) frame.Add((byte)message.Length);
                else frame.AddRange(new byte[] { 126, (byte)(message.Length >> 8), (byte)message.Length });
                frame.AddRange(message);
                stream.Write(frame.ToArray(), 0, frame.Count);
                Thread.Sleep(1000);
            }
            stream.Write(new byte[] { 0x88, 0 }, 0, 2);
        }

        // Reads one client frame; false at a close frame or the end of the connection.
        static bool SkipFrame(Stream stream)
        {
            int b0 = stream.ReadByte(), b1 = stream.ReadByte();
            if (b1 < 0 || (b0 & 0x0F) == 8) return false;
            long length = b1 & 0x7F;
            int extra = length == 126 ? 2 : length == 127 ? 8 : 0;
            if (extra > 0) length = 0;
            for (int i = 0; i < extra; i++) length = length << 8 | (uint)stream.ReadByte();
            if ((b1 & 0x80) != 0) length += 4;  // mask
            for (; length > 0; length--) if (stream.ReadByte() < 0) return false;
            return true;
        }
    }
}

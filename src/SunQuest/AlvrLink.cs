/*
 * Link to ALVR's web server on 127.0.0.1:Port. A background thread keeps the events websocket
 * open, reconnecting by itself after an error or a port change, and keeps the last
 * StatisticsSummary with the time it came in; Latest gives it while it is fresh. Request posts a
 * dashboard request without data (StartRecording, StopRecording).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SunQuest
{
    internal static class AlvrLink
    {
        /// <summary>
        /// The session's web_server_port; ALVR's default until MainForm reads the session. The
        /// link notices a change within a second and reconnects on the new port.
        /// </summary>
        public static volatile int Port = 8082;
        private static readonly object sync = new object();
        private static AlvrStats latest;
        private static DateTime latestAt = DateTime.MinValue;
        private static Thread thread;

        /// <summary>
        /// The last statistics, or null when none came in the last 3 s (no stream, or the server
        /// stopped).
        /// </summary>
        public static AlvrStats Latest
        {
            get { lock (sync) return (DateTime.UtcNow - latestAt).TotalSeconds < 3 ? latest : null; }
        }

        // Lance le lien en arrière-plan ; un second appel ne fait rien.
        public static void Start()
        {
            if (thread != null) return;
            thread = new Thread(Loop) { IsBackground = true, Name = "AlvrLink" };
            thread.Start();
        }

        /// <summary>
        /// Posts a request without data, sent as a bare JSON string. Returns null when ALVR
        /// answers 200, else the error text (refused connection, 400…).
        /// </summary>
        public static string Request(string name)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/api/dashboard-request");
                req.Method = "POST";
                req.Headers["X-ALVR"] = "true";
                req.ContentType = "application/json";
                req.Timeout = 5000;
                byte[] body = Encoding.UTF8.GetBytes("\"" + name + "\"");
                using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return resp.StatusCode == HttpStatusCode.OK ? null : (int)resp.StatusCode + " " + resp.StatusDescription;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // One connection at a time; any failure or a port change closes it, and a new one is tried
        // 1 s later.
        static void Loop()
        {
            var buffer = new byte[8192];
            while (true)
            {
                int port = Port;
                try
                {
                    using (var ws = new ClientWebSocket())
                    {
                        ws.Options.SetRequestHeader("X-ALVR", "true");
                        if (!ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/api/events"), CancellationToken.None).Wait(5000))
                            throw new TimeoutException();
                        var message = new MemoryStream();
                        while (true)
                        {
                            var receive = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            // Waits by steps of 1 s so a new port is noticed even when nothing comes.
                            while (!receive.Wait(1000) && Port == port) { }
                            if (Port != port) break;
                            var r = receive.Result;
                            if (r.MessageType == WebSocketMessageType.Close) break;
                            message.Write(buffer, 0, r.Count);
                            if (!r.EndOfMessage) continue;
                            Read(Encoding.UTF8.GetString(message.ToArray()));
                            message.SetLength(0);
                        }
                    }
                }
                catch { }
                Thread.Sleep(1000);
            }
        }

        // {"timestamp": …, "event_type": {"id": "StatisticsSummary", "data": {…}}}; other events are ignored.
        static void Read(string json)
        {
            var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            object v;
            var type = root != null && root.TryGetValue("event_type", out v) ? v as Dictionary<string, object> : null;
            if (type == null || !type.TryGetValue("id", out v) || (v as string) != "StatisticsSummary") return;
            var data = type.TryGetValue("data", out v) ? v as Dictionary<string, object> : null;
            if (data == null) return;
            Func<string, double> num = key => data.TryGetValue(key, out object n) && n != null
                ? Convert.ToDouble(n, System.Globalization.CultureInfo.InvariantCulture) : 0;
            var stats = new AlvrStats
            {
                ClientFps = num("client_fps"),
                ServerFps = num("server_fps"),
                LatencyMs = num("total_latency_ms"),
                NetworkMs = num("network_latency_ms"),
                Mbps = num("video_mbits_per_sec"),
                LostPerSec = num("packets_lost_per_sec"),
            };
            lock (sync) { latest = stats; latestAt = DateTime.UtcNow; }
        }
    }

    // Chiffres d'un StatisticsSummary d'ALVR.
    internal class AlvrStats
    {
        public double ClientFps, ServerFps, LatencyMs, NetworkMs, Mbps, LostPerSec;
    }
}

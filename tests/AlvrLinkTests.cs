/*
 * AlvrLink as MainForm uses it, against the SteamVR + ALVR stand-in (stubs/vrserver) started with
 * mono as a child process, on a free port, with its own openvrpaths.vrpath and ALVR folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SunQuest.Tests
{
    public class AlvrLinkTests
    {
        // A temporary ALVR folder registered in a temporary openvrpaths.vrpath, served by the
        // stand-in; disposing kills it and removes the folders.
        sealed class Server : IDisposable
        {
            public readonly int Port = Stand.FreePort();
            public readonly string Alvr;
            readonly string root = Path.Combine(Path.GetTempPath(), "alvrlink-" + Guid.NewGuid().ToString("N"));
            readonly Process process;

            public Server(int fps = 90)
            {
                Alvr = Path.Combine(root, "ALVR");
                Directory.CreateDirectory(Alvr);
                Directory.CreateDirectory(Path.Combine(root, "openvr"));
                File.WriteAllText(Path.Combine(Alvr, "driver.vrdrivermanifest"), "{\"name\": \"alvr_server\"}");
                File.WriteAllText(Path.Combine(Alvr, "session.json"), "{\"session_settings\": {\"connection\": {\"web_server_port\": " + Port
                    + "}, \"video\": {\"preferred_fps\": " + fps + ", \"bitrate\": {\"mode\": {\"variant\": \"ConstantMbps\", \"ConstantMbps\": 150}}}}}");
                File.WriteAllText(Path.Combine(root, "openvr", "openvrpaths.vrpath"),
                    "{\"external_drivers\": [\"" + Alvr + "\"], \"jsonid\": \"vrpathreg\", \"version\": 1}");
                string exe = Path.Combine(Stand.Root, "stubs", "vrserver", "bin", "Release", "vrserver.exe");
                var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                start.EnvironmentVariables["LOCALAPPDATA"] = root;
                process = Process.Start(start);
                process.StandardOutput.ReadLine();  // printed once it listens
            }

            public void Stop()
            {
                if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
            }

            public void Dispose()
            {
                Stop();
                process.Dispose();
                Directory.Delete(root, true);
            }
        }

        // The link gets the session's figures, moves to the new server when the port changes, and
        // Latest empties once that server is gone.
        [Fact]
        public void LatestFollowsTheServer()
        {
            using (var first = new Server())
            using (var second = new Server(72))
            {
                AlvrLink.Port = first.Port;
                AlvrLink.Start();
                Stand.Wait(() => AlvrLink.Latest?.ClientFps == 90, "the first server's statistics");
                Assert.Equal(new[] { 90.0, 150.0 }, new[] { AlvrLink.Latest.ServerFps, AlvrLink.Latest.Mbps });

                AlvrLink.Port = second.Port;
                Stand.Wait(() => AlvrLink.Latest?.ClientFps == 72, "the second server's statistics");
                second.Stop();
                Stand.Wait(() => AlvrLink.Latest == null, "the statistics to go stale");
            }
        }

        // A refused request and a closed port both give a text for the log.
        [Fact]
        public void RequestErrorsGiveText()
        {
            using (var server = new Server())
            {
                AlvrLink.Port = server.Port;
                Assert.Contains("400", AlvrLink.Request("Unknown"));
                server.Stop();
                Assert.False(string.IsNullOrEmpty(AlvrLink.Request("StartRecording")));
            }
        }
    }
}

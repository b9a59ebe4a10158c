/*
 * What the tests share: the window as Program.Main makes it (the INI beside the executable,
 * then MainForm, shown and polled once), its controls reached as a click or a change would reach
 * them, the dialogs it opens answered as a person would, and the stand-ins' state (the folder of
 * $SUNQUEST_STANDIN, the SteamVR stand-in as a process named vrserver).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SunQuest.Tests
{
    internal sealed class Window : IDisposable
    {
        public static readonly string Ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SunQuest.ini");
        public readonly MainForm Form;
        /// <summary>How many dialogs Answer has answered.</summary>
        public int Answered;

        /// <summary>
        /// Starts with these INI lines after the intro and the tutorial are marked seen; tray
        /// starts it as --tray would. Returns once the first poll has filled the status rows.
        /// </summary>
        public Window(string[] ini = null, bool tray = false)
        {
            File.WriteAllLines(Ini, new[] { "Intro=False", "TutorialSeen=True" }.Concat(ini ?? new string[0]));
            Form = new MainForm();
            if (tray) Set("startHidden", true);
            Form.Show();
            Until(() => Get<Label[]>("values").All(v => v.Text != "…"), "the first poll");
        }

        public T Get<T>(string field) { return (T)Member(field).GetValue(Form); }

        public void Set(string field, object value) { Member(field).SetValue(Form, value); }

        static FieldInfo Member(string field) { return typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance); }

        public object Call(string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);
        }

        public string Journal { get { return Get<TextBox>("log").Text; } }

        public string Label(string field) { return Get<Label>(field).Text; }

        /// <summary>A click as WinForms delivers it, on a field's control or on any control.</summary>
        public void Click(string field) { Click(Get<Control>(field)); }

        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>The sidebar button of that page.</summary>
        public void Page(int index)
        {
            Click(Get<NavButton[]>("nav")[Array.IndexOf(Get<int[]>("navPages"), index)]);
        }

        /// <summary>Runs the window's message loop until done, at most 20 s.</summary>
        public void Until(Func<bool> done, string what)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 20000, "Timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Until the action started by RunBusy has ended and shown its result.</summary>
        public void Idle() { Until(() => !Get<bool>("busy"), "the action to end"); Application.DoEvents(); }

        /// <summary>
        /// Answers the next dialog: a message box with result, a file dialog by typing file and
        /// pressing Open.
        /// </summary>
        public void Answer(DialogResult result, string file = null)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm));
                if (dialog == null) return;
                timer.Dispose();
                Answered++;
                if (file == null) { dialog.DialogResult = result; return; }
                List<Control> all = All(dialog).ToList();
                all.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                all.OfType<Button>().First(b => b.Text == "Open").PerformClick();
            };
            timer.Start();
        }

        static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control inner in All(c)) yield return inner;
            }
        }

        public void Dispose()
        {
            Shut(Form);
            File.Delete(Ini);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SunQuest.presets"));
            Stand.Reset();
        }

        // Stops what the window started (timers, headset viewer, tray icon): in the program the
        // process ends with the window, here the next test goes on in the same process.
        public static void Shut(MainForm form)
        {
            foreach (string name in new[] { "timer", "statsTimer", "fxTimer", "previewTimer" })
            {
                var t = (System.Windows.Forms.Timer)Member(name).GetValue(form);
                if (t != null) t.Stop();
            }
            ((DesktopViewer)Member("desktopViewer").GetValue(form)).Stop();
            var tray = (NotifyIcon)Member("tray").GetValue(form);
            if (tray != null) tray.Visible = false;
            form.Dispose();
        }
    }

    internal static class Stand
    {
        public static readonly string State = Environment.GetEnvironmentVariable("SUNQUEST_STANDIN");
        /// <summary>The project's root, above tests/bin/Release.</summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));

        /// <summary>An ALVR session as ALVR writes it, its web server port to fill in.</summary>
        public const string Session = @"{""server_version"":""20.11.1"",""openvr_config"":{""eye_resolution_width"":2144},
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
 ""connection"":{""stream_protocol"":{""variant"":""Tcp""},""web_server_port"":PORT}}}";

        /// <summary>Writes a state file of the stand-ins, relative to their folder.</summary>
        public static void Write(string file, params string[] lines)
        {
            string path = Path.Combine(State, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        public static string Read(string file)
        {
            string path = Path.Combine(State, file);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>A key of the simulated headset as the adb stand-in last wrote it, "" when absent.</summary>
        public static string Headset(string key)
        {
            string line = Read("headset/headset.txt").Split('\n').FirstOrDefault(l => l.StartsWith(key + "="));
            return line == null ? "" : line.Substring(key.Length + 1).Trim();
        }

        /// <summary>SteamVR's settings file, in Steam's folder under ProgramFiles(x86).</summary>
        public static string SteamVrSettings
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), "Steam", "config", "steamvr.vrsettings"); }
        }

        /// <summary>
        /// An ALVR folder in the state folder (driver manifest and session on a free port), for
        /// the INI's AlvrFolder.
        /// </summary>
        public static string Alvr(bool registered = false)
        {
            string folder = Path.Combine(State, "ALVR");
            Write("ALVR/driver.vrdrivermanifest", "{\"name\": \"alvr_server\"}");
            Write("ALVR/session.json", Session.Replace("PORT", FreePort().ToString()));
            if (registered) AlvrInstall.Register(folder);
            return folder;
        }

        public static object At(string file, string dotted)
        {
            object o = JsonFile.Read(file);
            foreach (var k in dotted.Split('.')) o = ((Dictionary<string, object>)o)[k];
            return o;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Started detached, as a person would: Mono names a process that it started itself
        // through a shell by its path, not by "vrserver".
        public static void StartSteamVr()
        {
            using (Process shell = Process.Start(new ProcessStartInfo("bash", "-c \"bash '" + Root + "/stubs/start.sh' vrserver >/dev/null 2>&1 &\"") { UseShellExecute = false }))
                shell.WaitForExit();
            Wait(() => MainForm.IsRunning("vrserver"), "a process named vrserver");
        }

        public static void StopSteamVr()
        {
            foreach (Process p in Process.GetProcessesByName("vrserver"))
                using (p) try { p.Kill(); } catch (InvalidOperationException) { }
            Wait(() => !MainForm.IsRunning("vrserver"), "vrserver to end");
        }

        public static void Wait(Func<bool> done, string what)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>Every stand-in and settings folder emptied, SteamVR stopped.</summary>
        public static void Reset()
        {
            StopSteamVr();
            foreach (string v in new[] { "SUNQUEST_STANDIN", "LOCALAPPDATA", "ProgramFiles(x86)", "XDG_VIDEOS_DIR" })
            {
                string dir = Environment.GetEnvironmentVariable(v);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Lang, Theme and the environment are shared by the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SunQuest.Tests
{
    public class CoreTests
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        internal static object Field(MainForm form, string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Stops what the window started (timers, headset viewer, tray icon): in the program the
        // process ends with the window, here the next test goes on in the same process.
        internal static void Shut(MainForm form)
        {
            foreach (var name in new[] { "timer", "statsTimer", "fxTimer", "previewTimer" })
            {
                var t = Field(form, name) as Timer;
                if (t != null) t.Stop();
            }
            ((DesktopViewer)Field(form, "desktopViewer")).Stop();
            var tray = Field(form, "tray") as NotifyIcon;
            if (tray != null) tray.Visible = false;
            form.Dispose();
        }

        [Fact]
        public void StartOpensTheConnectionPageWithItsStatusRowsAndJournalFilled()
        {
            string ini = Path.Combine(Dir, "SunQuest.ini");
            File.WriteAllText(ini, "Intro=False\nTutorialSeen=True\n");
            var form = new MainForm();
            try
            {
                form.Show();
                var values = (Label[])Field(form, "values");
                var clock = Stopwatch.StartNew();
                while (values.Any(v => v.Text == "…") && clock.ElapsedMilliseconds < 20000) Application.DoEvents();
                Assert.Equal(0, (int)Field(form, "page"));
                Assert.All(values, v => Assert.NotEqual("…", v.Text));
                Assert.Equal("Fermé", values[5].Text);
                Assert.Contains("ADB trouvé", ((TextBox)Field(form, "log")).Text);
            }
            finally { Shut(form); File.Delete(ini); }
        }

        [Fact]
        public void StartInJapaneseWithAThemeShowsTheFixedUiTranslated()
        {
            string ini = Path.Combine(Dir, "SunQuest.ini");
            File.WriteAllText(ini, "Language=ja\nTheme=bleu\nIntro=False\nTutorialSeen=True\n");
            // As Program.Main does before it runs the window.
            var cfg = new Config(ini);
            Theme.Apply(cfg.Theme);
            Lang.Load(cfg.Language);
            var form = new MainForm();
            try
            {
                Assert.Equal("bleu", Theme.Current);
                Assert.Equal("接続", ((MoonButton)Field(form, "btnConnect")).Text);
                Assert.Contains(form.Controls.OfType<NavButton>(), b => b.Text == "設定");
            }
            finally { Shut(form); File.Delete(ini); Lang.Load("fr"); Theme.Apply("noir"); }
        }

        [Fact]
        public void ShotsWriteOnePicturePerPage()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sunquest-shots-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "SunQuest.exe") + "\" --shots \"" + dir + "\"") { UseShellExecute = false }))
                    Assert.True(p.WaitForExit(60000));
                Assert.Equal(new[] { "connexion.png", "corps.png", "guide.png", "parametres.png", "reglages.png", "wifi.png" },
                    Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void ConfigPartialFileKeepsDefaultsAndSurvivesASave()
        {
            string ini = Path.GetTempFileName();
            try
            {
                File.WriteAllText(ini, "Theme=rouge\nIntro=pas un booléen\n");
                var c = new Config(ini);
                Assert.Equal("rouge", c.Theme);
                Assert.Equal("fr", c.Language);
                Assert.Equal("", c.AlvrFolder);
                Assert.True(c.Intro);
                Assert.False(c.TutorialSeen);

                c.Language = "ja";
                c.TutorialSeen = true;
                c.Save();
                var again = new Config(ini);
                Assert.Equal("rouge", again.Theme);
                Assert.Equal("ja", again.Language);
                Assert.True(again.TutorialSeen);
                Assert.Contains("TutorialSeen=True", File.ReadAllText(ini));
            }
            finally { File.Delete(ini); }
        }

        [Fact]
        public void LangTranslatesWholeStringsAndFallsBackToFrench()
        {
            try
            {
                Lang.Load("en");
                Assert.Equal("Connect", Lang.T("Connecter"));
                Assert.Equal("Network: Good", Lang.T("Réseau : Bon"));
                Assert.Equal("Pas dans la table", Lang.T("Pas dans la table"));
                Lang.Load("ja");
                Assert.Equal("接続", Lang.T("Connecter"));
                Lang.Load("xx");
                Assert.Equal("fr", Lang.Code);
                Assert.Equal("Connecter", Lang.T("Connecter"));
            }
            finally { Lang.Load("fr"); }
        }

        [Fact]
        public void SnapshotTellsAReadyDeviceAndAWirelessSerial()
        {
            Assert.False(new Snapshot { Serial = "1WMHH000000000", State = "unauthorized" }.Ready);
            var usb = new Snapshot { Serial = "1WMHH000000000", State = "device" };
            Assert.True(usb.Ready);
            Assert.False(usb.Wireless);
            Assert.True(new Snapshot { Serial = "10.0.0.7:5555", State = "device" }.Wireless);
            Assert.Equal(-1, new Snapshot().Battery);
        }
    }
}

using System;
using System.IO;
using Xunit;

// Lang, Theme and the environment are shared by the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SunQuest.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Config_partial_file_keeps_defaults_and_survives_a_save()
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
        public void Lang_translates_whole_strings_and_falls_back_to_french()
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
        public void Snapshot_tells_a_ready_device_and_a_wireless_serial()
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

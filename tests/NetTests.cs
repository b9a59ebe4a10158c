/*
 * The network side: the Wi-Fi page's advice from the headset's link, its ping test, its firewall
 * button and its advised bitrate written to ALVR, then the headset's announcements as Discovery
 * hears them on its UDP port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SunQuest.Tests
{
    public class NetTests
    {
        // The headset's address is this machine's loopback, so the PC's link reads as none and
        // only the headset's band and speed change the advice.
        [Fact]
        public void WifiPageAdvisesLessOnA24GHzHeadsetLink()
        {
            Stand.Write("headset/headset.txt", "usb=yes");
            using (var w = new Window())
            {
                w.Page(5);
                Assert.Equal("Débit vidéo conseillé : 200 Mbit/s", w.Label("lblAdvice"));
                Assert.DoesNotContain("2,4 GHz", w.Label("lblTips"));
                Stand.Write("headset/headset.txt", "usb=yes",
                    "wifi=SSID: \"Maison\", RSSI: -52, Frequency: 2437, Wi-Fi standard: 11n, Tx Link speed: 144Mbps, Rx Link speed: 144Mbps");
                w.Set("wifiStamp", DateTime.MinValue);
                w.Until(() => w.Label("lblAdvice") == "Débit vidéo conseillé : 30 Mbit/s", "the 2.4 GHz reading");
                Assert.Equal("2,4 GHz (2437 MHz)", w.Get<Label[]>("wifiHsValues")[1].Text);
                Assert.Contains("Le casque est en 2,4 GHz", w.Label("lblTips"));
                // A headset that gives one "Link speed" field, after a comma, shows it as its send speed.
                Stand.Write("headset/headset.txt", "usb=yes", "wifi=SSID: \"Maison\", RSSI: -52, Frequency: 5180, Link speed: 866Mbps");
                w.Set("wifiStamp", DateTime.MinValue);
                w.Until(() => w.Get<Label[]>("wifiHsValues")[4].Text == "envoi 866 · réception 0 Mbit/s", "the single link speed");
            }
        }

        [Fact]
        public void PingTestNeedsTheHeadsetsAddressThenMeasuresIt()
        {
            using (var w = new Window())
            {
                w.Page(5);
                w.Click("btnPing");
                Assert.Equal("Adresse du casque inconnue : ouvre SunQuest dans le casque.", w.Label("lblPing"));
                w.Get<Config>("config").HeadsetIp = "127.0.0.1";
                w.Click("btnPing");
                w.Until(() => w.Get<MoonButton>("btnPing").Enabled, "the 40 pings");
                Assert.Equal(40, w.Get<PingStats>("lastPing").Received);
                Assert.EndsWith(" · 0 % perdus", w.Label("lblPing"));
            }
        }

        [Fact]
        public void OpeningTheFirewallAddsTheRuleForUdpAndTcp()
        {
            using (var w = new Window())
            {
                w.Page(5);
                Assert.Equal("Fermé : le casque risque de ne pas joindre le PC", w.Label("lblFirewall"));
                w.Click("btnFirewall");
                w.Until(() => w.Label("lblFirewall") == "Ouvert pour SunQuest", "the rule");
                string[] rules = Stand.Read("netsh/rules.txt").Trim().Split('\n');
                Assert.Equal(new[] { "protocol=UDP", "protocol=TCP" }, rules.Select(r => r.Split('\t').Last()));
                Assert.All(rules, r => Assert.StartsWith("name=SunQuest (ALVR)\t", r));
            }
        }

        [Fact]
        public void ApplyingTheAdvisedBitrateWritesItToTheSession()
        {
            Stand.Write("headset/headset.txt", "usb=yes");
            string alvr = Stand.Alvr();
            using (var w = new Window(new[] { "AlvrFolder=" + alvr }))
            {
                w.Page(5);
                w.Click("btnApplyBitrate");
                w.Idle();
                string session = AlvrInstall.SessionPath(alvr);
                Assert.Equal("ConstantMbps", Stand.At(session, "session_settings.video.bitrate.mode.variant"));
                Assert.Equal(200, Stand.At(session, "session_settings.video.bitrate.mode.ConstantMbps"));
            }
        }

        // Packets are sent until the listener, bound by its own thread, has heard one: the
        // untagged packet is never taken for an announcement.
        [Fact]
        public void OnlyTaggedAnnouncementsReachAnnounced()
        {
            var names = new List<string>();
            Action<string, IPAddress> heard = (name, ip) => { lock (names) names.Add(name + " " + ip); };
            Discovery.Announced += heard;
            try
            {
                Discovery.Start();
                Discovery.PauseFor(0);
                using (var udp = new UdpClient())
                {
                    byte[] untagged = Packet("XXXX", "intrus.client"), tagged = Packet("ALVR", "sunquest.client");
                    Stand.Wait(() =>
                    {
                        udp.Send(untagged, untagged.Length, "127.0.0.1", Discovery.Port);
                        udp.Send(tagged, tagged.Length, "127.0.0.1", Discovery.Port);
                        Thread.Sleep(200);
                        lock (names) return names.Count > 0;
                    }, "an announcement");
                }
                lock (names) Assert.All(names, n => Assert.Equal("sunquest.client 127.0.0.1", n));
            }
            finally { Discovery.Announced -= heard; }
        }

        // "ALVR" or another tag, then the hostname from byte 24, ended by a zero.
        static byte[] Packet(string tag, string hostname)
        {
            var p = new byte[24 + hostname.Length + 1];
            Encoding.ASCII.GetBytes(tag).CopyTo(p, 0);
            Encoding.ASCII.GetBytes(hostname).CopyTo(p, 24);
            return p;
        }
    }
}

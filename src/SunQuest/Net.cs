/*
 * Listens for the headset's UDP broadcasts on a background thread, reads the Wi-Fi links of the PC
 * and the headset, pings the headset and turns these readings into a 0–3 score with tips and a
 * suggested video bitrate. Discovery keeps the last announcer's address and name behind a lock,
 * and the UI can pause it or subscribe to Announced. NetDiag.GetPcLink, ParseHeadsetWifi and Ping
 * each produce one reading. Advise then combines them, and any of the three may be null. Firewall
 * checks for and adds the inbound rule by running netsh, with one elevation prompt for the add.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SunQuest {
    // Écoute les annonces UDP du casque ("ALVR" + nom d'hôte + port).
    internal static class Discovery {
        /// <summary>
        /// UDP port that Loop binds on all IPv4 interfaces to receive the announcements.
        /// </summary>
        public const int Port = 9943;
        public const string SunHostname = "sunquest.client";
        /// <summary>
        /// Raised from the listener thread, not the UI thread, so handlers that touch controls must
        /// marshal back to the UI themselves.
        /// </summary>
        public static event Action<string, IPAddress> Announced;
        /// <summary>
        /// Written after the lock in Loop is released, so for a moment a reader may pair it with
        /// the LastIp of a neighbouring announcement.
        /// </summary>
        public static volatile string LastHostname;
        private static IPAddress lastIp;
        /// <summary>
        /// Starts at MinValue, so RecentlySeen returns false for any positive window until the
        /// first valid announcement arrives.
        /// </summary>
        private static DateTime lastSeen = DateTime.MinValue;
        private static DateTime pausedUntil = DateTime.MinValue;
        private static readonly object sync = new object();
        private static Thread thread;

        public static IPAddress LastIp { get { lock (sync) return lastIp; } }

        public static bool RecentlySeen(int seconds) {
            lock (sync) return (DateTime.UtcNow - lastSeen).TotalSeconds < seconds;
        }

        // Coupe l'écoute pendant le nombre de secondes donné.
        public static void PauseFor(int seconds) {
            // Overwrites the deadline rather than extending it, so a shorter call made during a
            // longer pause ends the pause sooner.
            lock (sync) pausedUntil = DateTime.UtcNow.AddSeconds(seconds);
        }

        public static void Start() {
            // A second call returns early, so only one listener thread ever binds the port from
            // this class.
            if (thread != null) return;
            // A background thread, so it does not keep the process alive when the forms close.
            thread = new Thread(Loop) { IsBackground = true, Name = "SunQuest annonces du casque" };
            thread.Start();
        }

        // Tant que des processus SteamVR tournent, on libère le port d'annonce.
        private static bool VrStarting() {
            // Returns at the first process name with a running instance, and the Process objects
            // are disposed either way so their handles are not held.
            foreach (string name in new[] { "vrserver", "vrstartup", "vrmonitor", "vrcompositor" }) {
                var ps = System.Diagnostics.Process.GetProcessesByName(name);
                bool any = ps.Length > 0;
                foreach (var p in ps) p.Dispose();
                if (any) return true;
            }
            return false;
        }

        /// <summary>
        /// The socket is rebuilt whenever it is null, so closing it while paused or disposing it is
        /// enough to release the port, and the next pass binds it again.
        /// </summary>
        private static void Loop() {
            UdpClient udp = null;
            while (true) {
                bool paused;
                lock (sync) paused = DateTime.UtcNow < pausedUntil;
                // While a pause is active or the VR processes run, the socket is closed so another
                // program can bind the same port, and the state is checked again every second.
                if (paused || VrStarting()) {
                    if (udp != null) { udp.Close(); udp = null; }
                    Thread.Sleep(1000);
                    continue;
                }
                if (udp == null) {
                    try {
                        udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
                        udp.EnableBroadcast = true;
                        // With this short timeout Receive returns often, so a PauseFor call or a
                        // VR process starting takes effect within about 300 ms.
                        udp.Client.ReceiveTimeout = 300;
                    } catch {
                        // The bind can fail while another program holds the port, so the loop
                        // waits 3 s before trying again instead of spinning.
                        udp = null;
                        Thread.Sleep(3000);
                        continue;
                    }
                }
                try {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    // A timeout throws SocketException, which the catch below swallows, so an idle
                    // network just loops back to the pause check.
                    byte[] p = udp.Receive(ref remote);
                    string name = ParseAnnouncement(p);
                    // Packets without the tag or without a name are ignored and do not update
                    // lastSeen.
                    if (name == null) continue;
                    lock (sync) { lastIp = remote.Address; lastSeen = DateTime.UtcNow; }
                    LastHostname = name;
                    // Copying the delegate first means a handler removed between the null check
                    // and the call cannot cause a NullReferenceException.
                    Action<string, IPAddress> h = Announced;
                    if (h != null) h(name, remote.Address);
                } catch (SocketException) {
                    // timeout normal
                } catch (ObjectDisposedException) {
                    // The socket was disposed under the receive, so it is dropped and rebuilt on
                    // the next pass.
                    udp = null;
                }
            }
        }

        private static string ParseAnnouncement(byte[] p) {
            // "ALVR" en tête, nom d'hôte terminé par un zéro à partir de l'octet 24
            if (p.Length < 25 || p[0] != 'A' || p[1] != 'L' || p[2] != 'V' || p[3] != 'R') return null;
            // The name runs from byte 24 up to the first zero byte or the end of the packet, so a
            // packet with no terminator still yields a name. The length test above requires at
            // least one byte at offset 24.
            int len = 24;
            while (len < p.Length && p[len] != 0) len++;
            // A name made only of spaces trims to empty and makes the method return null.
            string name = Encoding.ASCII.GetString(p, 24, len - 24).Trim();
            return name.Length > 0 ? name : null;
        }
    }

    // --- Réseau : ce qui est branché, le Wi-Fi du casque, et le conseil Wi-Fi ---

    // Le lien réseau côté PC, tel que Windows le voit.
    internal class PcLink {
        /// <summary>
        /// Name must equal the Windows interface name, because ReadWlan matches it against the
        /// "Name" line of netsh to find this adapter's block.
        /// </summary>
        public string Name = "", Description = "";
        public IPAddress Address;      // l'IP utilisée pour joindre le casque
        public bool Wireless;
        public long Mbps;              // débit du lien physique (1000 = câble gigabit)
        public string Band = "";       // Wi-Fi du PC : bande
        public string Radio = "";      // 802.11ac, 802.11ax…
        public int Channel;            // Wi-Fi du PC : canal
        public string Ssid = "";       // nom du réseau Wi-Fi
        public int SignalPercent = -1; // qualité du signal Wi-Fi du PC (0-100)
    }

    // Ce que le casque dit de son lien Wi-Fi (dumpsys wifi).
    internal class HeadsetWifi {
        public string Ssid = "";
        /// <summary>
        /// A value of 0 means "not read": Advise and ParseHeadsetWifi both treat a zero RSSI as
        /// absent.
        /// </summary>
        public int Rssi;          // dBm
        public int FrequencyMHz;  // 2437, 5180, 5955…
        public string Standard = ""; // 11n / 11ac / 11ax / 11be
        public int TxMbps, RxMbps;
        public IPAddress Address;
        public DateTime Time;

        /// <summary>
        /// Example: 2437 gives "2,4 GHz", 5180 gives "5 GHz" and 5955 gives "6 GHz". The comma
        /// spelling matches what ReadWlan writes into PcLink.Band, so Advise can compare the two
        /// bands.
        /// </summary>
        public string Band {
            get {
                if (FrequencyMHz <= 0) return "?";
                if (FrequencyMHz < 4900) return "2,4 GHz";
                if (FrequencyMHz < 5925) return "5 GHz";
                return "6 GHz";
            }
        }
        public string Generation {
            get {
                switch (Standard.ToLowerInvariant()) {
                    case "11be": return "Wi-Fi 7";
                    // 11ax at 5955 MHz gives "Wi-Fi 6E", and at 5180 MHz it gives "Wi-Fi 6".
                    // Unknown standards are returned unchanged.
                    case "11ax": return FrequencyMHz >= 5925 ? "Wi-Fi 6E" : "Wi-Fi 6";
                    case "11ac": return "Wi-Fi 5";
                    case "11n": return "Wi-Fi 4";
                    default: return Standard;
                }
            }
        }
        /// <summary>
        /// Uses the faster direction, so Tx 400 and Rx 600 give 600. It is 0 only when neither
        /// speed was parsed.
        /// </summary>
        public int LinkMbps { get { return Math.Max(TxMbps, RxMbps); } }
    }

    internal class PingStats {
        public int Sent, Received;
        public double AvgMs, MaxMs, JitterMs; // jitter : gigue, l'écart moyen entre deux pings
        /// <summary>
        /// Example: 20 sent and 19 received give 5 %, which is enough for Advise's worst loss tip.
        /// No pings sent gives 0, not NaN.
        /// </summary>
        public double LossPercent { get { return Sent == 0 ? 0 : 100.0 * (Sent - Received) / Sent; } }
    }

    // Note du réseau (0 à 3), débit conseillé et conseils.
    internal class WifiAdvice {
        public int Score;
        public int BitrateMbps;
        public readonly List<string> Tips = new List<string>();

        public string Verdict {
            // Clamps Score into 0..3 before indexing, so an out-of-range score cannot throw.
            get { return new[] { "Mauvais", "Moyen", "Bon", "Excellent" }[Math.Max(0, Math.Min(3, Score))]; }
        }
    }

    // Lecture du réseau + pings + recommandation. Tout passe par netsh et le framework :
    // pas d'API WinRT ni d'admin requis pour lire.
    internal static class NetDiag {
        // L'interface utilisée pour joindre le casque : si on a son IP, association UDP pour
        // voir quelle carte part vers elle. Sinon, une interface avec passerelle par défaut,
        // de préférence filaire.
        public static PcLink GetPcLink(IPAddress headset) {
            // Connecting a UDP socket sends no packet. It only makes Windows pick a route, and the
            // chosen local address tells which adapter faces the headset.
            IPAddress preferred = null;
            if (headset != null) {
                try {
                    using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                        s.Connect(headset, 9);
                        preferred = ((IPEndPoint)s.LocalEndPoint).Address;
                    }
                } catch { }
            }

            NetworkInterface best = null;
            IPAddress bestAddr = null;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus != OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue; // VPN, tunnels 6to4…
                IPInterfaceProperties p;
                try { p = ni.GetIPProperties(); } catch { continue; }
                IPAddress addr = null;
                // Takes the last IPv4 address of the interface, unless the routed address appears
                // among them, in which case the loop stops there.
                foreach (UnicastIPAddressInformation u in p.UnicastAddresses) {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    addr = u.Address;
                    if (preferred != null && u.Address.Equals(preferred)) break;
                }
                if (addr == null) continue;
                // Once a routed address is known, only the interface holding it is accepted. The
                // gateway fallback is never reached, so if no listed interface holds it the result
                // is null.
                if (preferred != null) {
                    if (!addr.Equals(preferred)) continue;
                    best = ni; bestAddr = addr; break;
                }
                bool gateway = false;
                foreach (GatewayIPAddressInformation g in p.GatewayAddresses)
                    if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) gateway = true;
                if (!gateway) continue;
                // Without a routed address, the first interface with an IPv4 gateway wins. It is
                // replaced only when it is wireless and a non-wireless one comes later.
                if (best == null || (best.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)) {
                    best = ni; bestAddr = addr;
                }
            }
            if (best == null) return null;

            // Speed is in bits per second, so 1 000 000 000 becomes 1000. For wireless links
            // ReadWlan may then overwrite it with the receive rate.
            var link = new PcLink {
                Name = best.Name,
                Description = best.Description,
                Address = bestAddr,
                Wireless = best.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                Mbps = best.Speed > 0 ? best.Speed / 1000000 : 0,
            };
            // The Wi-Fi fields are filled only for wireless links and stay empty, or -1 for the
            // signal, on cables.
            if (link.Wireless) ReadWlan(link);
            return link;
        }

        // "netsh wlan show interfaces" donne tout du Wi-Fi du PC, mais les libellés changent
        // selon la langue : on reconnaît les clés en français et en anglais, et on ne lit que
        // le bloc de l'interface voulue.
        private static void ReadWlan(PcLink link) {
            // On failure Run returns an empty string, so no line matches and the link keeps its
            // defaults.
            string txt = Run("netsh", "wlan show interfaces");
            bool myBlock = false;
            foreach (string line in txt.Split('\n')) {
                // Splits on " : " and not on ":", so a value that contains colons, such as a MAC
                // address, stays whole.
                int colon = line.IndexOf(" : ", StringComparison.Ordinal);
                if (colon < 0) continue;
                string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                string value = line.Substring(colon + 3).Trim();
                // Each "Name" line starts a new interface block, and the lines after it are read
                // only if that name matches this adapter.
                if (key == "nom" || key == "name") {
                    myBlock = string.Equals(value, link.Name, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!myBlock) continue;
                if (key == "ssid") link.Ssid = value;
                else if (key.Contains("radio")) link.Radio = value;
                else if (key.StartsWith("band")) link.Band = value.Replace("2.4", "2,4");
                else if (key == "canal" || key == "channel") { int c; if (int.TryParse(value, out c)) link.Channel = c; }
                else if (key.Contains("ception") || key.Contains("receive")) {
                    // "ception" matches the French receive label after lowercasing. The first
                    // number on the line replaces the Speed reported by Windows.
                    int m; if (int.TryParse(Regex.Match(value, @"\d+").Value, out m)) link.Mbps = m;
                }
                else if (key == "signal") { int s; if (int.TryParse(value.TrimEnd('%', ' '), out s)) link.SignalPercent = s; }
            }
            // When netsh gives no band, it is inferred from the channel: channels up to 14 mean
            // 2.4 GHz, and anything higher is assumed to be 5 GHz.
            if (link.Band == "" && link.Channel > 0) link.Band = link.Channel <= 14 ? "2,4 GHz" : "5 GHz";
        }

        // La ligne mWifiInfo de dumpsys wifi : "SSID: "x", BSSID: …, RSSI: -64, Frequency:
        // 5180, … Tx Link speed: 400Mbps, Rx Link speed: 600Mbps, … Wi-Fi standard: 11ax,
        // … IP: /…" : on pioche champ par champ.
        public static HeadsetWifi ParseHeadsetWifi(string dumpsys) {
            string line = null;
            // Only the first line containing mWifiInfo is parsed, and the result is null when
            // there is none.
            foreach (string l in dumpsys.Split('\n')) if (l.Contains("mWifiInfo")) { line = l; break; }
            if (line == null) return null;
            var h = new HeadsetWifi { Time = DateTime.UtcNow };
            // Returns the first capture group, or an empty string when the pattern does not match,
            // so each TryParse below simply fails and leaves the field at 0.
            Func<string, string> grab = pattern => {
                Match m = Regex.Match(line, pattern);
                return m.Success ? m.Groups[1].Value : "";
            };
            // Captures up to the first quote or comma, with or without surrounding quotes.
            h.Ssid = grab("SSID: \"?([^\",]*)\"?,");
            h.Standard = grab("Wi-Fi standard: (\\w+)");
            int num;
            if (int.TryParse(grab("RSSI: (-?\\d+)"), out num)) h.Rssi = num;
            if (int.TryParse(grab("Frequency: (\\d+)"), out num)) h.FrequencyMHz = num;
            // The lookbehind skips fields that read "Supported Tx/Rx Link speed", so only the
            // current link speed is kept.
            if (int.TryParse(grab("(?<!Supported )Tx Link speed: (\\d+)"), out num)) h.TxMbps = num;
            if (int.TryParse(grab("(?<!Supported )Rx Link speed: (\\d+)"), out num)) h.RxMbps = num;
            // This fallback fills TxMbps only when no Tx speed was found, from a "Link speed:" not
            // preceded by a word and a space (", Link speed:" is taken, "Tx Link speed:" is not).
            if (h.TxMbps <= 0 && int.TryParse(grab("(?<!\\w )Link speed: (\\d+)"), out num)) h.TxMbps = num;
            IPAddress ip;
            if (IPAddress.TryParse(grab("IP: /([\\d.]+)"), out ip)) h.Address = ip;
            // The line is rejected when both frequency and RSSI are missing or zero, so an SSID
            // alone is not enough to count as a reading.
            return h.FrequencyMHz > 0 || h.Rssi != 0 ? h : null;
        }

        /// <summary>
        /// Blocks the caller for up to about 1.03 s per echo, for example about 10 s for 10 echoes
        /// to a sleeping headset.
        /// </summary>
        public static PingStats Ping(IPAddress ip, int count) {
            var st = new PingStats();
            var lats = new List<double>();
            using (var p = new Ping()) {
                for (int i = 0; i < count; i++) {
                    // Sent is counted before the try, so an exception from Send counts as a lost
                    // ping, just like a timeout.
                    st.Sent++;
                    try {
                        PingReply r = p.Send(ip, 1000);
                        if (r.Status == IPStatus.Success) {
                            st.Received++;
                            lats.Add(r.RoundtripTime);
                        }
                    } catch { }
                    Thread.Sleep(30);
                }
            }
            // With no replies, the average, maximum and jitter stay 0, and only Sent, Received and
            // LossPercent carry meaning.
            if (lats.Count == 0) return st;
            double sum = 0, gap = 0;
            for (int i = 0; i < lats.Count; i++) {
                sum += lats[i];
                st.MaxMs = Math.Max(st.MaxMs, lats[i]);
                if (i > 0) gap += Math.Abs(lats[i] - lats[i - 1]);
            }
            st.AvgMs = sum / lats.Count;
            // Jitter is the mean gap between consecutive replies. For example, 10, 14 and 12 ms
            // give gaps of 4 and 2, so jitter is 3, the average 12 and the maximum 14.
            st.JitterMs = lats.Count > 1 ? gap / (lats.Count - 1) : 0;
            return st;
        }

        // Débit vidéo prudent en fonction du débit physique du lien sans fil.
        private static int BitrateForLink(int linkMbps) {
            // Thresholds run from the highest down, so 866 Mbit/s gives 150 and 399 gives 80.
            // Anything under 200, including 0, gives 30.
            if (linkMbps >= 1700) return 250;
            if (linkMbps >= 1100) return 200;
            if (linkMbps >= 800) return 150;
            if (linkMbps >= 550) return 120;
            if (linkMbps >= 350) return 80;
            if (linkMbps >= 200) return 50;
            return 30;
        }

        // Les conseils : chaque problème abaisse la note (0 = mauvais, 3 = excellent).
        public static WifiAdvice Advise(PcLink pc, HeadsetWifi hs, PingStats ping) {
            var a = new WifiAdvice { Score = 3 };
            // Each problem can only lower the score, to the smallest value seen. For example, a PC
            // on Wi-Fi (1) plus an RSSI of -65 (2) leaves 1, shown as "Moyen". Tips added with
            // Tips.Add alone do not change the score.
            Action<int, string> bad = (score, tip) => { a.Score = Math.Min(a.Score, score); a.Tips.Add(tip); };

            if (pc == null)
                bad(0, "Le PC n'a pas de réseau : branche-le à ta box ou à ton routeur.");
            else if (pc.Wireless)
                bad(1, "Le PC est en Wi-Fi : relie-le à la box ou au routeur par un câble Ethernet. C'est le réglage qui change le plus la qualité.");
            else if (pc.Mbps > 0 && pc.Mbps < 1000)
                bad(1, "Le câble Ethernet du PC tourne à " + pc.Mbps + " Mbit/s : prends un câble catégorie 5e ou mieux, branché sur un port gigabit.");

            // A missing headset reading only adds a tip, with no penalty. The bitrate then depends
            // only on whether the PC is wireless.
            if (hs == null) {
                a.Tips.Add("Appaire le casque sans fil pour voir son Wi-Fi (bande, signal, vitesse).");
            } else {
                if (hs.FrequencyMHz > 0 && hs.FrequencyMHz < 4900)
                    bad(0, "Le casque est en 2,4 GHz : connecte-le au réseau 5 GHz (ou 6 GHz) de ta box.");
                if (hs.Rssi != 0 && hs.Rssi < -70)
                    bad(0, "Signal très faible (" + hs.Rssi + " dBm) : joue dans la même pièce que le routeur.");
                else if (hs.Rssi != 0 && hs.Rssi < -62)
                    bad(2, "Signal moyen (" + hs.Rssi + " dBm) : rapproche le routeur, ou joue dans sa pièce, sans mur entre vous.");
                if (hs.LinkMbps > 0 && hs.LinkMbps < 400)
                    bad(1, "Lien du casque lent (" + hs.LinkMbps + " Mbit/s) : un routeur Wi-Fi 6 dédié à la VR change tout.");
                // Compares SSID and the formatted band strings of both sides, which is why
                // ReadWlan rewrites "2.4" with a comma.
                if (pc != null && pc.Wireless && hs.Ssid != "" && pc.Ssid == hs.Ssid && pc.Band == hs.Band)
                    a.Tips.Add("Le PC et le casque partagent le même Wi-Fi : chaque image traverse l'air deux fois.");
            }

            // Loss and jitter are judged only when at least one reply came back. A null ping
            // result adds nothing.
            if (ping != null && ping.Received > 0) {
                if (ping.LossPercent >= 5)
                    bad(0, string.Format(CultureInfo.InvariantCulture, "{0:0} % des pings perdus : le Wi-Fi est saturé ou brouillé (voisins, micro-ondes, autres appareils).", ping.LossPercent));
                else if (ping.LossPercent > 0)
                    bad(2, "Quelques pings perdus : coupe les téléchargements pendant que tu joues.");
                if (ping.JitterMs > 8)
                    bad(1, string.Format(CultureInfo.InvariantCulture, "Latence irrégulière ({0:0} ms de gigue) : change le canal Wi-Fi de la box (en 5 GHz, un canal en 36-48 ou 149-161).", ping.JitterMs));
            } else if (ping != null && ping.Sent > 0) {
                // Pings sent with no reply give a tip but leave the score unchanged.
                a.Tips.Add("Le casque ne répond pas au ping (en veille ?). Mets-le sur la tête et relance le test.");
            }

            // Débit conseillé : sur du sans fil, on le cale sur le lien physique du casque.
            if (hs != null && hs.LinkMbps > 0) {
                int br = BitrateForLink(hs.LinkMbps);
                // Caps follow the base value. For example, an 866 Mbit/s link gives 150, a
                // wireless PC lowers it to 80, and 5 % loss lowers it to 60. BitrateMbps stays 0
                // when neither branch applies.
                if (pc != null && pc.Wireless) br = Math.Min(br, 80);
                if (ping != null && ping.LossPercent >= 5) br = Math.Min(br, 60);
                a.BitrateMbps = br;
            } else if (pc != null && pc.Wireless)
                a.BitrateMbps = 60;

            // The reassurance tip appears only when nothing, not even a neutral tip, was added.
            if (a.Tips.Count == 0) a.Tips.Add("Rien à corriger : ton réseau est prêt pour la VR sans fil.");
            return a;
        }

        private static string Run(string exe, string args) {
            try {
                // Console tools write in the OEM code page, so decoding with it keeps accented
                // French labels readable for the key matching in ReadWlan.
                var si = new ProcessStartInfo(exe, args) {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                };
                using (Process p = Process.Start(si)) {
                    // The output is read to the end before waiting, so a full pipe buffer cannot
                    // stall the child while this thread waits for it to exit.
                    string s = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    return s;
                }
            } catch { return ""; }
        }

        /// <summary>
        /// Returns -1 when the process cannot start. If it is still running after 5 s, reading
        /// ExitCode throws, and that is also caught and returned as -1.
        /// </summary>
        public static int RunExitCode(string exe, string args) {
            try {
                var si = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (Process p = Process.Start(si)) {
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    return p.ExitCode;
                }
            } catch { return -1; }
        }
    }

    // Règle de pare-feu Windows pour ALVR : on ouvre en entrée les ports fixes (9943-9944),
    // en UDP et en TCP, plutôt que des exceptions par programme.
    internal static class Firewall {
        /// <summary>
        /// Must stay the same as the name inside AddRule's command, or HasRule will not find the
        /// rule that AddRule creates.
        /// </summary>
        private const string RuleName = "SunQuest (ALVR)";

        public static bool HasRule() {
            // Exit code 0 counts as the rule existing, and any other code, including -1 from
            // RunExitCode, counts as absent.
            return NetDiag.RunExitCode("netsh", "advfirewall firewall show rule name=\"" + RuleName + "\"") == 0;
        }

        // netsh add rule demande le mode administrateur : on passe par "cmd /c ... & ...",
        // une seule élévation (donc une seule UAC) et on attend la fin avant de vérifier.
        public static bool AddRule() {
            const string add = "netsh advfirewall firewall add rule name=\"SunQuest (ALVR)\" dir=in action=allow profile=any localport=9943-9944 protocol=";
            // "&" runs the TCP command even if the UDP one fails. The "runas" verb only takes
            // effect with UseShellExecute set to true, which is why this does not reuse
            // RunExitCode.
            var si = new ProcessStartInfo("cmd.exe", "/c " + add + "UDP & " + add + "TCP") {
                Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden,
            };
            try {
                // If the wait ends after 20 s with the commands still running, the check below may
                // not see the rule yet.
                using (Process p = Process.Start(si)) p.WaitForExit(20000);
            } catch { return false; } // UAC refusée
            // Success is judged by querying the rule again, not by cmd's exit code, so a rule that
            // already existed also returns true.
            return HasRule();
        }
    }
}

/*
 * The user's settings, kept in SunQuest.ini beside the executable as plain "Key=Value" lines.
 * A missing file, a missing key or a value that does not parse keeps the default, so a first start
 * gets the noir theme, French, the intro and then the tutorial. Save rewrites every key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SunQuest
{
    /// <summary>
    /// Reads the settings once, in the constructor, into public fields that callers change directly
    /// and then write back with Save; the file is not read again after construction. The
    /// constructor parses lines into a case-insensitive dictionary, and Text and Flag take each
    /// field's value from it, with the field's initializer as the fallback.
    /// </summary>
    internal class Config
    {
        private readonly string path;

        public string Theme = "noir", Language = "fr", AlvrFolder = "", HeadsetIp = "", HeadsetModel = "";
        // Premier lancement : démarrage auto, bibliothèque à la connexion, intro puis tutoriel.
        public bool AutoConnect = true, LibraryOnConnect = true, KeepAwake, DesktopViewer, Intro = true, TutorialSeen, BasesAuto;

        public Config(string path)
        {
            this.path = path;
            // With no file, the fields keep their initializers, but path is still kept, so the
            // first Save creates the file.
            if (!File.Exists(path)) return;
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with it are skipped. A line is split at its first
                // '=', so "HeadsetIp=a=b" gives "a=b". A key that repeats keeps its last value.
                if (eq > 0) v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            Theme = Text(v, "Theme", Theme);
            Language = Text(v, "Language", Language);
            AlvrFolder = Text(v, "AlvrFolder", AlvrFolder);
            HeadsetIp = Text(v, "HeadsetIp", HeadsetIp);
            HeadsetModel = Text(v, "HeadsetModel", HeadsetModel);
            AutoConnect = Flag(v, "AutoConnect", AutoConnect);
            LibraryOnConnect = Flag(v, "LibraryOnConnect", LibraryOnConnect);
            KeepAwake = Flag(v, "KeepAwake", KeepAwake);
            DesktopViewer = Flag(v, "DesktopViewer", DesktopViewer);
            Intro = Flag(v, "Intro", Intro);
            TutorialSeen = Flag(v, "TutorialSeen", TutorialSeen);
            BasesAuto = Flag(v, "BasesAuto", BasesAuto);
        }

        private static string Text(Dictionary<string, string> v, string key, string def)
        {
            string s;
            // A key that is present wins even with an empty value, so "Theme=" replaces "noir"
            // with an empty text.
            return v.TryGetValue(key, out s) ? s : def;
        }

        private static bool Flag(Dictionary<string, string> v, string key, bool def)
        {
            string s;
            bool b;
            // bool.TryParse ignores case, so "true" and "False" both parse, while "1" or "yes"
            // keep the default.
            return v.TryGetValue(key, out s) && bool.TryParse(s, out b) ? b : def;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.Append("Theme=").Append(Theme).Append("\r\n");
            sb.Append("Language=").Append(Language).Append("\r\n");
            sb.Append("AlvrFolder=").Append(AlvrFolder).Append("\r\n");
            sb.Append("HeadsetIp=").Append(HeadsetIp).Append("\r\n");
            sb.Append("HeadsetModel=").Append(HeadsetModel).Append("\r\n");
            // Append(bool) writes "True" or "False", which Flag reads back through bool.TryParse.
            sb.Append("AutoConnect=").Append(AutoConnect).Append("\r\n");
            sb.Append("LibraryOnConnect=").Append(LibraryOnConnect).Append("\r\n");
            sb.Append("KeepAwake=").Append(KeepAwake).Append("\r\n");
            sb.Append("DesktopViewer=").Append(DesktopViewer).Append("\r\n");
            sb.Append("Intro=").Append(Intro).Append("\r\n");
            sb.Append("TutorialSeen=").Append(TutorialSeen).Append("\r\n");
            sb.Append("BasesAuto=").Append(BasesAuto).Append("\r\n");
            // Writes UTF-8 with no byte-order mark and replaces the whole file, so any line other
            // than these twelve keys is lost.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}

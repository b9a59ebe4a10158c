/*
 * Stand-in for OpenVR's IVRApplications (CVRApplications): the installed applications are the
 * lines of $SUNQUEST_STANDIN/openvr/apps, in order:
 *   key|name|program path|last launch time (unix seconds)|image path|arguments
 * (image path and arguments may be empty or left out). LaunchApplication starts the program with
 * its arguments, writes the launch time back into the file, closes the dashboard and makes the
 * process the scene process until it exits; the "scene" file says "pid|key" of the last launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Valve.VR
{
    public class CVRApplications
    {
        // SteamVR's scene outlives the overlay application's connection.
        private static Process scene;
        private static string sceneKey;

        private static string[] Find(string key)
        {
            foreach (string[] f in OpenVR.Table("apps"))
                if (f[0] == key) return f;
            return null;
        }

        private static EVRApplicationError Copy(string value, StringBuilder sb, uint len)
        {
            sb.Clear();
            sb.Append(value.Length < len ? value : value.Substring(0, (int)len - 1));
            return EVRApplicationError.None;
        }

        public uint GetApplicationCount() { return (uint)OpenVR.Table("apps").Count; }

        public EVRApplicationError GetApplicationKeyByIndex(uint unApplicationIndex, StringBuilder pchAppKeyBuffer, uint unAppKeyBufferLen)
        {
            List<string[]> apps = OpenVR.Table("apps");
            if (unApplicationIndex >= apps.Count) return EVRApplicationError.InvalidIndex;
            return Copy(apps[(int)unApplicationIndex][0], pchAppKeyBuffer, unAppKeyBufferLen);
        }

        public EVRApplicationError GetApplicationKeyByProcessId(uint unProcessId, StringBuilder pchAppKeyBuffer, uint unAppKeyBufferLen)
        {
            if (unProcessId == 0 || unProcessId != GetCurrentSceneProcessId()) return EVRApplicationError.UnknownApplication;
            return Copy(sceneKey, pchAppKeyBuffer, unAppKeyBufferLen);
        }

        public uint GetCurrentSceneProcessId()
        {
            return scene != null && !scene.HasExited ? (uint)scene.Id : 0;
        }

        public uint GetApplicationPropertyString(string pchAppKey, EVRApplicationProperty eProperty, StringBuilder pchPropertyValueBuffer, uint unPropertyValueBufferLen, ref EVRApplicationError peError)
        {
            string[] f = Find(pchAppKey);
            string value = f == null ? null
                : eProperty == EVRApplicationProperty.Name_String ? f[1]
                : eProperty == EVRApplicationProperty.ImagePath_String && f.Length > 4 && f[4] != "" ? f[4] : null;
            peError = f == null ? EVRApplicationError.UnknownApplication
                : value == null ? EVRApplicationError.UnknownProperty : Copy(value, pchPropertyValueBuffer, unPropertyValueBufferLen);
            return value == null ? 0 : (uint)value.Length + 1;
        }

        // The apps file has no flags: no application is a dashboard overlay, internal, hidden or a template.
        public bool GetApplicationPropertyBool(string pchAppKey, EVRApplicationProperty eProperty, ref EVRApplicationError peError)
        {
            peError = Find(pchAppKey) == null ? EVRApplicationError.UnknownApplication : EVRApplicationError.None;
            return false;
        }

        public ulong GetApplicationPropertyUint64(string pchAppKey, EVRApplicationProperty eProperty, ref EVRApplicationError peError)
        {
            string[] f = Find(pchAppKey);
            bool known = f != null && eProperty == EVRApplicationProperty.LastLaunchTime_Uint64;
            peError = f == null ? EVRApplicationError.UnknownApplication : known ? EVRApplicationError.None : EVRApplicationError.UnknownProperty;
            return known ? ulong.Parse(f[3].Trim()) : 0;
        }

        public EVRApplicationError LaunchApplication(string pchAppKey)
        {
            string[] f = Find(pchAppKey);
            if (f == null) return EVRApplicationError.UnknownApplication;
            try
            {
                scene = Process.Start(new ProcessStartInfo(f[2], f.Length > 5 ? f[5] : "") { UseShellExecute = false });
            }
            catch (Exception) { return EVRApplicationError.LaunchFailed; }
            sceneKey = pchAppKey;
            File.WriteAllText(Path.Combine(OpenVR.Dir, "scene"), scene.Id + "|" + pchAppKey + "\n");
            // The launch time goes back into the file, field 4 of the app's line.
            string path = Path.Combine(OpenVR.Dir, "apps");
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] g = lines[i].Split('|');
                if (g[0] != pchAppKey || g.Length < 4) continue;
                g[3] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                lines[i] = string.Join("|", g);
            }
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
            OpenVR.Overlay.SetDashboard(null);
            return EVRApplicationError.None;
        }
    }
}

/*
 * SteamVR's own settings, steamvr.vrsettings in Steam's config folder (Steam's folder found as the
 * game library finds it). Each change loads the whole file and writes it back with every other key
 * kept; a missing file reads as empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SunQuest
{
    internal static class SteamVrConfig
    {
        private static string SettingsPath { get { return Path.Combine(GameLibrary.SteamPath(), "config\\steamvr.vrsettings"); } }

        private static Dictionary<string, object> Read()
        {
            return File.Exists(SettingsPath) ? JsonFile.Read(SettingsPath) : new Dictionary<string, object>();
        }

        /// <summary>
        /// SteamVR blocks a driver that crashed it; true when this one was blocked and is now let
        /// through again.
        /// </summary>
        public static bool UnblockDriver(string name)
        {
            var settings = Read();
            var driver = JsonFile.Get(settings, "driver_" + name) as Dictionary<string, object>;
            if (!Equals(JsonFile.Get(driver, "blocked_by_safe_mode"), true)) return false;
            driver["blocked_by_safe_mode"] = false;
            JsonFile.Write(SettingsPath, settings);
            return true;
        }

        /// <summary>
        /// SteamVR's render scale fixed at 100 %, so the width chosen in ALVR is the width rendered.
        /// </summary>
        public static void LockRenderScale()
        {
            var settings = Read();
            var steamvr = JsonFile.Child(settings, "steamvr");
            steamvr["supersampleScale"] = 1.0m;
            steamvr["supersampleManualOverride"] = true;
            JsonFile.Write(SettingsPath, settings);
        }

        /// <summary>
        /// Serial of each Vive tracker (the end of its "/devices/htc/vive_tracker…" path) → its
        /// role, e.g. "LHR-1A2B3C4D" → "TrackerRole_Waist".
        /// </summary>
        public static Dictionary<string, string> ReadViveTrackerRoles()
        {
            var trackers = JsonFile.Get(Read(), "trackers") as Dictionary<string, object> ?? new Dictionary<string, object>();
            return trackers.ToDictionary(t => t.Key.Substring(t.Key.LastIndexOf('/') + 1).Replace("vive_tracker", ""), t => t.Value as string ?? "");
        }
    }
}

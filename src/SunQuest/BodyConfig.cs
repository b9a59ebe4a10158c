/*
 * The body tracking choices that SunQuest's ALVR driver reads: body.json in
 * %LOCALAPPDATA%\SunQuest, one fixed place the driver finds without being told, whichever ALVR
 * folder it runs from. It holds the mode ("fbe": the headset's cameras estimate the body, "fbt":
 * real Vive trackers only), the virtual trackers to create and each one's offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SunQuest
{
    internal class BodyConfig
    {
        /// <summary>
        /// The virtual trackers ALVR's body tracking can create; JointLabels is parallel, and the
        /// body page lays them out two per row.
        /// </summary>
        public static readonly string[] Joints = { "chest", "hips", "left_elbow", "right_elbow", "left_knee", "right_knee", "left_foot", "right_foot" };
        public static readonly string[] JointLabels = { "Poitrine", "Hanches", "Coude gauche", "Coude droit", "Genou gauche", "Genou droit", "Pied gauche", "Pied droit" };

        private static string FilePath { get { return Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\SunQuest\body.json"); } }

        /// <summary>
        /// "fbe", "fbt" or the retired "mix".
        /// </summary>
        public string Mode = "fbt";
        public Dictionary<string, bool> Enabled = Joints.ToDictionary(j => j, j => true);
        /// <summary>
        /// x, y, z in metres, then rotations about x, y, z in degrees.
        /// </summary>
        public Dictionary<string, double[]> Offsets = Joints.ToDictionary(j => j, j => new double[6]);
        public bool KneesFromRealTrackers;

        /// <summary>
        /// The saved config; joints or values missing from the file keep their defaults.
        /// </summary>
        public static BodyConfig Load()
        {
            var b = new BodyConfig();
            if (!File.Exists(FilePath)) return b;
            var file = JsonFile.Read(FilePath);
            b.Mode = JsonFile.Get(file, "mode") as string ?? b.Mode;
            b.KneesFromRealTrackers = Equals(JsonFile.Get(file, "knees_from_real_trackers"), true);
            var enabled = JsonFile.Get(file, "enabled") as Dictionary<string, object>;
            var offsets = JsonFile.Get(file, "offsets") as Dictionary<string, object>;
            foreach (var j in Joints)
            {
                object on = JsonFile.Get(enabled, j);
                if (on is bool) b.Enabled[j] = (bool)on;
                var o = JsonFile.Get(offsets, j) as object[] ?? new object[0];
                for (int i = 0; i < 6 && i < o.Length; i++) b.Offsets[j][i] = Convert.ToDouble(o[i]);
            }
            return b;
        }

        public void Save()
        {
            JsonFile.Write(FilePath, new Dictionary<string, object>
            {
                { "mode", Mode }, { "knees_from_real_trackers", KneesFromRealTrackers }, { "enabled", Enabled }, { "offsets", Offsets },
            });
        }

        /// <summary>
        /// The enabled joints, comma-separated: it changes when the set does.
        /// </summary>
        public string JointsKey() { return string.Join(",", Joints.Where(j => Enabled[j])); }
    }
}

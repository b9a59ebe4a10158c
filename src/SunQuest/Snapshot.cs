/*
 * One reading of the whole state, taken on a worker thread by MainForm.TakeSnapshot and shown by
 * Apply: SteamVR and ALVR on the PC, the PC's network, the firewall and the headset seen through
 * ADB. Headset fields stay unset when ADB is missing or no device is ready.
 */
using System.Text.RegularExpressions;

namespace SunQuest
{
    internal class Snapshot
    {
        public bool SteamVrRunning, Streaming, Announced;
        public string AlvrFolder;                 // null : dossier ALVR invalide
        public bool SessionFound, DriverRegistered, FirewallOk;
        public PcLink Pc;
        public bool AdbFound;
        public string Serial, State;              // ligne de « adb devices »
        public string Model, AlvrPackage;
        public int Battery = -1;                  // -1 : pas encore lue
        public bool ClientRunning;
        public HeadsetWifi Wifi;

        // Un appareil ADB autorisé, prêt à recevoir des commandes.
        public bool Ready { get { return Serial != null && State == "device"; } }

        // ADB sans fil : le numéro de série est « ip:port ».
        public bool Wireless { get { return Serial != null && Regex.IsMatch(Serial, @"^\d+\.\d+\.\d+\.\d+:\d+$"); } }
    }
}

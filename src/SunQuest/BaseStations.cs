/*
 * Turns the Lighthouse 2.0 base stations on or puts them to sleep through the PC's Bluetooth LE
 * radio. SetPower listens to advertisements for a few seconds, keeps the names "LHB-" plus 8 hex
 * digits, then writes one byte to the power characteristic of each station: 0x01 on, 0x00 sleep.
 * Each step goes to the caller as a short French line; when nothing was switched, the last line
 * says why. A PC without a Bluetooth adapter throws. Windows' calls return IAsyncOperation, waited
 * on here through AsTask; the written byte goes as an IBuffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace SunQuest
{
    internal static class BaseStations
    {
        private static readonly Guid Service = new Guid("00001523-1212-efde-1523-785feabcd124");
        private static readonly Guid Power = new Guid("00001525-1212-efde-1523-785feabcd124");
        private static readonly Regex StationName = new Regex("^LHB-[0-9A-F]{8}$");
        /// <summary>
        /// Stations advertise several times a second, so a few seconds hear them all. The wait ends
        /// sooner if the watcher stops by itself (radio turned off).
        /// </summary>
        private const int ScanMs = 4000;

        /// <summary>
        /// Returns how many stations took the new power state. Runs on a worker: the scan blocks.
        /// </summary>
        public static int SetPower(bool on, Action<string> progress)
        {
            if (BluetoothAdapter.GetDefaultAsync().AsTask().Result == null)
                throw new InvalidOperationException("Aucun adaptateur Bluetooth sur ce PC.");

            // Name to address; a station is heard many times, so the last address wins.
            var found = new SortedDictionary<string, ulong>();
            using (var stopped = new ManualResetEventSlim())
            {
                var watcher = new BluetoothLEAdvertisementWatcher();
                watcher.Received += (w, a) =>
                {
                    string name = a.Advertisement.LocalName;
                    if (name != null && StationName.IsMatch(name)) lock (found) found[name] = a.BluetoothAddress;
                };
                watcher.Stopped += (w, a) => stopped.Set();
                watcher.Start();
                stopped.Wait(ScanMs);
                watcher.Stop();
            }

            // Copied under the lock: a late advertisement may still arrive after Stop.
            List<KeyValuePair<string, ulong>> stations;
            lock (found) stations = new List<KeyValuePair<string, ulong>>(found);
            if (stations.Count == 0)
            {
                progress("Aucune base station branchée à portée du PC.");
                return 0;
            }
            progress(stations.Count + (stations.Count > 1 ? " base stations trouvées." : " base station trouvée."));

            int done = 0;
            foreach (var station in stations)
            {
                string failure = Write(station.Value, on ? (byte)0x01 : (byte)0x00);
                if (failure == null) done++;
                progress(station.Key + (failure ?? (on ? " allumée." : " en veille.")));
            }
            return done;
        }

        /// <summary>
        /// Writes the power byte to one station; null when it took it, else the end of a French
        /// line saying what went wrong.
        /// </summary>
        private static string Write(ulong address, byte value)
        {
            using (var device = BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask().Result)
            {
                if (device == null) return " injoignable.";
                var services = device.GetGattServicesForUuidAsync(Service).AsTask().Result;
                if (services.Status != GattCommunicationStatus.Success) return " ne répond pas (" + services.Status + ").";
                var characteristics = services.Services.Count == 0 ? null : services.Services[0].GetCharacteristicsForUuidAsync(Power).AsTask().Result;
                if (characteristics == null || characteristics.Characteristics.Count == 0) return " n'a pas le service d'alimentation.";
                var status = characteristics.Characteristics[0].WriteValueAsync(new[] { value }.AsBuffer()).AsTask().Result;
                return status == GattCommunicationStatus.Success ? null : " a refusé l'écriture (" + status + ").";
            }
        }
    }
}

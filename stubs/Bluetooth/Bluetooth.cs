/*
 * Stand-in for the PC's Bluetooth radio and the Lighthouse 2.0 base stations around it: the few
 * Windows Bluetooth LE calls BaseStations makes, with Windows' names and namespaces, returning
 * Tasks (Windows returns IAsyncOperation, and WriteValueAsync takes an IBuffer, here a byte[]).
 * State: $SUNQUEST_STANDIN/bluetooth/stations, one device per line, its name then " on" or " off"
 * for a base station (without them, another BLE device). No file: no adapter. A scan hears every
 * line at once, then stops; a device's address is its line number; a power write rewrites its line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth
{
    public class BluetoothAdapter
    {
        public static Task<BluetoothAdapter> GetDefaultAsync()
        {
            return Task.FromResult(File.Exists(Radio.StatePath) ? new BluetoothAdapter() : null);
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
        internal readonly ulong Address;
        internal readonly string Name;

        private BluetoothLEDevice(ulong address, string name) { Address = address; Name = name; }

        /// <summary>Null when no device sits at that line of the state file.</summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong address)
        {
            string[] device = Radio.At(Radio.Lines(), address);
            return Task.FromResult(device == null ? null : new BluetoothLEDevice(address, device[0]));
        }

        /// <summary>Unreachable once the device's line is gone; only a station serves the power service.</summary>
        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid uuid)
        {
            string[] device = Radio.At(Radio.Lines(), Address);
            bool here = device != null && device[0] == Name;
            return Task.FromResult(new GattDeviceServicesResult
            {
                Status = here ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable,
                Services = here && device[1] != null && uuid == Radio.PowerService ? new[] { new GattDeviceService(this) } : new GattDeviceService[0],
            });
        }

        // The simulated link holds nothing open.
        public void Dispose() { }
    }

    // The state file, read afresh at each call: a person may edit it while the program runs.
    internal static class Radio
    {
        public static readonly Guid PowerService = new Guid("00001523-1212-efde-1523-785feabcd124");
        public static readonly Guid PowerCharacteristic = new Guid("00001525-1212-efde-1523-785feabcd124");

        public static string StatePath
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("SUNQUEST_STANDIN") ?? "", "bluetooth", "stations"); }
        }

        public static string[] Lines()
        {
            return File.Exists(StatePath) ? File.ReadAllLines(StatePath) : new string[0];
        }

        /// <summary>{ name, "on" / "off" or null } at an address (line 1 = 1); null for a blank or missing line.</summary>
        public static string[] At(string[] lines, ulong address)
        {
            string line = address >= 1 && address <= (ulong)lines.Length ? lines[address - 1].Trim() : "";
            if (line == "") return null;
            int space = line.LastIndexOf(' ');
            string power = line.Substring(space + 1);
            return space > 0 && (power == "on" || power == "off") ? new[] { line.Substring(0, space).TrimEnd(), power } : new[] { line, null };
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEAdvertisement { public string LocalName { get; internal set; } }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    public class BluetoothLEAdvertisementWatcherStoppedEventArgs { }

    public class BluetoothLEAdvertisementWatcher
    {
        public event Foundation.TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event Foundation.TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            string[] lines = Radio.Lines();
            for (ulong address = 1; address <= (ulong)lines.Length; address++)
            {
                string[] device = Radio.At(lines, address);
                if (device != null && Received != null)
                    Received(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = address, Advertisement = new BluetoothLEAdvertisement { LocalName = device[0] } });
            }
            Stop();
        }

        public void Stop() { if (Stopped != null) Stopped(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs()); }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success = 0, Unreachable = 1 }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public class GattCharacteristicsResult
    {
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattDeviceService
    {
        private readonly BluetoothLEDevice device;

        internal GattDeviceService(BluetoothLEDevice device) { this.device = device; }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid uuid)
        {
            var found = uuid == Radio.PowerCharacteristic ? new[] { new GattCharacteristic(device) } : new GattCharacteristic[0];
            return Task.FromResult(new GattCharacteristicsResult { Characteristics = found });
        }
    }

    public class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;

        internal GattCharacteristic(BluetoothLEDevice device) { this.device = device; }

        /// <summary>0x01 turns the station on, any other byte puts it to sleep; Unreachable once its line is gone.</summary>
        public Task<GattCommunicationStatus> WriteValueAsync(byte[] value)
        {
            string[] lines = Radio.Lines();
            string[] station = Radio.At(lines, device.Address);
            if (station == null || station[0] != device.Name || station[1] == null)
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            lines[device.Address - 1] = station[0] + (value[0] == 1 ? " on" : " off");
            File.WriteAllLines(Radio.StatePath, lines);
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }
}

/*
 * Stand-in for the PC's Bluetooth radio and the Lighthouse 2.0 base stations around it: the few
 * Windows Bluetooth LE calls BaseStations makes, with Windows' names, namespaces and shapes: each
 * returns an IAsyncOperation, finished at once, that AsTask turns into a Task, and WriteValueAsync
 * takes the IBuffer that AsBuffer makes of a byte[].
 * State: $SUNQUEST_STANDIN/bluetooth/stations, one device per line, its name then " on" or " off"
 * for a base station (without them, another BLE device). No file: no adapter. A scan hears every
 * line at once, then stops; a device's address is its line number; a power write rewrites its line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    // Every simulated call has its answer when it returns.
    internal sealed class Finished<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult result;

        public Finished(TResult result) { this.result = result; }

        public TResult GetResults() { return result; }
    }
}

namespace Windows.Storage.Streams
{
    // Windows' byte buffer; here the bytes stay in the array AsBuffer was given.
    public interface IBuffer { }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return Task.FromResult(source.GetResults());
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) { return new ArrayBuffer(source); }
    }

    internal sealed class ArrayBuffer : IBuffer
    {
        public readonly byte[] Bytes;

        public ArrayBuffer(byte[] bytes) { Bytes = bytes; }
    }
}

namespace Windows.Devices.Bluetooth
{
    public class BluetoothAdapter
    {
        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            return new Finished<BluetoothAdapter>(File.Exists(Radio.StatePath) ? new BluetoothAdapter() : null);
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
        internal readonly ulong Address;
        internal readonly string Name;

        private BluetoothLEDevice(ulong address, string name) { Address = address; Name = name; }

        /// <summary>Null when no device sits at that line of the state file.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong address)
        {
            string[] device = Radio.At(Radio.Lines(), address);
            return new Finished<BluetoothLEDevice>(device == null ? null : new BluetoothLEDevice(address, device[0]));
        }

        /// <summary>Unreachable once the device's line is gone; only a station serves the power service.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid uuid)
        {
            string[] device = Radio.At(Radio.Lines(), Address);
            bool here = device != null && device[0] == Name;
            return new Finished<GattDeviceServicesResult>(new GattDeviceServicesResult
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

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid uuid)
        {
            var found = uuid == Radio.PowerCharacteristic ? new[] { new GattCharacteristic(device) } : new GattCharacteristic[0];
            return new Finished<GattCharacteristicsResult>(new GattCharacteristicsResult { Characteristics = found });
        }
    }

    public class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;

        internal GattCharacteristic(BluetoothLEDevice device) { this.device = device; }

        /// <summary>0x01 turns the station on, any other byte puts it to sleep; Unreachable once its line is gone.</summary>
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            string[] lines = Radio.Lines();
            string[] station = Radio.At(lines, device.Address);
            if (station == null || station[0] != device.Name || station[1] == null)
                return new Finished<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
            lines[device.Address - 1] = station[0] + (((ArrayBuffer)value).Bytes[0] == 1 ? " on" : " off");
            File.WriteAllLines(Radio.StatePath, lines);
            return new Finished<GattCommunicationStatus>(GattCommunicationStatus.Success);
        }
    }
}

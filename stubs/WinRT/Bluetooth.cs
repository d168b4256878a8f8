/*
 * Stand-in for the WinRT Bluetooth LE API (Windows.Devices.Bluetooth, .Advertisement,
 * .GenericAttributeProfile, Windows.Storage.Streams, Windows.Foundation), compiled into
 * LunaQuest.exe: only the members BaseStations.cs calls, with a simple implementation of their own.
 * State lives in $LUNAQUEST_STANDIN/bluetooth:
 *  - stations: the base stations in range, one a line
 *    "<address hex> <name> <power byte hex> <power|nopower>", e.g. "C0FFEE000001 LHB-1A2B3C4D 00 power"
 *    (00 off, 01 on, 02 standby; nopower = no power characteristic, like a 1.0 station). A write to
 *    the power characteristic rewrites that station's power byte. No file: nothing in range.
 *  - off: while this file exists the Bluetooth radio is off and a scan ends Aborted.
 * A station offers the power service and, unless nopower, its power characteristic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncOperation<T>
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        T GetResults();
    }

    /// <summary>An operation run on a short Task.</summary>
    class TaskOperation<T> : IAsyncOperation<T>
    {
        readonly Task<T> task;
        volatile bool canceled;

        public TaskOperation(Func<T> work) { task = Task.Run(work); }

        public AsyncStatus Status
        {
            get { return canceled ? AsyncStatus.Canceled : !task.IsCompleted ? AsyncStatus.Started : task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed; }
        }
        public Exception ErrorCode { get { return task.IsFaulted ? task.Exception.GetBaseException() : null; } }
        /// <summary>
        /// Cancel only sets a flag here: the task still runs to its end and GetResults still hands
        /// back its value, whereas a canceled WinRT operation gives no results.
        /// </summary>
        public void Cancel() { if (!task.IsCompleted) canceled = true; }
        /// <summary>
        /// GetResults blocks here until the task ends; the WinRT GetResults throws when it is
        /// called before the operation has completed.
        /// </summary>
        public T GetResults() { return task.Result; }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>Bytes handed to a write; callers only pass it along.</summary>
    public interface IBuffer { }

    class ByteBuffer : IBuffer
    {
        internal byte[] Bytes;
    }

    public class DataWriter
    {
        readonly List<byte> bytes = new List<byte>();

        public void WriteByte(byte value) { bytes.Add(value); }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer { Bytes = bytes.ToArray() };
            bytes.Clear();
            return buffer;
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }

    /// <summary>The stations file, read on every use.</summary>
    static class Stations
    {
        internal static readonly Guid PowerService = new Guid("00001523-1212-efde-1523-785feabcd124");
        internal static readonly Guid PowerCharacteristic = new Guid("00001525-1212-efde-1523-785feabcd124");
        static readonly object gate = new object();

        internal static string Folder { get { return Path.Combine(Environment.GetEnvironmentVariable("LUNAQUEST_STANDIN") ?? "", "bluetooth"); } }
        static string FilePath { get { return Path.Combine(Folder, "stations"); } }

        /// <summary>Each station's fields: address, name, power byte, power|nopower.</summary>
        internal static List<string[]> All()
        {
            lock (gate)
            {
                if (!File.Exists(FilePath)) return new List<string[]>();
                return File.ReadAllLines(FilePath).Select(Fields).Where(f => f != null).ToList();
            }
        }

        static string[] Fields(string line)
        {
            var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            ulong address;
            return f.Length >= 3 && ulong.TryParse(f[0].Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address) ? f : null;
        }

        internal static ulong Address(string[] f) { return ulong.Parse(f[0].Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture); }

        internal static string[] Find(ulong address) { return All().FirstOrDefault(f => Address(f) == address); }

        internal static bool HasPower(string[] f) { return f.Length < 4 || f[3] != "nopower"; }

        /// <summary>Rewrites the power byte on the station's line; false when it is no longer in the file.</summary>
        internal static bool SetPower(ulong address, byte value)
        {
            lock (gate)
            {
                if (!File.Exists(FilePath)) return false;
                var lines = File.ReadAllLines(FilePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    var f = Fields(lines[i]);
                    if (f == null || Address(f) != address) continue;
                    f[2] = value.ToString("X2");
                    lines[i] = string.Join(" ", f);
                    File.WriteAllLines(FilePath, lines);
                    return true;
                }
                return false;
            }
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
        readonly ulong address;

        BluetoothLEDevice(ulong address) { this.address = address; }

        /// <summary>Null result when no station with that address is in range.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong address)
        {
            return new TaskOperation<BluetoothLEDevice>(() => Stations.Find(address) != null ? new BluetoothLEDevice(address) : null);
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid service, BluetoothCacheMode mode)
        {
            return new TaskOperation<GattDeviceServicesResult>(() =>
            {
                var station = Stations.Find(address);
                var list = new List<GattDeviceService>();
                if (station != null && service == Stations.PowerService) list.Add(new GattDeviceService(address));
                return new GattDeviceServicesResult
                {
                    Status = station == null ? GattCommunicationStatus.Unreachable : GattCommunicationStatus.Success,
                    Services = list
                };
            });
        }

        /// <summary>
        /// Dispose does nothing in this stub; the WinRT device releases its connection when
        /// disposed.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError }
    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattDeviceService : IDisposable
    {
        readonly ulong address;

        internal GattDeviceService(ulong address) { this.address = address; }

        /// <summary>Empty for a station without the power characteristic (nopower).</summary>
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristic, BluetoothCacheMode mode)
        {
            return new TaskOperation<GattCharacteristicsResult>(() =>
            {
                var station = Stations.Find(address);
                var list = new List<GattCharacteristic>();
                if (station != null && Stations.HasPower(station) && characteristic == Stations.PowerCharacteristic)
                    list.Add(new GattCharacteristic(address));
                return new GattCharacteristicsResult
                {
                    Status = station == null ? GattCommunicationStatus.Unreachable : GattCommunicationStatus.Success,
                    Characteristics = list
                };
            });
        }

        public void Dispose() { }
    }

    public class GattCharacteristic
    {
        readonly ulong address;

        internal GattCharacteristic(ulong address) { this.address = address; }

        /// <summary>One byte: the station's new power state, written to the stations file.</summary>
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption option)
        {
            // Only a buffer from this stub's DataWriter can be written, because any other IBuffer
            // fails the cast; WinRT accepts any buffer.
            var bytes = ((ByteBuffer)value).Bytes;
            return new TaskOperation<GattCommunicationStatus>(() =>
                bytes.Length != 1 ? GattCommunicationStatus.ProtocolError
                : Stations.SetPower(address, bytes[0]) ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }
    public enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopped, Aborted }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
        public ulong BluetoothAddress { get; internal set; }
    }

    /// <summary>
    /// While started, every station in the stations file advertises from another thread, shortly
    /// after Start and then every 500 ms.
    /// </summary>
    public class BluetoothLEAdvertisementWatcher
    {
        volatile BluetoothLEAdvertisementWatcherStatus status = BluetoothLEAdvertisementWatcherStatus.Created;

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get { return status; } }
        public event Action<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            status = BluetoothLEAdvertisementWatcherStatus.Started;
            new Thread(() =>
            {
                while (status == BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    if (File.Exists(Path.Combine(Stations.Folder, "off")))
                    {
                        status = BluetoothLEAdvertisementWatcherStatus.Aborted;
                        return;
                    }
                    Thread.Sleep(100);
                    foreach (var f in Stations.All())
                    {
                        var received = Received;
                        if (status != BluetoothLEAdvertisementWatcherStatus.Started || received == null) break;
                        received(this, new BluetoothLEAdvertisementReceivedEventArgs
                        {
                            Advertisement = new BluetoothLEAdvertisement { LocalName = f[1] },
                            BluetoothAddress = Stations.Address(f)
                        });
                    }
                    Thread.Sleep(400);
                }
            }) { IsBackground = true, Name = "Bluetooth LE (stand-in)" }.Start();
        }

        public void Stop()
        {
            // Stop goes straight to Stopped and raises no event; the WinRT watcher passes through
            // Stopping and then raises its Stopped event.
            if (status == BluetoothLEAdvertisementWatcherStatus.Started) status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }
    }
}

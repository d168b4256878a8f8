/*
 * Switches base stations on or off by writing one byte to a fixed GATT characteristic on every
 * station found in a passive Bluetooth LE scan. SetPower runs a blocking Scan, then calls Write
 * for each station, retrying failures, and logs one French line per station. Write chains several
 * WinRT asynchronous calls, and Wait resolves each one by polling on the calling thread. Write
 * turns every failure into a message string instead of throwing, so one bad station does not stop
 * the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace LunaQuest
{
    /// <summary>
    /// Switches SteamVR base stations on or off over Bluetooth LE.
    /// Failures are reported as messages rather than thrown.
    /// </summary>
    static class BaseStations
    {
        static readonly Guid PowerService = new Guid("00001523-1212-efde-1523-785feabcd124");
        static readonly Guid PowerCharacteristic = new Guid("00001525-1212-efde-1523-785feabcd124");

        /// <summary>Bluetooth addresses and names of the base stations advertising nearby.</summary>
        public static Dictionary<ulong, string> Scan(int ms)
        {
            var found = new Dictionary<ulong, string>();
            // Passive scanning only listens to advertisements and sends no scan requests.
            var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Passive };
            watcher.Received += (sender, e) =>
            {
                string name = e.Advertisement.LocalName;
                // Keeps only advertisements whose local name begins with "LHB-", ignoring case;
                // unnamed advertisements are skipped.
                if (name == null || !name.StartsWith("LHB-", StringComparison.OrdinalIgnoreCase)) return;
                // The handler can run on another thread while the caller sleeps, so writes take
                // the lock. Keying by address keeps one entry per station however often it
                // advertises.
                lock (found) found[e.BluetoothAddress] = name;
            };
            watcher.Start();
            // Blocks the calling thread for the whole scan window.
            Thread.Sleep(ms);
            watcher.Stop();
            // An aborted watcher is the one failure Scan throws, and it reaches SetPower's caller
            // uncaught.
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Aborted)
                throw new InvalidOperationException("Bluetooth indisponible");
            // Returns a copy made under the lock, so the caller never shares the dictionary the
            // handler writes to.
            lock (found) return new Dictionary<ulong, string>(found);
        }

        /// <returns>Stations switched, 0 when none answered.</returns>
        public static int SetPower(bool on, Action<string> log)
        {
            var stations = Scan(5000);
            if (stations.Count == 0)
            {
                log("Aucune base station trouvée en Bluetooth (branchées sur le secteur et à portée ?).");
                return 0;
            }
            int done = 0;
            foreach (var station in stations)
            {
                string error = null;
                // Up to three attempts per station, 400 ms apart, with the last error kept for the
                // log.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    error = Write(station.Key, on ? (byte)0x01 : (byte)0x00);
                    if (error == null) break;
                    Thread.Sleep(400);
                }
                if (error == null) { done++; log(station.Value + (on ? " : allumée." : " : en veille.")); }
                else log(station.Value + " : " + error);
            }
            return done;
        }

        /// <summary>
        /// Resolves a WinRT operation without await by polling its status every 15 ms. After 10 s
        /// it cancels the operation and throws TimeoutException. An Error status rethrows the
        /// operation's own error code.
        /// </summary>
        static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op)
        {
            var timer = Stopwatch.StartNew();
            while (op.Status == Windows.Foundation.AsyncStatus.Started)
            {
                if (timer.ElapsedMilliseconds > 10000) { op.Cancel(); throw new TimeoutException("pas de réponse (délai dépassé)."); }
                Thread.Sleep(15);
            }
            if (op.Status == Windows.Foundation.AsyncStatus.Error) throw op.ErrorCode;
            if (op.Status == Windows.Foundation.AsyncStatus.Canceled) throw new OperationCanceledException();
            return op.GetResults();
        }

        /// <summary>
        /// Returns null on success, otherwise a short French reason. Exceptions, including Wait's
        /// timeout, become the innermost exception's message.
        /// </summary>
        static string Write(ulong address, byte value)
        {
            try
            {
                using (BluetoothLEDevice dev = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(address)))
                {
                    if (dev == null) return "injoignable.";
                    // Uncached makes the lookup query the device itself instead of the system's
                    // stored GATT data.
                    var services = Wait(dev.GetGattServicesForUuidAsync(PowerService, BluetoothCacheMode.Uncached));
                    if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
                        return "pas de réponse.";
                    using (GattDeviceService service = services.Services[0])
                    {
                        var chars = Wait(service.GetCharacteristicsForUuidAsync(PowerCharacteristic, BluetoothCacheMode.Uncached));
                        if (chars.Status != GattCommunicationStatus.Success || chars.Characteristics.Count == 0)
                            return "commande d'alimentation absente (base station 1.0 ?).";
                        var writer = new DataWriter();
                        writer.WriteByte(value);
                        // WriteWithResponse makes the result reflect the station's acknowledgement
                        // rather than only the local send.
                        var result = Wait(chars.Characteristics[0].WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse));
                        return result == GattCommunicationStatus.Success ? null : "commande refusée.";
                    }
                }
            }
            catch (Exception e) { return e.GetBaseException().Message; }
        }
    }
}

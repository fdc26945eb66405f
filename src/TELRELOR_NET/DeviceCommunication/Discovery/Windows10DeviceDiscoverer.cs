/*
 * Runs at most one DeviceWatcher scan at a time and answers adapter and bonded-device queries
 * directly. ScanForDevicesAsync builds a watcher for the Classic or BTLE selector and wires its
 * Added, Updated and Removed callbacks. Those callbacks keep _scannedDevices by id and raise the
 * matching events with DiscoveredDevice records stamped with the scan type.
 * StopScanForDevicesAsync stops the watcher and frees the slot for the next scan. The dictionary
 * also serves as the lock that guards both itself and the watcher field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;
using TELRELOR.DeviceCommunication.Discovery;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace TELRELOR_NET.DeviceCommunication.Discovery.Windows10
{
    /// <summary>
    /// Finds dive computers with a DeviceWatcher. A scan keeps reporting devices as they appear,
    /// change or disappear until it is stopped.
    /// </summary>
    public class Windows10DeviceDiscoverer
    {
        // The devices the running scan has reported, by id.
        private readonly Dictionary<string, DiscoveredDevice> _scannedDevices = new Dictionary<string, DiscoveredDevice>();
        /// <summary>
        /// Null when no scan is running; while it is set, a new scan is refused.
        /// </summary>
        private DeviceWatcher _watcher;
        /// <summary>
        /// The connection type given to each device the watcher adds.
        /// </summary>
        private int _scanType;

        public event EventHandler<DiscoveredDevice> OnDeviceDiscovered;
        public event EventHandler<DiscoveredDevice> OnDeviceUpdated;
        public event EventHandler<DiscoveredDevice> OnDeviceRemoved;
        public event EventHandler<ScanFinishedEventArgs> OnScanFinished;

        /// <summary>
        /// Lists Classic (1) before BTLE (2), for whichever of them the default adapter supports.
        /// An adapter with neither gives success with an empty array, while a missing adapter is an
        /// error.
        /// </summary>
        public async Task<GetAvailableScanTypesResult> GetAvailableScanTypesAsync()
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            if (adapter == null)
                return new GetAvailableScanTypesResult { ErrorCode = 1, ErrorMessage = "No Bluetooth adapter found." };

            var scanTypes = new List<int>();
            if (adapter.IsClassicSupported)
                scanTypes.Add(ScanType.Classic);
            if (adapter.IsLowEnergySupported)
                scanTypes.Add(ScanType.BTLE);
            return new GetAvailableScanTypesResult { Success = true, AvailableScanTypes = scanTypes.ToArray() };
        }

        public Task<ScanForDevicesResult> ScanForDevicesAsync(int scanType)
        {
            // Each scan type has its own device selector, and any other number returns an error
            // before any watcher is created.
            string selector;
            switch (scanType)
            {
                case ScanType.Classic:
                    selector = BluetoothDevice.GetDeviceSelector();
                    break;
                case ScanType.BTLE:
                    selector = BluetoothLEDevice.GetDeviceSelector();
                    break;
                default:
                    return Task.FromResult(new ScanForDevicesResult { ErrorCode = 1, ErrorMessage = $"Unknown scan type {scanType}." });
            }

            // The check and the start happen under one lock, so two concurrent scan calls cannot
            // both create a watcher.
            lock (_scannedDevices)
            {
                if (_watcher != null)
                    return Task.FromResult(new ScanForDevicesResult { ErrorCode = 1, ErrorMessage = "A scan is already running." });

                // Clearing drops the previous scan's devices, so updates and removals match only
                // devices this scan has added.
                _scannedDevices.Clear();
                _scanType = scanType;
                _watcher = DeviceInformation.CreateWatcher(selector);
                _watcher.Added += WatcherOnAdded;
                _watcher.Updated += WatcherOnUpdated;
                _watcher.Removed += WatcherOnRemoved;
                // EnumerationCompleted marks the end of the first pass. The watcher keeps
                // reporting until StopScanForDevicesAsync, so OnScanFinished does not end the
                // scan. The event reports the scanType captured from this call.
                _watcher.EnumerationCompleted += (sender, args) =>
                    OnScanFinished?.Invoke(this, new ScanFinishedEventArgs { ScanType = scanType });
                // Started inside the lock, so _watcher is never seen set without a running
                // watcher.
                _watcher.Start();
            }

            return Task.FromResult(new ScanForDevicesResult { Success = true });
        }

        public Task<StopScanForDevicesResult> StopScanForDevicesAsync()
        {
            lock (_scannedDevices)
            {
                if (_watcher == null)
                    return Task.FromResult(new StopScanForDevicesResult { ErrorCode = 1, ErrorMessage = "No scan is running." });

                // The watcher is asked to stop and the slot is freed at once. The dictionary keeps
                // its entries until the next scan clears them.
                _watcher.Stop();
                _watcher = null;
            }

            return Task.FromResult(new StopScanForDevicesResult { Success = true });
        }

        /// <summary>
        /// Lists the paired devices of both kinds.
        /// </summary>
        public async Task<List<DiscoveredDevice>> GetBondedDevicesAsync()
        {
            // Queries paired devices directly and does not use or touch any running scan. Each
            // list is stamped with the type of the selector it came from, Classic entries first.
            var classic = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true));
            var lowEnergy = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
            return classic.Select(information => ToDiscoveredDevice(information, ScanType.Classic))
                .Concat(lowEnergy.Select(information => ToDiscoveredDevice(information, ScanType.BTLE)))
                .ToList();
        }

        private static DiscoveredDevice ToDiscoveredDevice(DeviceInformation information, int connectionType)
        {
            // Copies the Windows id and name and adds the connection type the caller gives.
            return new DiscoveredDevice { DeviceId = information.Id, Name = information.Name, ConnectionType = connectionType };
        }

        private void WatcherOnAdded(DeviceWatcher sender, DeviceInformation args)
        {
            // A repeated id replaces the stored record, so the last Added callback wins.
            var device = ToDiscoveredDevice(args, _scanType);
            lock (_scannedDevices)
                _scannedDevices[device.DeviceId] = device;
            // Raised outside the lock, so handlers can call back into this class without blocking
            // watcher callbacks.
            OnDeviceDiscovered?.Invoke(this, device);
        }

        /// <summary>
        /// The update's contents are not applied. A known id raises the stored record unchanged,
        /// and an unknown id raises nothing.
        /// </summary>
        private void WatcherOnUpdated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            DiscoveredDevice device;
            lock (_scannedDevices)
                _scannedDevices.TryGetValue(args.Id, out device);
            if (device != null)
                OnDeviceUpdated?.Invoke(this, device);
        }

        private void WatcherOnRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            DiscoveredDevice device;
            lock (_scannedDevices)
                _scannedDevices.Remove(args.Id, out device);
            if (device != null)
                OnDeviceRemoved?.Invoke(this, device);
        }
    }
}

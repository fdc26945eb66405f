// Stand-in for the Windows 10 Bluetooth API and the dive computers behind it, not the real API.
// Device enumeration, watchers and pairing over the simulated radio. A watcher sees the devices
// that match its selector and are not connected; pairing checks the pin against devices.json.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BriroZa.Stubs;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        private readonly SimulatedDevice _device;

        internal DeviceInformation(SimulatedDevice device)
        {
            _device = device;
            Pairing = new DeviceInformationPairing(device);
        }

        public string Id => _device.Id;
        public string Name => _device.Name;
        public DeviceInformationPairing Pairing { get; }

        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter)
        {
            // The filter is matched only against the short strings that SimulatedRadio.Selector
            // builds, such as BluetoothLE:Paired, and is not parsed as an Advanced Query Syntax
            // (AQS) query as in Windows.
            return Task.FromResult<IReadOnlyList<DeviceInformation>>(
                SimulatedRadio.Matching(aqsFilter).Select(device => new DeviceInformation(device)).ToList());
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            return new DeviceWatcher(aqsFilter);
        }
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public sealed class DeviceWatcher
    {
        private readonly string _selector;
        private readonly HashSet<string> _visible = new HashSet<string>();
        private bool _running;

        internal DeviceWatcher(string selector)
        {
            _selector = selector;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        public void Start()
        {
            _running = true;
            SimulatedRadio.DeviceChanged += OnDeviceChanged;
            Task.Run(() =>
            {
                foreach (var device in SimulatedRadio.Matching(_selector))
                    OnDeviceChanged(device);
                if (_running)
                    EnumerationCompleted?.Invoke(this, null);
            });
        }

        /// <summary>
        /// Stop in this stub raises no Stopped event and keeps no status, unlike Windows, where the
        /// watcher reports Stopped once it has stopped.
        /// </summary>
        public void Stop()
        {
            _running = false;
            SimulatedRadio.DeviceChanged -= OnDeviceChanged;
        }

        private void OnDeviceChanged(SimulatedDevice device)
        {
            lock (_visible)
            {
                if (!_running)
                    return;

                // A connected device stops advertising.
                var visible = SimulatedRadio.Matches(_selector, device) && !device.Connected;
                if (visible && _visible.Add(device.Id))
                    Added?.Invoke(this, new DeviceInformation(device));
                else if (visible)
                    Updated?.Invoke(this, new DeviceInformationUpdate(device.Id));
                else if (_visible.Remove(device.Id))
                    Removed?.Invoke(this, new DeviceInformationUpdate(device.Id));
            }
        }
    }

    public enum DevicePairingKinds
    {
        /// <summary>
        /// ProvidePin is 1 in this stub, while in Windows it is the flag 4. DevicePairingKinds
        /// there also has other flags, such as ConfirmOnly and DisplayPin.
        /// </summary>
        ProvidePin = 1
    }

    public enum DevicePairingResultStatus
    {
        Paired,
        AlreadyPaired,
        AuthenticationFailure,
        Failed
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired,
        AlreadyUnpaired
    }

    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }

    public sealed class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status)
        {
            Status = status;
        }

        public DeviceUnpairingResultStatus Status { get; }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        internal string AcceptedPin { get; private set; }

        public void Accept(string pin)
        {
            AcceptedPin = pin;
        }
    }

    public sealed class DeviceInformationPairing
    {
        private readonly SimulatedDevice _device;

        internal DeviceInformationPairing(SimulatedDevice device)
        {
            _device = device;
            Custom = new DeviceInformationCustomPairing(device);
        }

        public bool IsPaired => _device.Paired;
        public DeviceInformationCustomPairing Custom { get; }

        public Task<DeviceUnpairingResult> UnpairAsync()
        {
            if (!_device.Paired)
                return Task.FromResult(new DeviceUnpairingResult(DeviceUnpairingResultStatus.AlreadyUnpaired));

            SimulatedRadio.SetPaired(_device, false);
            return Task.FromResult(new DeviceUnpairingResult(DeviceUnpairingResultStatus.Unpaired));
        }
    }

    public sealed class DeviceInformationCustomPairing
    {
        private readonly SimulatedDevice _device;

        internal DeviceInformationCustomPairing(SimulatedDevice device)
        {
            _device = device;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>
        /// Asks the handler for the pin on a worker thread and checks the pin it accepts.
        /// </summary>
        public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported)
        {
            // pairingKindsSupported is ignored in this stub, which always asks the handler for a
            // pin. In Windows, the argument limits pairing to the kinds it names.
            if (_device.Paired)
                return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired));

            return Task.Run(() =>
            {
                var request = new DevicePairingRequestedEventArgs();
                PairingRequested?.Invoke(this, request);
                var status = request.AcceptedPin == null ? DevicePairingResultStatus.Failed
                    : request.AcceptedPin == _device.Pin ? DevicePairingResultStatus.Paired
                    : DevicePairingResultStatus.AuthenticationFailure;
                if (status == DevicePairingResultStatus.Paired)
                    SimulatedRadio.SetPaired(_device, true);
                return new DevicePairingResult(status);
            });
        }
    }
}

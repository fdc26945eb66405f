// Stand-in for the Windows 10 Bluetooth API and the dive computers behind it, not the real API.
// The adapter, the Classic and Low Energy devices of devices.json, their GATT services (one
// characteristic each, echoing every write as a notification) and their RFCOMM services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using BriroZa.Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        public bool IsClassicSupported => SimulatedRadio.Adapter.Classic;
        public bool IsLowEnergySupported => SimulatedRadio.Adapter.LowEnergy;

        public static Task<BluetoothAdapter> GetDefaultAsync()
        {
            return Task.FromResult(SimulatedRadio.Adapter == null ? null : new BluetoothAdapter());
        }
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    public sealed class BluetoothDevice : IDisposable
    {
        private readonly SimulatedDevice _device;

        private BluetoothDevice(SimulatedDevice device)
        {
            _device = device;
            DeviceInformation = new DeviceInformation(device);
        }

        public DeviceInformation DeviceInformation { get; }

        public static string GetDeviceSelector()
        {
            return SimulatedRadio.Selector(false, null);
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return SimulatedRadio.Selector(false, pairingState);
        }

        public static Task<BluetoothDevice> FromIdAsync(string deviceId)
        {
            var device = SimulatedRadio.Find(deviceId, false);
            return Task.FromResult(device == null ? null : new BluetoothDevice(device));
        }

        public Task<RfcommDeviceServicesResult> GetRfcommServicesAsync()
        {
            return Task.FromResult(new RfcommDeviceServicesResult(
                _device.Services.Select(uuid => new RfcommDeviceService(_device, uuid)).ToList()));
        }

        /// <summary>
        /// Does nothing in this stub, while the Windows BluetoothDevice.Dispose closes the object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private bool _holdsConnection;

        private BluetoothLEDevice(SimulatedDevice device)
        {
            Device = device;
            DeviceInformation = new DeviceInformation(device);
        }

        internal SimulatedDevice Device { get; }
        public DeviceInformation DeviceInformation { get; }
        public BluetoothConnectionStatus ConnectionStatus =>
            Device.Connected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelector()
        {
            return SimulatedRadio.Selector(true, null);
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return SimulatedRadio.Selector(true, pairingState);
        }

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            var device = SimulatedRadio.Find(deviceId, true);
            return Task.FromResult(device == null ? null : new BluetoothLEDevice(device));
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            return Task.FromResult(new GattDeviceServicesResult(
                Device.Services.Select(uuid => new GattDeviceService(this, uuid)).ToList()));
        }

        internal void Connect()
        {
            _holdsConnection = true;
            SimulatedRadio.SetConnected(Device, true);
        }

        /// <summary>Disposing the object that holds the connection disconnects the device.</summary>
        public void Dispose()
        {
            if (!_holdsConnection)
                return;

            _holdsConnection = false;
            Task.Delay(SimulatedRadio.LinkLossDelay).ContinueWith(_ =>
            {
                SimulatedRadio.SetConnected(Device, false);
                ConnectionStatusChanged?.Invoke(this, null);
            });
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// This stub lacks the AccessDenied value that the Windows enum has.
    /// </summary>
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError
    }

    /// <summary>
    /// Only Notify exists in this stub, while Windows also defines None and Indicate.
    /// </summary>
    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify = 1
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        /// <summary>
        /// This stub has no Status property, unlike the Windows result.
        /// </summary>
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattDeviceService
    {
        private readonly BluetoothLEDevice _owner;

        internal GattDeviceService(BluetoothLEDevice owner, Guid uuid)
        {
            _owner = owner;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            // In this stub every service gives exactly one new characteristic. Windows returns the
            // service's own characteristics, which may be none, together with a Status.
            return Task.FromResult(new GattCharacteristicsResult(new[] { new GattCharacteristic(_owner) }));
        }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattCharacteristic
    {
        private const int MaximumWriteLength = 20;
        private readonly BluetoothLEDevice _owner;
        private readonly object _notificationsLock = new object();
        private Task _notifications = Task.CompletedTask;

        internal GattCharacteristic(BluetoothLEDevice owner)
        {
            _owner = owner;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>Turning notifications on connects the device.</summary>
        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            // This stub ignores the requested value, connects the simulated device and always
            // returns Success. Windows writes the value to the device and can return a failure
            // status.
            _owner.Connect();
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>The dive computer echoes each write as a notification, in order.</summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            var bytes = value.ToArray();
            if (!_owner.Device.Connected)
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            if (bytes.Length > MaximumWriteLength)
                return Task.FromResult(GattCommunicationStatus.ProtocolError);

            lock (_notificationsLock)
                _notifications = _notifications.ContinueWith(_ =>
                    ValueChanged?.Invoke(this, new GattValueChangedEventArgs(bytes.AsBuffer())));
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    public sealed class RfcommServiceId
    {
        internal RfcommServiceId(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }
    }

    public sealed class RfcommDeviceService
    {
        internal RfcommDeviceService(SimulatedDevice device, Guid uuid)
        {
            ServiceId = new RfcommServiceId(uuid);
            ConnectionHostName = new HostName(device.Id);
            ConnectionServiceName = uuid.ToString();
        }

        public RfcommServiceId ServiceId { get; }
        public HostName ConnectionHostName { get; }
        public string ConnectionServiceName { get; }
    }
}

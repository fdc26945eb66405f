/*
 * Turns a device id and connection type into an open link or a list of protocols.
 * ConnectToDeviceAsync checks the type, looks the device up through Windows10DevicePairing, and
 * pairs it with the pin callback when needed. It then takes the BTLE or Classic path, and each
 * path picks the first service whose UUID is in the protocol table and wraps it in a
 * Windows10BtleDataLink or Windows10ClassicDataLink. Failures come back as results with ErrorCode
 * 1 or the pairing's own code, and exceptions thrown while opening the link are caught and
 * reported the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;
using TELRELOR.DeviceCommunication.Connection;
using TELRELOR.DeviceCommunication.DataLink;
using TELRELOR_NET.DeviceCommunication.Connection.Pairing.Windows10;
using TELRELOR_NET.DeviceCommunication.DataLink.Windows10;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Networking.Sockets;

namespace TELRELOR_NET.DeviceCommunication.Connection.Windows10
{
    /// <summary>
    /// Opens links to dive computers: over a GATT characteristic for BTLE, over an RFCOMM socket
    /// for Classic. The service a dive computer offers tells its protocol.
    /// </summary>
    public class Windows10DeviceConnector
    {
        /// <summary>
        /// Maps service UUIDs to protocols. A UUID that is not listed maps to Unknown through
        /// ProtocolOf, so adding a protocol means adding its UUID here.
        /// </summary>
        private static readonly Dictionary<Guid, DeviceConnectionProtocol> ServiceProtocols =
            new Dictionary<Guid, DeviceConnectionProtocol>
            {
                { new Guid("14cdce73-0476-4fd3-b713-eaf7c6ede54f"), DeviceConnectionProtocol.DiveCAN },
                { new Guid("21bb2453-3f0b-44ef-975d-6d2eeb35961d"), DeviceConnectionProtocol.PCHMP }
            };

        /// <summary>
        /// Handed to PairDeviceAsync, which calls it with the device id; a null answer leaves the
        /// pin request unaccepted.
        /// </summary>
        private readonly Func<string, string> _getPin;

        /// <param name="getPin">Asked for the pin when a device must be paired before it connects.</param>
        public Windows10DeviceConnector(Func<string, string> getPin)
        {
            _getPin = getPin;
        }

        /// <summary>
        /// Maps every service the device offers to a protocol, in service order, with Unknown for
        /// unlisted UUIDs, so the array can hold Unknown and duplicates. A found device with no
        /// services gives success with an empty array.
        /// </summary>
        public async Task<GetAvailableConnectionProtocolsResult> GetAvailableConnectionProtocols(string deviceId, int connectionType)
        {
            // Stays null only when FromIdAsync finds no device, which is how the unknown-device
            // error below is told apart from a device with no services.
            Guid[] services = null;
            switch (connectionType)
            {
                case ScanType.BTLE:
                    using (var device = await BluetoothLEDevice.FromIdAsync(deviceId))
                        if (device != null)
                            services = (await device.GetGattServicesAsync()).Services.Select(service => service.Uuid).ToArray();
                    break;
                case ScanType.Classic:
                    using (var device = await BluetoothDevice.FromIdAsync(deviceId))
                        if (device != null)
                            services = (await device.GetRfcommServicesAsync()).Services.Select(service => service.ServiceId.Uuid).ToArray();
                    break;
                default:
                    // An unknown type returns before any device lookup.
                    return new GetAvailableConnectionProtocolsResult { ErrorCode = 1, ErrorMessage = UnknownConnectionType(connectionType) };
            }

            if (services == null)
                return new GetAvailableConnectionProtocolsResult { ErrorCode = 1, ErrorMessage = Windows10DevicePairing.UnknownDevice(deviceId, connectionType) };
            return new GetAvailableConnectionProtocolsResult { Success = true, AvailableProtocols = services.Select(ProtocolOf).ToArray() };
        }

        /// <summary>
        /// Pairs the device first when it is not paired, then opens a link on its first service
        /// with a known protocol.
        /// </summary>
        public async Task<ConnectToDiveComputerResult> ConnectToDeviceAsync(string deviceId, int connectionType)
        {
            // Checked first, so no lookup or pairing happens for a type other than 1 or 2.
            if (connectionType != ScanType.BTLE && connectionType != ScanType.Classic)
                return new ConnectToDiveComputerResult { ErrorCode = 1, ErrorMessage = UnknownConnectionType(connectionType) };

            var information = await Windows10DevicePairing.GetDeviceInformationAsync(deviceId, connectionType);
            if (information == null)
                return new ConnectToDiveComputerResult { ErrorCode = 1, ErrorMessage = Windows10DevicePairing.UnknownDevice(deviceId, connectionType) };

            // Pairing happens only here, through the DeviceInformation just fetched; a device that
            // is already paired goes straight to opening the link.
            if (!information.Pairing.IsPaired)
            {
                var pairResult = await Windows10DevicePairing.PairDeviceAsync(deviceId, connectionType, _getPin);
                if (!pairResult.Success)
                    return new ConnectToDiveComputerResult { ErrorCode = pairResult.ErrorCode, ErrorMessage = pairResult.ErrorMessage };
            }

            // Exceptions from opening the link, such as a failed notification setup in
            // ConnectBtleAsync or a failed socket connect, become an ErrorCode 1 result carrying
            // the exception message.
            try
            {
                // The type was checked above, so any type other than BTLE here is Classic.
                var link = connectionType == ScanType.BTLE
                    ? await ConnectBtleAsync(deviceId)
                    : await ConnectClassicAsync(deviceId);
                // Null means that no service UUID matched the protocol table.
                if (link == null)
                    return new ConnectToDiveComputerResult { ErrorCode = 1, ErrorMessage = $"Device {deviceId} offers no service with a known protocol." };
                return new ConnectToDiveComputerResult { Success = true, DeviceConnection = link };
            }
            catch (Exception ex)
            {
                return new ConnectToDiveComputerResult { ErrorCode = 1, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// The BluetoothLEDevice is not wrapped in a using block because the link keeps it and
        /// disposes it on Disconnect. On the two early exits this method disposes it itself.
        /// </summary>
        private static async Task<IDiveComputerDataLink> ConnectBtleAsync(string deviceId)
        {
            var device = await BluetoothLEDevice.FromIdAsync(deviceId);
            var service = (await device.GetGattServicesAsync()).Services
                .FirstOrDefault(candidate => ProtocolOf(candidate.Uuid) != DeviceConnectionProtocol.Unknown);
            if (service == null)
            {
                device.Dispose();
                return null;
            }

            // The service's first characteristic serves both for writes and for notifications.
            var characteristic = (await service.GetCharacteristicsAsync()).Characteristics[0];
            // Building the link first subscribes its ValueChanged handler before notifications are
            // switched on, so no notification arrives without a handler.
            var link = new Windows10BtleDataLink(deviceId, ProtocolOf(service.Uuid), device, characteristic);
            // Writes the client configuration descriptor to ask the device to notify on this
            // characteristic; a status other than Success aborts the connect with an exception.
            var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status != GattCommunicationStatus.Success)
            {
                device.Dispose();
                throw new InvalidOperationException($"Could not turn on notifications: {status}.");
            }

            return link;
        }

        /// <summary>
        /// The BluetoothDevice is needed only to find the service, so the using block releases it.
        /// The socket alone goes to the link, which disposes it on Disconnect.
        /// </summary>
        private static async Task<IDiveComputerDataLink> ConnectClassicAsync(string deviceId)
        {
            using (var device = await BluetoothDevice.FromIdAsync(deviceId))
            {
                var service = (await device.GetRfcommServicesAsync()).Services
                    .FirstOrDefault(candidate => ProtocolOf(candidate.ServiceId.Uuid) != DeviceConnectionProtocol.Unknown);
                if (service == null)
                    return null;

                // Connects to the host and service name the RFCOMM service reports; a failure
                // throws to the caller's catch.
                var socket = new StreamSocket();
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName);
                return new Windows10ClassicDataLink(deviceId, ProtocolOf(service.ServiceId.Uuid), socket);
            }
        }

        /// <summary>
        /// Returns Unknown for any UUID missing from ServiceProtocols instead of throwing.
        /// </summary>
        private static DeviceConnectionProtocol ProtocolOf(Guid service)
        {
            return ServiceProtocols.TryGetValue(service, out var protocol) ? protocol : DeviceConnectionProtocol.Unknown;
        }

        /// <summary>
        /// For a type of 5 this gives "Unknown connection type 5."
        /// </summary>
        private static string UnknownConnectionType(int connectionType)
        {
            return $"Unknown connection type {connectionType}.";
        }
    }
}

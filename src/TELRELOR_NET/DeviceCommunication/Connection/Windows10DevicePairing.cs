/*
 * Pairing helpers, also used by the connector. Each public call first resolves the id to a
 * DeviceInformation for the given connection type. It then pairs or unpairs through that object
 * and turns the Windows status into a result carrying the device id. GetDeviceInformationAsync and
 * UnknownDevice are also called by Windows10DeviceConnector, so their null result and message
 * wording are shared.
 */
using System;
using System.Threading.Tasks;
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;
using TELRELOR.DeviceCommunication.Connection.Pairing;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace TELRELOR_NET.DeviceCommunication.Connection.Pairing.Windows10
{
    /// <summary>
    /// Pairs and unpairs dive computers. The connection type picks a Classic or a BTLE device.
    /// </summary>
    public static class Windows10DevicePairing
    {
        /// <summary>
        /// Pairs with a pin: the pairing request is answered with getPin(deviceId), and a null pin
        /// fails the pairing.
        /// </summary>
        public static async Task<PairDeviceResult> PairDeviceAsync(string deviceId, int connectionType,
            Func<string, string> getPin)
        {
            // Null here means no device of this connection type has the id, or the type is neither
            // Classic nor BTLE.
            var information = await GetDeviceInformationAsync(deviceId, connectionType);
            if (information == null)
                return new PairDeviceResult { DeviceId = deviceId, ErrorCode = 1, ErrorMessage = UnknownDevice(deviceId, connectionType) };

            // Runs when Windows asks for the pin during PairAsync. It answers with whatever getPin
            // returns for this device id, and a null pin is not accepted.
            TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> providePin = (sender, args) =>
            {
                var pin = getPin(deviceId);
                if (pin != null)
                    args.Accept(pin);
            };
            // Subscribed only for the duration of PairAsync and removed right after it, so the
            // handler does not stay attached to the custom pairing object.
            information.Pairing.Custom.PairingRequested += providePin;
            // Only the ProvidePin pairing kind is offered.
            var result = await information.Pairing.Custom.PairAsync(DevicePairingKinds.ProvidePin);
            information.Pairing.Custom.PairingRequested -= providePin;

            // Any status other than Paired is a failure, including AlreadyPaired, and its name
            // ends up in the message.
            if (result.Status != DevicePairingResultStatus.Paired)
                return new PairDeviceResult { DeviceId = deviceId, ErrorCode = 1, ErrorMessage = $"Pairing failed: {result.Status}." };
            return new PairDeviceResult { DeviceId = deviceId, Success = true };
        }

        public static async Task<UnpairDeviceResult> UnpairAsync(string deviceId, int connectionType)
        {
            var information = await GetDeviceInformationAsync(deviceId, connectionType);
            if (information == null)
                return new UnpairDeviceResult { DeviceId = deviceId, ErrorCode = 1, ErrorMessage = UnknownDevice(deviceId, connectionType) };

            var result = await information.Pairing.UnpairAsync();
            // Any status other than Unpaired, including AlreadyUnpaired, is reported as a failure.
            if (result.Status != DeviceUnpairingResultStatus.Unpaired)
                return new UnpairDeviceResult { DeviceId = deviceId, ErrorCode = 1, ErrorMessage = $"Unpairing failed: {result.Status}." };
            return new UnpairDeviceResult { DeviceId = deviceId, Success = true };
        }

        /// <summary>
        /// The device's information, or null when no device of that connection type has the id.
        /// </summary>
        internal static async Task<DeviceInformation> GetDeviceInformationAsync(string deviceId, int connectionType)
        {
            // Classic ids are looked up with BluetoothDevice and BTLE ids with BluetoothLEDevice.
            // Any other type gives null, the same as an id that matches no device. The device
            // object is disposed once its DeviceInformation has been read.
            switch (connectionType)
            {
                case ScanType.Classic:
                    using (var device = await BluetoothDevice.FromIdAsync(deviceId))
                        return device?.DeviceInformation;
                case ScanType.BTLE:
                    using (var device = await BluetoothLEDevice.FromIdAsync(deviceId))
                        return device?.DeviceInformation;
                default:
                    return null;
            }
        }

        /// <summary>
        /// For type 2 and id X this gives "No BTLE device with id X."; an unknown type gives "No
        /// Unknown device with id X."
        /// </summary>
        internal static string UnknownDevice(string deviceId, int connectionType)
        {
            return $"No {ScanType.Stringify(connectionType)} device with id {deviceId}.";
        }
    }
}

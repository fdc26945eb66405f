/*
 * Carries frames over one GATT characteristic. SendAsync splits a frame into numbered chunks and
 * writes them in order, and the characteristic's notifications are joined back into frames that go
 * to the base class queue. The link owns the BluetoothLEDevice and disposes it on Disconnect. A
 * status change to Disconnected reports the link lost through the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using BRIROZA_SCHEMA.DeviceCommunication.DataLink;
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;
using TELRELOR.DeviceCommunication.Discovery;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace TELRELOR_NET.DeviceCommunication.DataLink.Windows10
{
    /// <summary>
    /// A link over a GATT characteristic. A frame travels in chunks of at most 20 bytes: the chunk
    /// count, the chunk index and up to 18 bytes of the frame.
    /// </summary>
    public class Windows10BtleDataLink : Windows10DataLink
    {
        private const int ChunkHeaderLength = 2;
        /// <summary>
        /// 18 bytes of the frame fit in each chunk after the two header bytes.
        /// </summary>
        private const int ChunkDataLength = 20 - ChunkHeaderLength;
        private readonly BluetoothLEDevice _device;
        private readonly GattCharacteristic _characteristic;
        /// <summary>
        /// Bytes of the frame being rebuilt; cleared when chunk 0 starts a frame and after a frame
        /// is delivered.
        /// </summary>
        private readonly List<byte> _partialFrame = new List<byte>();

        public Windows10BtleDataLink(string deviceId, DeviceConnectionProtocol connectionProtocol,
            BluetoothLEDevice device, GattCharacteristic characteristic)
            : base(deviceId, ScanType.BTLE, connectionProtocol)
        {
            _device = device;
            _characteristic = characteristic;
            // Subscribed in the constructor, before ConnectBtleAsync turns notifications on.
            _characteristic.ValueChanged += CharacteristicOnValueChanged;
            // Only a change to Disconnected counts. LinkLost raises OnDeviceDisconnected at most
            // once even if this handler runs repeatedly.
            _device.ConnectionStatusChanged += (sender, args) =>
            {
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                    LinkLost();
            };
        }

        public override Task<DisconnectFromDiveComputerResult> Disconnect()
        {
            // Reports success without waiting; any link-lost event comes later from the status
            // handler.
            _device.Dispose();
            return Task.FromResult(new DisconnectFromDiveComputerResult { Success = true });
        }

        public override async Task<DataLinkSendResult> SendAsync(byte[] data)
        {
            // The count rounds up with a minimum of one. A 40-byte frame gives (40 + 17) / 18 = 3
            // chunks of 18, 18 and 4 bytes, and an empty frame still sends one chunk holding only
            // the header.
            var count = Math.Max(1, (data.Length + ChunkDataLength - 1) / ChunkDataLength);
            for (var index = 0; index < count; ++index)
            {
                // Each chunk is the count byte, then the index byte, then its slice of the frame.
                var chunk = new[] { (byte)count, (byte)index }
                    .Concat(data.Skip(index * ChunkDataLength).Take(ChunkDataLength)).ToArray();
                // Chunks are awaited one at a time, so a failed write stops the send and later
                // chunks are not written.
                var status = await _characteristic.WriteValueAsync(chunk.AsBuffer());
                if (status != GattCommunicationStatus.Success)
                    return new DataLinkSendResult { ErrorCode = 1, ErrorMessage = $"Chunk {index + 1} of {count} not sent: {status}." };
            }

            return new DataLinkSendResult { Success = true };
        }

        /// <summary>Joins notified chunks back into frames; chunk 0 starts a frame.</summary>
        private void CharacteristicOnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            var chunk = args.CharacteristicValue.ToArray();
            // Chunk index 0 drops any unfinished frame and starts a new one.
            if (chunk[1] == 0)
                _partialFrame.Clear();
            _partialFrame.AddRange(chunk.Skip(ChunkHeaderLength));
            // The chunk whose index is count minus one completes the frame. With a count of 1,
            // chunk 0 both starts and delivers it.
            if (chunk[1] == chunk[0] - 1)
            {
                // ToArray copies the list, so the Clear below does not empty the delivered frame.
                FrameReceived(_partialFrame.ToArray());
                _partialFrame.Clear();
            }
        }
    }
}

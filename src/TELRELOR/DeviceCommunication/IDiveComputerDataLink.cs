using System;
using System.Threading.Tasks;
using BRIROZA_SCHEMA.DeviceCommunication.DataLink;
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;
using TELRELOR.DeviceCommunication.Discovery;

namespace TELRELOR.DeviceCommunication.DataLink
{
    /// <summary>
    /// An open link to one dive computer. Received frames wait in a queue until they are read.
    /// </summary>
    public interface IDiveComputerDataLink
    {
        int ConnectionType { get; }
        DeviceConnectionProtocol ConnectionProtocol { get; }

        /// <summary>The number of received frames not read yet.</summary>
        int FramesReady { get; }

        /// <summary>Raised with the device id once the link is gone.</summary>
        event EventHandler<string> OnDeviceDisconnected;

        /// <summary>Raised for each frame received.</summary>
        event EventHandler OnFrameReady;

        Task<DisconnectFromDiveComputerResult> Disconnect();
        Task<DataLinkSendResult> SendAsync(byte[] data);

        /// <summary>Takes the oldest received frame, or fails when none arrives within the timeout.</summary>
        Task<DataLinkReadResult<byte[]>> readFrameAsync(int timeoutMs);
    }
}

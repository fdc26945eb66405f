using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRIROZA_SCHEMA.DeviceCommunication.DataLink;
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;
using TELRELOR.DeviceCommunication.Discovery;
using Windows.Networking.Sockets;

namespace TELRELOR_NET.DeviceCommunication.DataLink.Windows10
{
    /// <summary>
    /// A link over an RFCOMM socket. Each read of the socket's stream is one frame.
    /// </summary>
    public class Windows10ClassicDataLink : Windows10DataLink
    {
        private const int ReadBufferLength = 4096;
        private readonly StreamSocket _socket;
        private readonly Stream _output;

        public Windows10ClassicDataLink(string deviceId, DeviceConnectionProtocol connectionProtocol, StreamSocket socket)
            : base(deviceId, ScanType.Classic, connectionProtocol)
        {
            _socket = socket;
            _output = socket.OutputStream.AsStreamForWrite();
            _ = ReadFramesAsync(socket.InputStream.AsStreamForRead());
        }

        public override Task<DisconnectFromDiveComputerResult> Disconnect()
        {
            _socket.Dispose();
            return Task.FromResult(new DisconnectFromDiveComputerResult { Success = true });
        }

        public override async Task<DataLinkSendResult> SendAsync(byte[] data)
        {
            try
            {
                await _output.WriteAsync(data, 0, data.Length);
                await _output.FlushAsync();
                return new DataLinkSendResult { Success = true };
            }
            catch (Exception ex)
            {
                return new DataLinkSendResult { ErrorCode = 1, ErrorMessage = ex.Message };
            }
        }

        /// <summary>Reads frames until the stream ends or fails, then reports the link lost.</summary>
        private async Task ReadFramesAsync(Stream input)
        {
            var buffer = new byte[ReadBufferLength];
            try
            {
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    FrameReceived(buffer.Take(read).ToArray());
            }
            catch (Exception)
            {
                // A closed or broken socket ends the link like the end of the stream.
            }

            LinkLost();
        }
    }
}

// Stand-in for the Windows 10 Bluetooth API and the dive computers behind it, not the real API.
// An RFCOMM socket: connecting marks the device connected, and what is written comes back on the
// input stream, as a dive computer's echo. Disposing the socket closes it and disconnects.
using System;
using System.IO;
using System.IO.Pipelines;
using System.Linq;
using System.Threading.Tasks;
using BriroZa.Stubs;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            RawName = hostName;
        }

        public string RawName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private SimulatedDevice _device;

        public IInputStream InputStream { get; private set; }
        public IOutputStream OutputStream { get; private set; }

        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            var device = SimulatedRadio.Find(remoteHostName.RawName, false);
            if (device == null || !device.Services.Any(service => service.ToString() == remoteServiceName))
                throw new IOException($"No device {remoteHostName.RawName} offers service {remoteServiceName}.");

            var echo = new Pipe();
            InputStream = new StreamAdapter(echo.Reader.AsStream());
            OutputStream = new StreamAdapter(echo.Writer.AsStream());
            _device = device;
            SimulatedRadio.SetConnected(device, true);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (_device == null)
                return;

            var device = _device;
            _device = null;
            // Completing the pipe lets the reader see the end of the stream.
            Task.Delay(SimulatedRadio.LinkLossDelay).ContinueWith(_ =>
            {
                OutputStream.AsStreamForWrite().Dispose();
                SimulatedRadio.SetConnected(device, false);
            });
        }
    }
}

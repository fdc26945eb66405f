/*
 * Holds what the two link types share. Subclasses call FrameReceived for each complete frame and
 * LinkLost when the connection ends, and readers take frames with readFrameAsync. A
 * ConcurrentQueue holds the frames and a semaphore counts them, so each release by FrameReceived
 * lets one waiting read through.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using BRIROZA_SCHEMA.DeviceCommunication.DataLink;
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;
using TELRELOR.DeviceCommunication.DataLink;
using TELRELOR.DeviceCommunication.Discovery;

namespace TELRELOR_NET.DeviceCommunication.DataLink.Windows10
{
    /// <summary>
    /// What the BTLE and Classic links share: the queue of received frames and the events, for the
    /// device id the link was opened for.
    /// </summary>
    public abstract class Windows10DataLink : IDiveComputerDataLink
    {
        private readonly ConcurrentQueue<byte[]> _frames = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Starts at 0 and is released once per queued frame, so its count tracks the frames no
        /// read has claimed yet.
        /// </summary>
        private readonly SemaphoreSlim _framesSignal = new SemaphoreSlim(0);
        private readonly string _deviceId;
        /// <summary>
        /// 0 until LinkLost first runs, 1 after that.
        /// </summary>
        private int _disconnected;

        protected Windows10DataLink(string deviceId, int connectionType, DeviceConnectionProtocol connectionProtocol)
        {
            _deviceId = deviceId;
            ConnectionType = connectionType;
            ConnectionProtocol = connectionProtocol;
        }

        public int ConnectionType { get; }
        public DeviceConnectionProtocol ConnectionProtocol { get; }
        public int FramesReady => _frames.Count;

        public event EventHandler<string> OnDeviceDisconnected;
        public event EventHandler OnFrameReady;

        public abstract Task<DisconnectFromDiveComputerResult> Disconnect();
        public abstract Task<DataLinkSendResult> SendAsync(byte[] data);

        public async Task<DataLinkReadResult<byte[]>> readFrameAsync(int timeoutMs)
        {
            // Waits up to timeoutMs for a frame to be signalled, then dequeues it. With
            // SemaphoreSlim, 0 only checks and -1 waits without limit.
            if (await _framesSignal.WaitAsync(timeoutMs) && _frames.TryDequeue(out var frame))
                return new DataLinkReadResult<byte[]> { Success = true, Data = frame };
            return new DataLinkReadResult<byte[]> { ErrorCode = 1, ErrorMessage = $"No frame arrived within {timeoutMs} ms." };
        }

        protected void FrameReceived(byte[] frame)
        {
            _frames.Enqueue(frame);
            // Releasing after Enqueue means a reader woken by the semaphore finds the frame
            // already queued.
            _framesSignal.Release();
            OnFrameReady?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Reports once that the link is gone.</summary>
        protected void LinkLost()
        {
            // Exchange sets the flag and returns its old value, so only the first call raises the
            // event even when the status handler and a read loop both report the loss.
            if (Interlocked.Exchange(ref _disconnected, 1) == 0)
                OnDeviceDisconnected?.Invoke(this, _deviceId);
        }
    }
}

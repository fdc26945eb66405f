/*
 * Reports the outcome of opening a link, with the Result fields plus the device, its connection
 * type and the protocol it was opened with.
 */
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;

namespace BRIROZA_SCHEMA.DeviceCommunication.Connection
{
    public class ConnectionResult : Result
    {
        public string DeviceId { get; set; }
        public int ConnectionType { get; set; }
        public DeviceConnectionProtocol ConnectionProtocol { get; set; }
    }
}

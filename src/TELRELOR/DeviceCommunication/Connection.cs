/*
 * Results of connecting to a dive computer and of asking which protocols it offers. A successful
 * connect hands over the open link itself.
 */
using BRIROZA_SCHEMA;
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;
using TELRELOR.DeviceCommunication.DataLink;

namespace TELRELOR.DeviceCommunication.Connection
{
    public class ConnectToDiveComputerResult : Result
    {
        public IDiveComputerDataLink DeviceConnection { get; set; }
    }

    public class GetAvailableConnectionProtocolsResult : Result
    {
        public DeviceConnectionProtocol[] AvailableProtocols { get; set; }
    }
}

/*
 * Pair and unpair outcomes. Windows10DevicePairing fills DeviceId on every return, failures
 * included.
 */
using BRIROZA_SCHEMA;

namespace TELRELOR.DeviceCommunication.Connection.Pairing
{
    public class PairDeviceResult : Result
    {
        public string DeviceId { get; set; }
    }

    public class UnpairDeviceResult : Result
    {
        public string DeviceId { get; set; }
    }
}

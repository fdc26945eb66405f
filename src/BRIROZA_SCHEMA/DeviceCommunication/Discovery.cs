/*
 * Holds the discovery vocabulary the programs share: scan type numbers, protocol values, and the
 * records and results that report devices and scans.
 */
namespace BRIROZA_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// Scan types. They use the same numbers as the connection types.
    /// </summary>
    public static class ScanType
    {
        public const int Classic = 1;
        public const int BTLE = 2;

        /// <summary>
        /// Names a known scan type and gives "Unknown" for any other number, so Stringify(2) gives
        /// "BTLE" and Stringify(0) or Stringify(7) gives "Unknown"; UnknownDevice builds its
        /// messages with it.
        /// </summary>
        public static string Stringify(int scanType)
        {
            switch (scanType)
            {
                case Classic:
                    return "Classic";
                case BTLE:
                    return "BTLE";
                default:
                    return "Unknown";
            }
        }
    }

    /// <summary>
    /// Unknown, value 0, is what Windows10DeviceConnector gives a service UUID missing from its
    /// table, and the connect path skips such services.
    /// </summary>
    public enum DeviceConnectionProtocol
    {
        Unknown = 0,
        DiveCAN = 1,
        PCHMP = 2
    }

    public class DiscoveredDevice
    {
        public string DeviceId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds a ScanType number; the discoverer stamps it from the scan type or from the pairing
        /// selector the device came from.
        /// </summary>
        public int ConnectionType { get; set; }
    }

    public class GetBondedDevicesResult : Result
    {
        public DiscoveredDevice[] BondedDevices { get; set; }
    }

    public class GetAvailableScanTypesResult : Result
    {
        public int[] AvailableScanTypes { get; set; }
    }

    public class ScanForDevicesResult : Result
    {
    }

    public class StopScanForDevicesResult : Result
    {
    }
}

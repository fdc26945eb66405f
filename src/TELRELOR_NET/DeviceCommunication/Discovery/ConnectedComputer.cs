namespace TELRELOR_NET.DeviceCommunication.Discovery.Windows10
{
    /// <summary>
    /// A dive computer with a link opened by this process.
    /// </summary>
    public class ConnectedComputer
    {
        public string DeviceId { get; set; }
        public int ConnectionType { get; set; }
    }
}

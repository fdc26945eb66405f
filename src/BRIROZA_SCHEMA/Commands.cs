/*
 * Shapes of the JSON commands and replies. Every command carries a CommandName and a
 * ReceiptNumber, and each subclass adds the arguments of one command. A reply with data holds a
 * ReceiptNumber next to its Payload of any type, and CommandError holds only a code and a message.
 */
namespace BRIROZA_SCHEMA.Commands
{
    /// <summary>
    /// A JSON command line. Commands with arguments are parsed again into the types below.
    /// </summary>
    public class Command
    {
        public string CommandName { get; set; }
        public int ReceiptNumber { get; set; }
    }

    public class CommandError
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class CommandResponseWithPayload<T>
    {
        public int ReceiptNumber { get; set; }
        public T Payload { get; set; }
    }

    public class ConnectCommand : Command
    {
        public string DeviceID { get; set; }
        /// <summary>
        /// Holds a ScanType number, 1 for Classic or 2 for BTLE; Windows10DeviceConnector answers
        /// any other value with an unknown-connection-type error.
        /// </summary>
        public int ConnectionType { get; set; }
    }

    public class GetProtocolsCommand : Command
    {
        public string DeviceID { get; set; }
        public int ConnectionType { get; set; }
    }

    public class PairCommand : Command
    {
        public string DeviceID { get; set; }
        public int ConnectionType { get; set; }
    }

    public class UnPairCommand : Command
    {
        public string DeviceID { get; set; }
        public int ConnectionType { get; set; }
    }

    /// <summary>
    /// Unlike the connect, protocol and pair commands, this one names only the device and carries
    /// no ConnectionType.
    /// </summary>
    public class DisconnectCommand : Command
    {
        public string DeviceID { get; set; }
    }

    public class GetFramesAvailableCommand : Command
    {
        public string DeviceID { get; set; }
    }

    public class SendFrameCommand : Command
    {
        /// <summary>
        /// A device id as the Windows code uses it, such as the DeviceId of a DiscoveredDevice.
        /// </summary>
        public string DeviceID { get; set; }

        /// <summary>The frame, base64 in JSON.</summary>
        public byte[] Data { get; set; }
    }

    public class ReadFrameCommand : Command
    {
        public string DeviceID { get; set; }

        /// <summary>Milliseconds to wait for a frame.</summary>
        public int Timeout { get; set; }
    }

    /// <summary>
    /// Carries just the pin and no device id.
    /// </summary>
    public class PinCommand : Command
    {
        public string Pin { get; set; }
    }

    public class ScanCommand : Command
    {
        /// <summary>The scan type, as listed by scantypes.</summary>
        public int ConnectionType { get; set; }
    }
}

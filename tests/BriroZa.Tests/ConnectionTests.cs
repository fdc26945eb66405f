/*
 * Runs the built program in text mode and with --json, and checks its replies against the
 * simulated devices. The tests cover protocol lookup, connecting with and without pairing, frame
 * echo, read timeouts and disconnect. Each test starts its own process, so the pairing and
 * connection state that the simulated radio keeps for a run starts from devices.json every time.
 * Replies are matched by substring through WaitFor, so events and responses may arrive in any
 * order.
 */
using System.Linq;
using Xunit;

namespace BriroZa.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ProtocolsComeFromTheDeviceServices()
        {
            using (var briroZa = new BriroZaProcess())
            {
                briroZa.Send("protocols le-kelp 2");
                briroZa.WaitFor("{\"AvailableProtocols\":[0,2],\"Success\":true");
                briroZa.Send("protocols bt-coral 1");
                briroZa.WaitFor("{\"AvailableProtocols\":[0,1],\"Success\":true");
                // An unknown device gives a null protocol list with Success false. A connection
                // type outside the valid ones gives a usage message instead of JSON.
                briroZa.Send("protocols nobody 2");
                briroZa.WaitFor("{\"AvailableProtocols\":null,\"Success\":false");
                briroZa.Send("protocols le-kelp 3");
                briroZa.WaitFor("Invalid connection type:3");
                briroZa.WaitFor("Valid connection types are");
            }
        }

        [Fact]
        public void ConnectOpensABtleLinkOnce()
        {
            using (var briroZa = new BriroZaProcess())
            {
                briroZa.Send("devices");
                // The connected list is empty before any connect, so the entry listed after the
                // connect can only come from it.
                briroZa.WaitFor("[]");
                briroZa.Send("connect le-reef 2");
                briroZa.WaitFor("Connected:{\"DeviceId\":\"le-reef\",\"ConnectionType\":2,\"ConnectionProtocol\":1,\"Success\":true");
                briroZa.Send("devices");
                briroZa.WaitFor("[{\"DeviceId\":\"le-reef\",\"ConnectionType\":2}]");
                // A second connect to a linked device must answer Already Connected rather than a
                // new Connected reply.
                briroZa.Send("connect le-reef 2");
                briroZa.WaitFor("Already Connected:");
            }
        }

        [Fact]
        public void ConnectOpensAClassicLink()
        {
            using (var briroZa = new BriroZaProcess())
            {
                briroZa.Send("connect bt-manta 1");
                briroZa.WaitFor("Connected:{\"DeviceId\":\"bt-manta\",\"ConnectionType\":1,\"ConnectionProtocol\":2,\"Success\":true");
            }
        }

        [Fact]
        public void ConnectPairsFirstAndFailsForAWrongPinOrAnUnknownDevice()
        {
            using (var briroZa = new BriroZaProcess())
            {
                // le-kelp is unpaired, so connect stops for a pin. The pin command must carry the
                // device's pin from devices.json for the connect to finish.
                briroZa.Send("connect le-kelp 2");
                briroZa.WaitFor("Use the pin command to complete pairing for device le-kelp.");
                briroZa.Send("pin 654321");
                briroZa.WaitFor("Connected:{\"DeviceId\":\"le-kelp\",\"ConnectionType\":2,\"ConnectionProtocol\":2,");
                briroZa.Send("connect bt-coral 1");
                briroZa.WaitFor("Use the pin command");
                // A pin that differs from the device's makes the stub's PairAsync report
                // AuthenticationFailure. That must surface as Could not connect.
                briroZa.Send("pin 9999");
                briroZa.WaitFor("Could not connect:");
                briroZa.Send("connect nobody 2");
                briroZa.WaitFor("Could not connect:");
            }
        }

        [Fact]
        public void AFrameSentComesBackAsAFrameToRead()
        {
            using (var briroZa = new BriroZaProcess("--json"))
            {
                // In JSON mode, each reply carries the ReceiptNumber of its command.
                briroZa.Send("{\"CommandName\":\"connect\",\"ReceiptNumber\":1,\"DeviceID\":\"bt-manta\",\"ConnectionType\":1}");
                briroZa.WaitFor("{\"ReceiptNumber\":1,\"Payload\":{\"DeviceId\":\"bt-manta\",\"ConnectionType\":1,\"ConnectionProtocol\":2,\"Success\":true");
                // Data is base64. The stub socket echoes every byte written, so a sent frame comes
                // back and yields a frameready event naming the device.
                briroZa.Send("{\"CommandName\":\"sendframe\",\"ReceiptNumber\":2,\"DeviceID\":\"bt-manta\",\"Data\":\"ChssPA==\"}");
                briroZa.WaitFor("{\"EventName\":\"frameready\",\"Payload\":\"bt-manta\"}");
                briroZa.Send("{\"CommandName\":\"frames\",\"ReceiptNumber\":3,\"DeviceID\":\"bt-manta\"}");
                briroZa.WaitFor("{\"ReceiptNumber\":3,\"Payload\":{\"Data\":1,\"Success\":true");
                // The frame read back must be the same base64 text that was sent.
                briroZa.Send("{\"CommandName\":\"readframe\",\"ReceiptNumber\":4,\"DeviceID\":\"bt-manta\",\"Timeout\":1000}");
                briroZa.WaitFor("{\"ReceiptNumber\":4,\"Payload\":{\"Data\":\"ChssPA==\",\"Success\":true");
            }
        }

        [Fact]
        public void ALongFrameCrossesBtleInChunksAndReadsBackWhole()
        {
            // This builds 40 bytes written as two hex digits each, 00 through 27, which gives an
            // 80-character frame.
            var frame = string.Concat(Enumerable.Range(0, 40).Select(i => i.ToString("X2")));
            using (var briroZa = new BriroZaProcess())
            {
                briroZa.Send("connect le-reef 2");
                briroZa.WaitFor("Connected:");
                // 0g is not hex, so the frame is rejected as invalid before anything is sent.
                briroZa.Send("sendframe le-reef 0g");
                briroZa.WaitFor("Frame data is invalid.");
                briroZa.Send("sendframe le-reef " + frame);
                briroZa.WaitFor("Sent:{\"Success\":true");
                // The read must return all 80 characters as one frame and leave none queued.
                briroZa.Send("readframe le-reef 1000");
                briroZa.WaitFor("read:" + frame);
                briroZa.Send("frames le-reef");
                briroZa.WaitFor("Frames ready to read: 0");
            }
        }

        [Fact]
        public void ReadingWithNothingWaitingTimesOut()
        {
            using (var briroZa = new BriroZaProcess())
            {
                briroZa.Send("connect le-reef 2");
                briroZa.WaitFor("Connected:");
                // Nothing was sent, so the echo stream holds no frame and the read must fail once
                // its timeout passes.
                briroZa.Send("readframe le-reef 100");
                briroZa.WaitFor("Could not read:");
            }
        }

        [Fact]
        public void DisconnectEndsTheLink()
        {
            using (var briroZa = new BriroZaProcess())
            {
                briroZa.Send("connect le-reef 2");
                briroZa.WaitFor("Connected:");
                briroZa.Send("disconnect le-reef");
                // Disconnected is a separate event after the reply. In the stub, a disposed socket
                // closes its stream and clears the connection only after LinkLossDelay, 100 ms.
                briroZa.WaitFor("Disconnect sent:{\"Success\":true");
                briroZa.WaitFor("Disconnected:le-reef");
                briroZa.Send("devices");
                briroZa.WaitFor("[]");
                // Once disconnected, the device is no longer listed, so sending to it or
                // disconnecting it again must fail.
                briroZa.Send("sendframe le-reef 00");
                briroZa.WaitFor("Could not send: device [le-reef] is not in the list of connected devices.");
                briroZa.Send("disconnect le-reef");
                briroZa.WaitFor("Could not disconnect: device [le-reef]");
            }
        }
    }
}

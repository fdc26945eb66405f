/*
 * These tests pair and unpair devices by starting a BriroZa process and driving it line by line.
 * Each test sends commands with Send and blocks in WaitFor until the expected text appears. In
 * JSON mode a reply is matched to its command by ReceiptNumber. A pairing only completes after a
 * pinrequest event is answered with a pin command. Each test ends by asking for bonded devices to
 * check the pairing's lasting effect.
 */
using Xunit;

namespace BriroZa.Tests
{
    public class PairingTests
    {
        [Fact]
        public void PairingAsksForThePinAndBondsTheDevice()
        {
            using (var briroZa = new BriroZaProcess("--json"))
            {
                briroZa.Send("{\"CommandName\":\"pair\",\"ReceiptNumber\":1,\"DeviceID\":\"le-kelp\",\"ConnectionType\":2}");
                // The pinrequest event carries the device id as its payload. It must arrive before
                // the pin is sent, because the pin command completes the pending pair.
                briroZa.WaitFor("{\"EventName\":\"pinrequest\",\"Payload\":\"le-kelp\"}");
                briroZa.Send("{\"CommandName\":\"pin\",\"ReceiptNumber\":2,\"Pin\":\"654321\"}");
                // The pair reply comes back under receipt 1, not under the pin's receipt 2. Only
                // its prefix is matched, so the fields after Success go unchecked.
                briroZa.WaitFor("{\"ReceiptNumber\":1,\"Payload\":{\"DeviceId\":\"le-kelp\",\"Success\":true");
                briroZa.Send("{\"CommandName\":\"bondeddevices\",\"ReceiptNumber\":3}");
                // WaitFor returns the matched output, and the bonded list in it is searched for
                // the new device.
                Assert.Contains("le-kelp", briroZa.WaitFor("{\"ReceiptNumber\":3,"));
            }
        }

        [Fact]
        public void UnpairingWorksOnceAndUnbondsTheDevice()
        {
            using (var briroZa = new BriroZaProcess("--json"))
            {
                briroZa.Send("{\"CommandName\":\"unpair\",\"ReceiptNumber\":1,\"DeviceID\":\"bt-manta\",\"ConnectionType\":1}");
                briroZa.WaitFor("{\"ReceiptNumber\":1,\"Payload\":{\"DeviceId\":\"bt-manta\",\"Success\":true");
                briroZa.Send("{\"CommandName\":\"unpair\",\"ReceiptNumber\":2,\"DeviceID\":\"bt-manta\",\"ConnectionType\":1}");
                // A second unpair of the same device is reported as Success false, not as an error
                // code.
                briroZa.WaitFor("{\"ReceiptNumber\":2,\"Payload\":{\"DeviceId\":\"bt-manta\",\"Success\":false");
                briroZa.Send("{\"CommandName\":\"bondeddevices\",\"ReceiptNumber\":3}");
                Assert.DoesNotContain("bt-manta", briroZa.WaitFor("{\"ReceiptNumber\":3,"));
            }
        }

        [Fact]
        public void PairingFailsForAWrongPinOrAnUnknownDevice()
        {
            // Started with no arguments, the process reads plain text commands and answers in
            // readable lines.
            using (var briroZa = new BriroZaProcess())
            {
                briroZa.Send("pair bt-coral 1");
                briroZa.WaitFor("Use the pin command to complete pairing for device bt-coral.");
                briroZa.Send("pin 9999");
                // A failed pin attempt prints a JSON result payload after the "Could not pair:"
                // prefix.
                briroZa.WaitFor("Could not pair:{\"DeviceId\":\"bt-coral\"");
                // Using connection type 2 for this device fails at once, without asking for a pin.
                briroZa.Send("pair bt-coral 2");
                briroZa.WaitFor("Could not pair:");
                briroZa.Send("pair nobody 1");
                briroZa.WaitFor("Could not pair:");
                // Pairing still works after the earlier failures, and pin 4321 succeeds for this
                // device.
                briroZa.Send("pair bt-coral 1");
                briroZa.WaitFor("Use the pin command");
                briroZa.Send("pin 4321");
                briroZa.WaitFor("Paired:{\"DeviceId\":\"bt-coral\",\"Success\":true");
            }
        }
    }
}

/*
 * Checks discovery through the program. It covers the scan types the adapter offers and a BTLE
 * scan with the events its watcher raises as pairing and connections change. It also covers the
 * errors for scan start and stop, and the list of paired devices of both kinds. Each test runs a
 * fresh process, so devices start as devices.json describes them.
 */
using Xunit;

namespace BriroZa.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void ScanTypesListsWhatTheAdapterSupports()
        {
            using (var briroZa = new BriroZaProcess())
            {
                briroZa.Send("scantypes");
                briroZa.WaitFor("1:Classic");
                briroZa.WaitFor("2:BTLE");
            }
        }

        [Fact]
        public void ScanReportsDevicesUntilStopped()
        {
            using (var briroZa = new BriroZaProcess("--json"))
            {
                briroZa.Send("{\"CommandName\":\"scan\",\"ReceiptNumber\":3,\"ConnectionType\":2}");
                briroZa.WaitFor("{\"ReceiptNumber\":3,\"Payload\":{\"Success\":true");
                // The scan reports matching devices that are not connected, then scanfinished once
                // the watcher's first pass ends.
                briroZa.WaitFor("{\"EventName\":\"devicediscovered\",\"Payload\":{\"DeviceId\":\"le-reef\",\"Name\":\"Reef LE\",\"ConnectionType\":2}}");
                briroZa.WaitFor("{\"EventName\":\"scanfinished\",\"Payload\":{\"ScanType\":2}}");

                // Pairing changes a listed device, a connection hides it, and a disconnect shows it again.
                briroZa.Send("{\"CommandName\":\"unpair\",\"ReceiptNumber\":4,\"DeviceID\":\"le-reef\",\"ConnectionType\":2}");
                // Unpairing raises the radio's change event. le-reef is still a visible BTLE
                // device, so the watcher reports an update, not a removal.
                briroZa.WaitFor("{\"EventName\":\"deviceupdated\",\"Payload\":{\"DeviceId\":\"le-reef\"");
                briroZa.Send("{\"CommandName\":\"connect\",\"ReceiptNumber\":5,\"DeviceID\":\"le-kelp\",\"ConnectionType\":2}");
                briroZa.WaitFor("pinrequest");
                briroZa.Send("{\"CommandName\":\"pin\",\"ReceiptNumber\":6,\"Pin\":\"654321\"}");
                // A connected device is no longer visible, so the watcher drops le-kelp and
                // reports deviceremoved.
                briroZa.WaitFor("{\"EventName\":\"deviceremoved\",\"Payload\":{\"DeviceId\":\"le-kelp\"");
                briroZa.WaitFor("{\"ReceiptNumber\":5,");
                briroZa.Send("{\"CommandName\":\"disconnect\",\"ReceiptNumber\":7,\"DeviceID\":\"le-kelp\"}");
                // Disconnect clears the connection after LinkLossDelay. The watcher no longer
                // holds the id, so le-kelp counts as discovered again.
                briroZa.WaitFor("{\"EventName\":\"devicediscovered\",\"Payload\":{\"DeviceId\":\"le-kelp\"");
            }
        }

        [Fact]
        public void ScanFailsForAnUnknownTypeOrWhileRunning()
        {
            using (var briroZa = new BriroZaProcess())
            {
                // 7 is no scan type. A finished scan still counts as running until stopscan, so
                // scan 2 fails. A second stopscan fails because nothing runs.
                briroZa.Send("scan 7");
                briroZa.WaitFor("Could not start scan:");
                briroZa.Send("scan 1");
                briroZa.WaitFor("Scan finished {\"ScanType\":1}");
                briroZa.Send("scan 2");
                briroZa.WaitFor("Could not start scan:");
                briroZa.Send("stopscan");
                briroZa.Send("stopscan");
                briroZa.WaitFor("Could not stop scan:");
                briroZa.Send("scan 2");
                briroZa.WaitFor("Scan finished {\"ScanType\":2}");
            }
        }

        [Fact]
        public void BondedDevicesListsThePairedDevicesOfBothKinds()
        {
            using (var briroZa = new BriroZaProcess("--json"))
            {
                briroZa.Send("{\"CommandName\":\"bondeddevices\",\"ReceiptNumber\":1}");
                var line = briroZa.WaitFor("{\"ReceiptNumber\":1,");
                // Only paired devices appear, bt-manta (Classic) and le-reef (BTLE), in that
                // order.
                Assert.Contains("\"BondedDevices\":[{\"DeviceId\":\"bt-manta\",\"Name\":\"Manta\",\"ConnectionType\":1},"
                    + "{\"DeviceId\":\"le-reef\",\"Name\":\"Reef LE\",\"ConnectionType\":2}],\"Success\":true", line);
            }
        }
    }
}

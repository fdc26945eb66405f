// Stand-in for the Windows 10 Bluetooth API and the dive computers behind it, not the real API.
// The simulated radio: the adapter and devices of devices.json (read from the program's folder),
// their pairing and connection state for this run, and the selectors that pick them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BriroZa.Stubs
{
    internal sealed class SimulatedAdapter
    {
        public bool Classic { get; set; }
        public bool LowEnergy { get; set; }
    }

    internal sealed class SimulatedDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool LowEnergy { get; set; }
        public bool Paired { get; set; }
        public string Pin { get; set; }
        public Guid[] Services { get; set; }
        public bool Connected { get; set; }
    }

    internal static class SimulatedRadio
    {
        private sealed class DevicesFile
        {
            public SimulatedAdapter Adapter { get; set; }
            public SimulatedDevice[] Devices { get; set; }
        }

        private static readonly Lazy<DevicesFile> _file = new Lazy<DevicesFile>(() =>
            JsonSerializer.Deserialize<DevicesFile>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json"))));

        public static SimulatedAdapter Adapter => _file.Value.Adapter;

        /// <summary>How long the radio takes to report that a closed link is gone.</summary>
        public static readonly TimeSpan LinkLossDelay = TimeSpan.FromMilliseconds(100);

        /// <summary>Raised on the thread that changed a device's pairing or connection.</summary>
        public static event Action<SimulatedDevice> DeviceChanged;

        /// <summary>A selector names a kind of device and, optionally, a pairing state.</summary>
        public static string Selector(bool lowEnergy, bool? paired)
        {
            return (lowEnergy ? "BluetoothLE" : "Bluetooth") + (paired == null ? "" : paired.Value ? ":Paired" : ":Unpaired");
        }

        public static bool Matches(string selector, SimulatedDevice device)
        {
            return selector == Selector(device.LowEnergy, null) || selector == Selector(device.LowEnergy, device.Paired);
        }

        public static IEnumerable<SimulatedDevice> Matching(string selector)
        {
            return _file.Value.Devices.Where(device => Matches(selector, device));
        }

        public static SimulatedDevice Find(string id, bool lowEnergy)
        {
            return _file.Value.Devices.FirstOrDefault(device => device.Id == id && device.LowEnergy == lowEnergy);
        }

        public static void SetPaired(SimulatedDevice device, bool paired)
        {
            device.Paired = paired;
            DeviceChanged?.Invoke(device);
        }

        public static void SetConnected(SimulatedDevice device, bool connected)
        {
            device.Connected = connected;
            DeviceChanged?.Invoke(device);
        }
    }
}
